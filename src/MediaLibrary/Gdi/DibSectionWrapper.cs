/*
 * Keeps a 24-bit DIB section selected into a memory DC that is compatible with a control's DC,
 * hands out its pixel pointer for frame data, and blits it to the control. GetFramePtr allocates
 * the section on first use and recreates it whenever the requested size changes.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.Gdi
{
	public class DibSectionWrapper
	{
		private IntPtr _dibSectionPtr;
		private bool _isDibSectionAllocated;
		private int _width;
		private int _height;
		private IntPtr _hdcMemPtr;
		private readonly IntPtr _controlHdc;
		private IntPtr _framePtr;

		public DibSectionWrapper(IntPtr controlHdc)
		{
			_controlHdc = controlHdc;
		}

		/// <summary>
		/// The returned pointer stays valid until the next size change or a call to FreeDibSection.
		/// </summary>
		public IntPtr GetFramePtr(int width, int height)
		{
			if (!_isDibSectionAllocated)
			{
				AllocateDibSection(_controlHdc, width, height);
			}
			else
			{
				if (_width != width || _height != height)
				{
					FreeDibSection(true);
					AllocateDibSection(_controlHdc, width, height);
				}
			}

			return _framePtr;
		}

		public bool BitBlt()
		{
			// Copies the whole memory bitmap to the control at origin 0,0 (SRCCOPY).
			return GdiInterop.BitBlt(_controlHdc, 0, 0, _width, _height, _hdcMemPtr, 0, 0, 0x00CC0020);
		}

		private void AllocateDibSection(IntPtr controlHdc, int width, int height)
		{
			if (_isDibSectionAllocated)
				throw new InvalidOperationException("DibSection is already allocated");

			GdiInterop.BITMAPINFOHEADER info = new GdiInterop.BITMAPINFOHEADER();
			info.biSize = (uint) Marshal.SizeOf(typeof(GdiInterop.BITMAPINFOHEADER));
			info.biWidth = width;
			// A positive height makes the bitmap bottom-up, with the last row first in memory, and
			// each 24-bit row is padded to a multiple of 4 bytes.
			info.biHeight = height;
			info.biPlanes = 1;
			info.biBitCount = 24;
			info.biCompression = 0;

			_hdcMemPtr = GdiInterop.CreateCompatibleDC(controlHdc);
			GdiInterop.SetStretchBltMode(_hdcMemPtr, 3);

			GdiInterop.BITMAPINFO bmi = new GdiInterop.BITMAPINFO();
			bmi.bmiHeader = info;

			// CreateDIBSection writes the address of the pixel bits into _framePtr.
			_dibSectionPtr = GdiInterop.CreateDIBSection(_hdcMemPtr, ref bmi, 0, ref _framePtr, IntPtr.Zero, 0);
			GdiInterop.SelectObject(_hdcMemPtr, _dibSectionPtr);

			_width = width;
			_height = height;

			_isDibSectionAllocated = true;
		}

		public void FreeDibSection()
		{
			FreeDibSection(false);
		}

		private void FreeDibSection(bool throwIfNotAllocated)
		{
			if (throwIfNotAllocated && !_isDibSectionAllocated)
				throw new InvalidOperationException("DibSection is not allocated");

			// The DC goes first: a bitmap still selected into a DC can't be deleted.
			GdiInterop.DeleteDC(_hdcMemPtr);
			GdiInterop.DeleteObject(_dibSectionPtr);

			_isDibSectionAllocated = false;
		}
	}
}
