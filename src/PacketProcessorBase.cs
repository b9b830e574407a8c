using System;
using System.Collections.Generic;
using MediaLibrary.AVLib.Data;
using MediaLibrary.Helpers;
using AVPacket = MediaLibrary.AVLib.Data.AVPacket;

namespace MediaLibrary.AVLib
{
    /// <summary>
    /// Base for a bounded packet queue shared by a producer that adds packets and a consumer that
    /// dequeues them under one monitor.
    /// </summary>
    public abstract class PacketProcessorBase
    {
        private readonly Queue<IntPtr> _packetQueue;
        private readonly object _queueLock = new object();
        private bool _eof;
        /// <summary>
        /// Sum of the payload sizes of queued packets, in bytes; kept in step with every enqueue
        /// and dequeue.
        /// </summary>
        private long _size;
        protected PacketProcessorBase()
        {
            _packetQueue = new Queue<IntPtr>();
        }
        protected bool Eof
        {
            get { return _eof; }
        }
        protected long Size
        {
            get { return _size; }
        }
        /// <summary>
        /// Byte budget for queued payloads; a producer blocks in AddPacket while adding the next
        /// packet would reach it, unless the queue is empty.
        /// </summary>
        protected virtual int MaxSize
        {
            get { return 5*1024*1024; }
        }
        public int Count
        {
            get { return _packetQueue.Count; }
        }
        /// <summary>
        /// Pulses only when the queue is already empty, so a consumer waiting for data can wake and
        /// see end of stream.
        /// </summary>
        public void SetEof(bool value)
        {
            lock (_queueLock)
            {
                _eof = value;
                if (value && _packetQueue.Count == 0)
                    PulseQueue();
            }
        }
        /// <summary>
        /// True only once end of stream is set and every queued packet has been taken.
        /// </summary>
        public bool IsEmpty()
        {
            lock (_queueLock)
                return _eof && _packetQueue.Count == 0;
        }
        /// <summary>
        /// Caller must hold the queue lock via LockQueue and know the queue is non-empty; Dequeue
        /// throws on an empty queue.
        /// </summary>
        protected IntPtr DequeuePacket()
        {
            IntPtr packetPtr = _packetQueue.Dequeue();
            AVPacket packet = MarshalHelper.PtrToAVPacket(packetPtr);
            _size -= packet.size;
            return packetPtr;
        }
        /// <summary>
        /// Blocks the calling thread until the packet fits under MaxSize or the queue is empty,
        /// then stores a private copy of it.
        /// </summary>
        public void AddPacket(IntPtr packetPtr)
        {
            lock (_queueLock)
            {
                // Re-checks after every wake, since a pulse may come from another add or a Clear
                // rather than a dequeue. A packet at or over the budget still goes into an empty
                // queue, or it would wait forever.
                while (_packetQueue.Count > 0 && _size + MarshalHelper.PtrToAVPacket(packetPtr).size >= MaxSize)
                    WaitQueue();
                // Gives the packet its own data buffer before the struct is copied, so the caller
                // may reuse its packet afterwards.
                if (AVLibInterop.av_dup_packet(packetPtr) < 0)
                    throw new Exceptions.AVLibException("Memory error");
                AVPacket packet = MarshalHelper.PtrToAVPacket(packetPtr);
                // The queue holds pointers to unmanaged copies of the packet struct; each is
                // released with av_free_packet and FreeHGlobal in Clear.
                IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf(typeof (AVPacket)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(packet, ptr, true);
                _packetQueue.Enqueue(ptr);
                _size += packet.size;
                // Wakes one waiter, typically a consumer blocked on an empty queue.
                PulseQueue();
            }
        }
        /// <summary>
        /// Frees every queued packet and its copy; it takes no lock itself, so callers sharing the
        /// queue with another thread should hold LockQueue.
        /// </summary>
        public virtual void Clear()
        {
            while (_packetQueue.Count > 0)
            {
                IntPtr packetPtr = _packetQueue.Dequeue();
                AVPacket packet = MarshalHelper.PtrToAVPacket(packetPtr);
                _size -= packet.size;
                AVLibInterop.av_free_packet(packetPtr);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(packetPtr);
            }
            PulseQueue();
        }
        protected void LockQueue()
        {
            System.Threading.Monitor.Enter(_queueLock);
        }
        protected void UnlockQueue()
        {
            System.Threading.Monitor.Exit(_queueLock);
        }
        /// <summary>
        /// Must be called with the queue lock held; it releases the lock while waiting and retakes
        /// it before returning.
        /// </summary>
        protected void WaitQueue()
        {
            System.Threading.Monitor.Wait(_queueLock);
        }
        protected void PulseQueue()
        {
            System.Threading.Monitor.Pulse(_queueLock);
        }
    }
}
