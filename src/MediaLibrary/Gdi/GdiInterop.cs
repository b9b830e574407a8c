/*
 * Declares the gdi32 calls and header structure needed to create a 24-bit DIB section in a memory
 * device context, select it, blit it to a target and free both afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.Gdi
{
	/// <summary>
	/// P/Invoke declarations for the gdi32 calls that draw through a DIB section.
	/// </summary>
	public static class GdiInterop
	{
		private const string Gdi32 = "gdi32.dll";

		/// <summary>
		/// biSize must hold the structure's size; a positive biHeight lays rows out bottom-up.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFOHEADER
		{
			public uint biSize;
			public int biWidth;
			public int biHeight;
			public ushort biPlanes;
			public ushort biBitCount;
			public uint biCompression;
			public uint biSizeImage;
			public int biXPelsPerMeter;
			public int biYPelsPerMeter;
			public uint biClrUsed;
			public uint biClrImportant;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFO
		{
			public BITMAPINFOHEADER bmiHeader;
		}

		[DllImport(Gdi32)]
		public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);

		[DllImport(Gdi32)]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport(Gdi32)]
		public static extern int SetStretchBltMode(IntPtr hdc, int mode);

		/// <summary>
		/// ppvBits receives the address of the pixel memory, which lives until the section is
		/// passed to DeleteObject.
		/// </summary>
		[DllImport(Gdi32)]
		public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, ref IntPtr ppvBits, IntPtr hSection, uint offset);

		[DllImport(Gdi32)]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

		[DllImport(Gdi32)]
		public static extern bool DeleteObject(IntPtr ho);

		[DllImport(Gdi32)]
		public static extern bool DeleteDC(IntPtr hdc);
	}
}
