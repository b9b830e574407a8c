/*
 * Converts between managed code and unmanaged memory. The PtrTo methods copy the struct at a
 * pointer into a managed value with Marshal.PtrToStructure, so later changes to that copy never
 * reach the unmanaged memory. The field helpers do the opposite: they find a field's address from
 * its marshalled offset and read or write it in place. WaveOutWrapper uses both, reading header
 * flags from a copy and setting dwUser directly. SwsContextWrapper uses the field overload of
 * OffsetOf to pass frame arrays to native code.
 */
using System;
using System.Runtime.InteropServices;
using MediaLibrary.AVLib.Data;
using MediaLibrary.WaveOut;

namespace MediaLibrary.Helpers
{
    public class MarshalHelper
    {
        /// <summary>
        /// Each reader returns a snapshot taken at call time; read again after native code changes
        /// the struct.
        /// </summary>
        public static AVFormatContext PtrToAVFormatContext(IntPtr ptr)
        {
            return (AVFormatContext)Marshal.PtrToStructure(ptr, typeof(AVFormatContext));
        }
        public static AVCodecContext PtrToAVCodecContext(IntPtr ptr)
        {
            return (AVCodecContext)Marshal.PtrToStructure(ptr, typeof(AVCodecContext));
        }
        public static AVCodec PtrToAVCodec(IntPtr ptr)
        {
            return (AVCodec)Marshal.PtrToStructure(ptr, typeof(AVCodec));
        }
        public static AVRational PtrToAVRational(IntPtr ptr)
        {
            return (AVRational)Marshal.PtrToStructure(ptr, typeof(AVRational));
        }
        public static AVInputFormat PtrToAVInputFormat(IntPtr ptr)
        {
            return (AVInputFormat)Marshal.PtrToStructure(ptr, typeof(AVInputFormat));
        }
        public static AVOutputFormat PtrToAVOutputFormat(IntPtr ptr)
        {
            return (AVOutputFormat)Marshal.PtrToStructure(ptr, typeof(AVOutputFormat));
        }
        public static AVMetadataTag PtrToAVMetadataTag(IntPtr ptr)
        {
            return (AVMetadataTag)Marshal.PtrToStructure(ptr, typeof(AVMetadataTag));
        }
        public static AVMetadata PtrToAVMetadata(IntPtr ptr)
        {
            return (AVMetadata)Marshal.PtrToStructure(ptr, typeof(AVMetadata));
        }
        public static AVStream PtrToAVStream(IntPtr ptr)
        {
            return (AVStream)Marshal.PtrToStructure(ptr, typeof(AVStream));
        }
        public static AVPacket PtrToAVPacket(IntPtr ptr)
        {
            return (AVPacket)Marshal.PtrToStructure(ptr, typeof(AVPacket));
        }
        public static AVPacketList PtrToAVPacketList(IntPtr ptr)
        {
            return (AVPacketList)Marshal.PtrToStructure(ptr, typeof(AVPacketList));
        }
        public static AVFrame PtrToAVFrame(IntPtr ptr)
        {
            return (AVFrame)Marshal.PtrToStructure(ptr, typeof(AVFrame));
        }
        public static AVPicture PtrToAVPicture(IntPtr ptr)
        {
            return (AVPicture)Marshal.PtrToStructure(ptr, typeof(AVPicture));
        }
        /// <summary>
        /// Used to read the flags and dwUser of headers that the wave driver fills in.
        /// </summary>
        public static WaveOutInterop.WAVEHDR PtrToWAVEHDR(IntPtr ptr)
        {
            return (WaveOutInterop.WAVEHDR)Marshal.PtrToStructure(ptr, typeof(WaveOutInterop.WAVEHDR));
        }
        /// <summary>
        /// Reads the per-block record that WaveOutWrapper stores behind a header's dwUser.
        /// </summary>
        public static WaveOutWrapper.WaveOutCallbackData PtrToWaveOutCallbackData(IntPtr ptr)
        {
            return (WaveOutWrapper.WaveOutCallbackData)Marshal.PtrToStructure(ptr, typeof(WaveOutWrapper.WaveOutCallbackData));
        }
        /// <summary>
        /// Returns the address of the named field inside the struct at ptr, with 64-bit arithmetic
        /// so that it holds in 32-bit and 64-bit processes alike.
        /// </summary>
        public static IntPtr OffsetOf(IntPtr ptr, Type type, string fieldName)
        {
            // Example: a struct at 4096 with the field at marshalled offset 16 gives 4112.
            return new IntPtr(ptr.ToInt64() + Marshal.OffsetOf(type, fieldName).ToInt64());
        }
        /// <summary>
        /// Adds a byte offset to an address, with the same 64-bit arithmetic as the field overload.
        /// </summary>
        public static IntPtr OffsetOf(IntPtr ptr, int offset)
        {
            return new IntPtr(ptr.ToInt64() + offset);
        }
        /// <summary>
        /// Reads a pointer-sized value, so the named field must be declared as a pointer or handle.
        /// </summary>
        public static IntPtr GetIntPtrFieldValue(IntPtr structPtr, Type type, string fieldName)
        {
            return Marshal.ReadIntPtr(OffsetOf(structPtr, type, fieldName));
        }
        /// <summary>
        /// Reads exactly four bytes, so the field must be 32 bits wide.
        /// </summary>
        public static int GetInt32FieldValue(IntPtr structPtr, Type type, string fieldName)
        {
            return Marshal.ReadInt32(OffsetOf(structPtr, type, fieldName));
        }
        /// <summary>
        /// Writes in place and leaves the other fields of the unmanaged struct untouched.
        /// </summary>
        public static void SetIntPtrFieldValue(IntPtr structPtr, Type type, string fieldName, IntPtr value)
        {
            Marshal.WriteIntPtr(OffsetOf(structPtr, type, fieldName), value);
        }
        /// <summary>
        /// Writes four bytes in place at the field's marshalled offset.
        /// </summary>
        public static void SetInt32FieldValue(IntPtr structPtr, Type type, string fieldName, Int32 value)
        {
            Marshal.WriteInt32(OffsetOf(structPtr, type, fieldName), value);
        }
    }
}
