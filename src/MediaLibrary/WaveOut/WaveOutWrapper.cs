/*
 * Plays raw PCM audio through the wave mapper device using a ring of three unmanaged blocks.
 * SetFormat (or the four-argument constructor) opens the device and allocates the blocks, then Run
 * starts AudioLoop on its own thread. AudioLoop asks the external callback to fill each block,
 * attaches a session id and end timestamp to it, and queues it. The driver's done callback frees
 * that record, raises AudioBlockCompleaded and returns the slot through the shared _freeBlocks
 * counter. Stop must precede SetFormat, and Close ends the object for good.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using MediaLibrary.Helpers;

namespace MediaLibrary.WaveOut
{
    public class WaveOutWrapper
    {
        /// <summary>
        /// Ring size: up to three blocks can be queued at the device at once.
        /// </summary>
        private const int BlocksCount = 3;
        /// <summary>
        /// The callback fills size bytes at data and reports the block's session id, start pts and
        /// duration; -1 for either pts or duration makes the completed block report -1.
        /// </summary>
        public delegate void AudioDataRequiredDelegate(IntPtr data, int size, out int sessionId, out long pts, out long duration);
        public delegate void AudioBlockCompleadedHandler(int sessionId, long pts);
        /// <summary>
        /// Bytes per block, derived from the format in SetFormat.
        /// </summary>
        private int _blockSize;
        /// <summary>
        /// Index of the block AudioLoop fills next, cycling 0, 1, 2.
        /// </summary>
        private int _currentBlock;
        /// <summary>
        /// Blocks not yet handed to the driver; AudioLoop decrements it after each write the device
        /// takes and the driver callback increments it when a block is done.
        /// </summary>
        private volatile int _freeBlocks = BlocksCount;
        /// <summary>
        /// Unmanaged array of BlocksCount WAVEHDR structs, one per block.
        /// </summary>
        private IntPtr _headersBufferPtr;
        /// <summary>
        /// One allocation of BlocksCount * _blockSize bytes; block i starts at i * _blockSize.
        /// </summary>
        private IntPtr _blocksBufferPtr;
        /// <summary>
        /// Allocated once by the constructor, rewritten by every SetFormat and freed by Close.
        /// </summary>
        private readonly IntPtr _waveFormatPtr;
        private IntPtr _hWaveOutPtr;
        private Thread _audioThread;
        private volatile bool _cancellationPending;
        private readonly object _cancellationLock = new object();
        private readonly object _counterLock = new object();
        private AudioBlockCompleadedHandler _audioBlockCompleaded;
        /// <summary>
        /// Kept so the level can be reapplied to every newly opened device handle.
        /// </summary>
        private uint _volume = UInt32.MaxValue;
        private readonly AudioDataRequiredDelegate _externalCallback;
        /// <summary>
        /// Held in a field so the delegate stays reachable while the driver holds the function
        /// pointer made from it.
        /// </summary>
        private readonly WaveOutInterop.WaveCallback _internalCallback;
        private int _sampleRate;
        private int _bitsPerSample;
        private int _channels;
        private bool _waveOutOpened;
        private bool _waveOutWrapperClosed;
        public event AudioBlockCompleadedHandler AudioBlockCompleaded
        {
            // Synchronized locks the instance, so add and remove don't race each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _audioBlockCompleaded += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _audioBlockCompleaded -= value; }
        }
        public bool IsRunning
        {
            get { return _audioThread != null && _audioThread.IsAlive; }
        }
        /// <summary>
        /// Called by the driver, on a thread other than AudioLoop's, for device messages.
        /// </summary>
        private void InternalCallback(IntPtr hWaveOut, WaveOutInterop.WaveMessage message, IntPtr dwInstance, IntPtr param1, IntPtr param2)
        {
            // Open and close messages are ignored; only a finished block needs handling.
            if (message == WaveOutInterop.WaveMessage.WaveOutDone)
            {
                lock (_counterLock)
                {
                    // dwUser holds the unmanaged WaveOutCallbackData that AudioLoop allocated for
                    // this block; it is freed whether or not a handler is subscribed.
                    IntPtr dataPtr = MarshalHelper.PtrToWAVEHDR(param1).dwUser;
                    WaveOutCallbackData callbackData = MarshalHelper.PtrToWaveOutCallbackData(dataPtr);
                    Marshal.FreeHGlobal(dataPtr);
                    // Read once, so a handler removed on another thread can't leave a null here.
                    AudioBlockCompleadedHandler handler = _audioBlockCompleaded;
                    if (handler != null)
                        handler.Invoke(callbackData.SessionId, callbackData.Pts);
                    // Releases AudioLoop when it waits on zero free blocks, and lets Stop finish
                    // once all three are back.
                    _freeBlocks++;
                }
            }
        }
        /// <summary>
        /// Marshalled to unmanaged memory once per written block, so the done callback can learn
        /// which session and timestamp finished.
        /// </summary>
        public struct WaveOutCallbackData
        {
            public int SessionId;
            public long Pts;
        }
        /// <summary>
        /// Stops playback, closes the device and frees the block and format buffers; a second call
        /// throws.
        /// </summary>
        public void Close()
        {
            // Stops playback first, so no block is still queued when the device is closed and its
            // buffers are freed.
            if (_waveOutWrapperClosed)
                throw new InvalidOperationException("WaveOutWrapper is already closed");
            if (IsRunning)
                Stop();
            if (_waveOutOpened)
            {
                if (_hWaveOutPtr == IntPtr.Zero)
                    throw new NullReferenceException("Invalid WaveOut hanle");
                WaveOutInterop.MmResult result = WaveOutInterop.waveOutClose(_hWaveOutPtr);
                if (result != WaveOutInterop.MmResult.NoError)
                    throw new Exception("Can't close WAVE_MAPPER device");
                // Freed only after waveOutClose succeeds, since the driver may use the block
                // memory until then.
                FreeBlocksMemory();
                _waveOutOpened = false;
            }
            if (_waveFormatPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_waveFormatPtr);
            _waveOutWrapperClosed = true;
        }
        private void FreeBlocksMemory()
        {
            if (_blocksBufferPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_blocksBufferPtr);
            if (_headersBufferPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_headersBufferPtr);
        }
        /// <summary>
        /// Unprepares only headers that carry the prepared flag, so it is harmless for blocks that
        /// were never written.
        /// </summary>
        private void UnprepareHeaders()
        {
            for (int i = 0; i != BlocksCount; i++)
            {
                IntPtr headerPtr = MarshalHelper.OffsetOf(_headersBufferPtr, Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)) * i);
                if ((MarshalHelper.PtrToWAVEHDR(headerPtr).dwFlags & 2) != 0) //WHDR_PREPARED
                    WaveOutInterop.waveOutUnprepareHeader(_hWaveOutPtr, headerPtr, (uint)Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)));
            }
        }
        /// <summary>
        /// Throws while the audio thread runs. If the device is open with the same format, it
        /// returns without reopening; otherwise it closes the device and frees the blocks before
        /// opening again.
        /// </summary>
        public void SetFormat(int sampleRate, int bitsPerSample, int channels)
        {
            if (IsRunning)
                throw new Exception("Can't set WaveOut format while running");
            if (_waveOutOpened)
            {
                if (_sampleRate == sampleRate && _bitsPerSample == bitsPerSample && _channels == channels)
                    return;
                if (_hWaveOutPtr == IntPtr.Zero)
                    throw new NullReferenceException("Invalid WaveOut hanle");
                WaveOutInterop.MmResult result = WaveOutInterop.waveOutClose(_hWaveOutPtr);
                if (result != WaveOutInterop.MmResult.NoError)
                    throw new Exception("Can't close WAVE_MAPPER device");
                FreeBlocksMemory();
                _waveOutOpened = false;
            }
            WaveOutInterop.WAVEFORMATEX waveFormat = new WaveOutInterop.WAVEFORMATEX();
            waveFormat.nSamplesPerSec = (uint)sampleRate;
            waveFormat.wBitsPerSample = (ushort)bitsPerSample;
            waveFormat.nChannels = (ushort)channels;
            waveFormat.cbSize = 0;
            waveFormat.wFormatTag = 1; //Uncompressed audio  
            // Example: 16-bit stereo gives (16 >> 3) * 2 = 4 bytes per frame; at 44100 Hz that is
            // 176400 bytes per second.
            waveFormat.nBlockAlign = (ushort)((waveFormat.wBitsPerSample >> 3) * waveFormat.nChannels);
            waveFormat.nAvgBytesPerSec = waveFormat.nBlockAlign * waveFormat.nSamplesPerSec;
            // Overwrites the format buffer that the constructor allocated; waveOutOpen reads the
            // format from there.
            Marshal.StructureToPtr(waveFormat, _waveFormatPtr, true);
            _hWaveOutPtr = IntPtr.Zero;
            WaveOutInterop.MmResult mmResult = WaveOutInterop.waveOutOpen(
                ref _hWaveOutPtr,
                UInt32.MaxValue, //WAVE_MAPPER 
                _waveFormatPtr,
                Marshal.GetFunctionPointerForDelegate(_internalCallback),
                0,
                0x00030000); //CALLBACK_FUNCTION
            // On failure nothing is allocated and _waveOutOpened stays false.
            if (mmResult != WaveOutInterop.MmResult.NoError)
                throw new Exception("Can't open WAVE_MAPPER device");
            // A new handle starts without the stored volume, so it is applied here.
            SetVolumeInternal(_volume);
            _sampleRate = sampleRate;
            _bitsPerSample = bitsPerSample;
            _channels = channels;
            // About 1/22050 s of audio rounded to a whole number, times 1024: 176400 bytes per
            // second gives 8 * 1024 = 8192 bytes per block, roughly 46 ms.
            _blockSize = Convert.ToInt32(waveFormat.nAvgBytesPerSec * (1f / 22050))*1024;
            // Example: 8000 Hz 8-bit mono gives 8000 / 22050 ≈ 0.36, which rounds to 0, so the
            // size is raised to 1024.
            if (_blockSize < 1024) _blockSize = 1024;
            AllocateBlocksMemory();
            _waveOutOpened = true;
        }
        /// <summary>
        /// Allocates only the format buffer; the device stays closed until SetFormat.
        /// </summary>
        public WaveOutWrapper(AudioDataRequiredDelegate callback)
        {
            _waveFormatPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveOutInterop.WAVEFORMATEX)));
            if (_waveFormatPtr == IntPtr.Zero)
                throw new Exception("Can't allocate memory");
            _internalCallback = InternalCallback;
            _externalCallback = callback;
        }
        public WaveOutWrapper(AudioDataRequiredDelegate callback, int sampleRate, int bitsPerSample, int channels)
            : this(callback)
        {
            SetFormat(sampleRate, bitsPerSample, channels);
        }
        /// <summary>
        /// Spins until the thread is alive, so IsRunning is true when Run returns.
        /// </summary>
        public void Run()
        {
            if (IsRunning)
                throw new InvalidOperationException("Audio output is already running");
            _audioThread = new Thread(AudioLoop);          
            _audioThread.Start();
            while (!IsRunning)
                Thread.Sleep(10);
        }
        /// <summary>
        /// Waits for the loop to exit, then for the driver to return every queued block, which can
        /// mean up to three blocks of playback. Only after that are the headers unprepared and the
        /// flag cleared for the next Run.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
                throw new InvalidOperationException("Audio output is already stopped");
            _cancellationPending = true;
            while (IsRunning)
                Thread.Sleep(10);
            while (_freeBlocks < BlocksCount)
                Thread.Sleep(10);
            UnprepareHeaders();
            _cancellationPending = false;
        }
        /// <summary>
        /// Each pass checks for cancellation, unprepares the block from its previous use, has the
        /// callback fill it, attaches a fresh completion record, prepares and writes it, then waits
        /// while no block is free.
        /// </summary>
        private void AudioLoop()
        {
            while (true)
            {
                lock (_cancellationLock)
                    if (_cancellationPending)
                        return;
                // A header must be unprepared before it is prepared again for reuse.
                if ((GetHeader(_currentBlock).dwFlags & 2) != 0) //WHDR_PREPARED
                    WaveOutInterop.waveOutUnprepareHeader(_hWaveOutPtr, GetHeaderPtr(_currentBlock), (uint)Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)));
                long pts, duration;
                int sessionId;
                // The callback writes straight into the block's unmanaged memory.
                _externalCallback(
                    GetHeader(_currentBlock).lpData, 
                    _blockSize, 
                    out sessionId,
                    out pts, 
                    out duration);
                WaveOutCallbackData callbackData = new WaveOutCallbackData();
                // Example: pts 1000 with duration 40 reports 1040, the time at which this block
                // ends.
                callbackData.Pts = (pts != -1 && duration != -1) ? pts + duration : -1;
                callbackData.SessionId = sessionId;
                IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (WaveOutCallbackData)));
                if (dataPtr == IntPtr.Zero)
                    throw new Exception("Can't allocate memory");
                Marshal.StructureToPtr(callbackData, dataPtr, true);                
                // Written in place so that length, data pointer and flags in the header stay as
                // they are.
                MarshalHelper.SetIntPtrFieldValue(GetHeaderPtr(_currentBlock), typeof (WaveOutInterop.WAVEHDR), "dwUser", dataPtr);
                WaveOutInterop.waveOutPrepareHeader(_hWaveOutPtr, GetHeaderPtr(_currentBlock), (uint)Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)));
                // The header is prepared and written for every block, but only a block the device
                // took counts as queued: a rejected one never gets a done message.
                if (WaveOutInterop.waveOutWrite(_hWaveOutPtr, GetHeaderPtr(_currentBlock), (uint) Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR))) == WaveOutInterop.MmResult.NoError)
                    lock (_counterLock)
                        _freeBlocks--;
                else
                    Marshal.FreeHGlobal(dataPtr);
                // After the third write all blocks are queued, so the loop sleeps until a done
                // message frees one.
                while (_freeBlocks == 0)
                    Thread.Sleep(10);
                // Advancing modulo BlocksCount reuses the oldest block, which is the first one the
                // device finishes.
                _currentBlock++;
                _currentBlock %= BlocksCount;
            }
        }
        /// <summary>
        /// Headers are built with only length and data pointer set, so their flags start at zero
        /// and AudioLoop sees them as unprepared.
        /// </summary>
        private void AllocateBlocksMemory()
        {
            _blocksBufferPtr = Marshal.AllocHGlobal(BlocksCount * _blockSize);
            if (_blocksBufferPtr == IntPtr.Zero)
                throw new Exception("Can't allocate memory");

            _headersBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)) * BlocksCount);
            if (_headersBufferPtr == IntPtr.Zero)
                throw new Exception("Can't allocate memory");
            for (int i = 0; i < BlocksCount; i++)
            {
                WaveOutInterop.WAVEHDR header = new WaveOutInterop.WAVEHDR
                {
                    dwBufferLength = (uint)_blockSize,
                    lpData = GetBlockPtr(i),
                };
                Marshal.StructureToPtr(header, GetHeaderPtr(i), true);
            }
        }
        private WaveOutInterop.WAVEHDR GetHeader(int index)
        {
            return MarshalHelper.PtrToWAVEHDR(GetHeaderPtr(index));
        }
        /// <summary>
        /// Header i sits at i * sizeof(WAVEHDR) from the start of the header array.
        /// </summary>
        private IntPtr GetHeaderPtr(int index)
        {
            return MarshalHelper.OffsetOf(_headersBufferPtr, Marshal.SizeOf(typeof(WaveOutInterop.WAVEHDR)) * index);
        }
        private IntPtr GetBlockPtr(int index)
        {
            return MarshalHelper.OffsetOf(_blocksBufferPtr, _blockSize * index);
        }       
        /// <summary>
        /// Sends the level to the current handle, so it needs an opened device.
        /// </summary>
        private void SetVolumeInternal(uint volume)
        {
            WaveOutInterop.waveOutSetVolume(_hWaveOutPtr, volume);
        }
        public uint GetVolume()
        {
            return _volume;
        }
        /// <summary>
        /// While the device is closed the level is only stored; SetFormat applies it when it opens
        /// the device.
        /// </summary>
        public void SetVolume(uint volume)
        {
            if (_volume == volume)
                return;
            if (_waveOutOpened)
                SetVolumeInternal(volume);
            _volume = volume;
        }
    }
}
