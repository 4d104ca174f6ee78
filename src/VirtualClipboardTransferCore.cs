/*
 * Describes a batch of clipboard files and moves each file's bytes between two ends in numbered
 * chunks. On the receiving side, FeedIncomingChunk inflates, reorders and queues chunks while Read
 * drains the queue. Both share syncLock, Monitor pulses and the callbacks that send cumulative
 * ACKs, WAIT and abort back to the sender. On the sending side, OutgoingVirtualStreamState records
 * the highest acknowledged sequence and the time of the last receiver signal, and wakes a waiter
 * through an event. ComVirtualFileStream exposes one manifest entry as a read-only COM IStream; it
 * asks a factory for a stream on the first read and again after a Seek moves the position, while
 * VirtualClipboardFormats registers the clipboard format ids once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BelreNor
{
    /// <summary>Voce manifest virtuale appunti file: path relativo dal root file, ingresso folder o file.</summary>
    public sealed class ClipManifestEntry
    {
        /// <summary>
        /// True when the entry stands for a folder; ComVirtualFileStream then reads no bytes for
        /// it, whatever ByteLength says.
        /// </summary>
        public bool IsDirectory;
        /// <summary>
        /// Stat turns '/' into '\' and reports only the last segment as the name, so "docs/a.txt"
        /// is shown as "a.txt".
        /// </summary>
        public string RelativePath;
        public string SourceFullPath;
        /// <summary>
        /// Expected size in bytes; ComVirtualFileStream clamps a negative value to 0 and uses the
        /// result as the end for reads, seeks and Stat's cbSize.
        /// </summary>
        public long ByteLength;
        /// <summary>Tick UTC dell'ultima modifica originale. 0 = sconosciuto.</summary>
        public long LastWriteTicksUtc;
    }

    public sealed class ClipBatchManifest
    {
        public string OfferId;
        public int TopLevelCount;
        public long TotalFileBytes;
        public string SummaryLabel;
        public string SourceSignature;
        /// <summary>
        /// Initialised empty so entries can be added without a null check.
        /// </summary>
        public List<ClipManifestEntry> Entries = new List<ClipManifestEntry>();
    }

    /// <summary>Stato di uno stream virtuale in uscita: ACK ricevuti, attività del ricevente e annullamento.</summary>
    public sealed class OutgoingVirtualStreamState : IDisposable
    {
        public readonly int StreamId;
        /// <summary>
        /// Stopwatch timestamp of the last ACK or WAIT, or of construction; read atomically through
        /// LastReceiverAliveSwTicks so another thread can measure how long the receiver has been
        /// silent.
        /// </summary>
        private long lastReceiverAliveSwTicks;
        public readonly CancellationTokenSource Cts = new CancellationTokenSource();
        /// <summary>
        /// Auto-reset event set on every ACK, WAIT and cancel; each Set releases one waiting
        /// thread, so it signals "something happened" rather than counting ACKs.
        /// </summary>
        public readonly AutoResetEvent AckEvent = new AutoResetEvent(false);
        /// <summary>
        /// Highest acknowledged sequence, -1 before any ACK; it only grows and is updated lock-free
        /// in OnAckReceived.
        /// </summary>
        private int maxContiguousSeqAck = -1;

        public OutgoingVirtualStreamState(int streamId)
        {
            this.StreamId = streamId;
            lastReceiverAliveSwTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// CompareExchange with 0 and 0 acts as an atomic read: it writes 0 only when the value is
        /// already 0, so the field never changes.
        /// </summary>
        public int MaxContiguousSeqAck => Interlocked.CompareExchange(ref maxContiguousSeqAck, 0, 0);

        public long LastReceiverAliveSwTicks => Interlocked.Read(ref lastReceiverAliveSwTicks);

        /// <summary>
        /// Any ACK, even with a negative seq, refreshes the liveness timestamp; only a non-negative
        /// seq can raise the maximum, and a waiter is woken in every case.
        /// </summary>
        public void OnAckReceived(int seq)
        {
            Interlocked.Exchange(ref lastReceiverAliveSwTicks, Stopwatch.GetTimestamp());
            if (seq >= 0)
            {
                int cur;
                // Retries until seq is no longer above the current maximum or the CAS installs it.
                // If another thread changed the value in between, it rereads: with max 5 and ACKs
                // 7 and 6 racing, the 6 sees 7 and stops, leaving 7.
                do
                {
                    cur = Interlocked.CompareExchange(ref maxContiguousSeqAck, 0, 0);
                }
                while (seq > cur && Interlocked.CompareExchange(ref maxContiguousSeqAck, seq, cur) != cur);
            }

            // Set throws ObjectDisposedException once the event is disposed; the empty catch keeps
            // a late ACK from failing its caller.
            try
            {
                AckEvent.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A WAIT proves the receiver is alive and wakes a waiter, but it does not move the
        /// acknowledged sequence.
        /// </summary>
        public void OnWaitReceived()
        {
            Interlocked.Exchange(ref lastReceiverAliveSwTicks, Stopwatch.GetTimestamp());
            try
            {
                AckEvent.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The token is cancelled first and the event set afterwards, so a thread blocked on
        /// AckEvent wakes and can already see the cancellation.
        /// </summary>
        public void Cancel()
        {
            try
            {
                Cts.Cancel();
            }
            catch
            {
            }

            try
            {
                AckEvent.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancel runs before the handles are disposed so waiters are released first; the empty
        /// catches absorb repeated Dispose calls.
        /// </summary>
        public void Dispose()
        {
            this.Cancel();
            try
            {
                AckEvent.Dispose();
            }
            catch
            {
            }

            try
            {
                Cts.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Stream di lettura per un ComVirtualFileStream: riceve i chunk binari numerati, li rimette in ordine
    /// e gestisce ACK e controllo di flusso. Non supporta Seek.
    /// </summary>
    public sealed class VirtualClipIncomingStream : Stream
    {
        /// <summary>
        /// Flow-control band: from 1 MiB queued unread, ACKs are held back and WAIT is sent; the
        /// held ACK goes out once reads bring the queue to 512 KiB or less. With 1.1 MiB queued and
        /// a 600 KiB read, about 500 KiB remain and the deferred ACK is sent.
        /// </summary>
        private const int HighWaterBytes = 1024 * 1024;
        private const int LowWaterBytes = 512 * 1024;

        public readonly int StreamId;
        public readonly string FileDisplayName;
        public readonly long ExpectedLength;
        /// <summary>
        /// Replies to the sender: a cumulative ACK carrying a seq, WAIT, and abort; each may be
        /// null, and is then skipped.
        /// </summary>
        private readonly Action<int> sendAckCallback;
        private readonly Action sendWaitCallback;
        private readonly Action sendAbortCallback;

        /// <summary>
        /// Next sequence to deliver in order; every sequence below it is already in readyChunks or
        /// has been read.
        /// </summary>
        private int expectedSeq;
        /// <summary>
        /// Bytes in readyChunks not yet read; this is the figure compared with the high and low
        /// water marks.
        /// </summary>
        private long queuedReadyBytes;
        private long totalDeliveredBytes;
        private bool remoteEof;
        private bool remoteError;
        /// <summary>
        /// Set by Dispose; from then on FeedIncomingChunk drops data and Read returns at once.
        /// </summary>
        private bool disposedByReader;
        /// <summary>
        /// Ensures the abort callback fires at most once.
        /// </summary>
        private bool abortSent;
        private readonly object syncLock = new object();
        private readonly Queue<ArraySegment<byte>> readyChunks = new Queue<ArraySegment<byte>>();
        /// <summary>
        /// Chunks received 1 to 19 sequences ahead of expectedSeq, keyed by seq; they move to
        /// readyChunks as soon as the gap before them closes.
        /// </summary>
        private readonly Dictionary<int, byte[]> outOfOrder = new Dictionary<int, byte[]>();
        /// <summary>
        /// ACK held back while the queue is over the high water mark, or -1 when none is held; Read
        /// sends it once the queue has drained.
        /// </summary>
        private int deferredAckSeq = -1;

        public VirtualClipIncomingStream(int streamId, string fileDisplayName, long expectedLength, Action<int> sendAckCallback, Action sendWaitCallback, Action sendAbortCallback)
        {
            this.StreamId = streamId;
            this.FileDisplayName = fileDisplayName ?? "file";
            this.ExpectedLength = Math.Max(0L, expectedLength);
            this.sendAckCallback = sendAckCallback;
            this.sendWaitCallback = sendWaitCallback;
            this.sendAbortCallback = sendAbortCallback;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => this.ExpectedLength;
        /// <summary>
        /// Counts bytes handed out by Read; it cannot be set because the stream does not seek.
        /// </summary>
        public override long Position
        {
            get { lock (syncLock) return totalDeliveredBytes; }
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Works in two locked phases. The first decides whether a compressed chunk is worth
        /// inflating, decompression then runs outside the lock so a blocked Read is not held up,
        /// and the second places the data and chooses the reply. At most one reply is sent: an ACK
        /// of the last in-order seq, or else WAIT.
        /// </summary>
        public void FeedIncomingChunk(int seq, byte[] payload, int offset, int count, bool isCompressed)
        {
            byte[] deliveredPayload = payload;
            int deliveredOffset = offset;
            int deliveredCount = count;
            if (isCompressed && count > 0)
            {
                bool needDecompress = false;
                lock (syncLock)
                {
                    // Data for a disposed or failed stream is dropped silently, with no reply.
                    if (disposedByReader || remoteError)
                    {
                        return;
                    }

                    // Decomprimi solo se il chunk rientra nella finestra attesa e non è già in coda.
                    if (seq >= expectedSeq && seq < expectedSeq + 20 && !outOfOrder.ContainsKey(seq))
                    {
                        needDecompress = true;
                    }
                }

                // Output is capped at 256 KiB, and a larger result throws InvalidDataException out
                // of this method. Chunks outside the window or already stored are not inflated,
                // because the second phase would not keep them.
                if (needDecompress)
                {
                    deliveredPayload = BinaryTransferCodec.DecompressChunkBounded(payload, offset, count, 256 * 1024);
                    deliveredOffset = 0;
                    deliveredCount = deliveredPayload.Length;
                }
            }

            int sendAckNow = -1;
            bool shouldWait = false;
            lock (syncLock)
            {
                // Checked again because the reader may have disposed the stream, or an error may
                // have been marked, while the chunk was being inflated.
                if (disposedByReader || remoteError)
                {
                    return;
                }

                // In-order chunk: enqueue it, then pull consecutive successors out of outOfOrder.
                // With expectedSeq 3 and chunks 4 and 5 stored, receiving 3 enqueues 3, 4 and 5
                // and leaves expectedSeq at 6, so the ACK is for 5.
                if (seq == expectedSeq)
                {
                    EnqueueSliceUnlocked(deliveredPayload, deliveredOffset, deliveredCount);
                    expectedSeq++;
                    while (outOfOrder.TryGetValue(expectedSeq, out byte[] pending))
                    {
                        outOfOrder.Remove(expectedSeq);
                        EnqueueSliceUnlocked(pending, 0, pending.Length);
                        expectedSeq++;
                    }

                    int drained = expectedSeq - 1;
                    // Over the high water mark the ACK is parked in deferredAckSeq and WAIT is
                    // sent instead. An ACK sent below the mark clears any parked one, because a
                    // cumulative ACK covers it.
                    if (queuedReadyBytes >= HighWaterBytes)
                    {
                        deferredAckSeq = drained;
                        shouldWait = true;
                    }
                    else
                    {
                        deferredAckSeq = -1;
                        sendAckNow = drained;
                    }

                    // Wakes a Read blocked while waiting for data.
                    Monitor.PulseAll(syncLock);
                }
                else if (seq > expectedSeq && seq < expectedSeq + 20)
                {
                    // Out-of-order chunk within the 19-seq look-ahead. It is stored once; a
                    // duplicate or a payload over 256 KiB is not stored, but the repeated ACK
                    // below is still sent.
                    if (!outOfOrder.ContainsKey(seq) && deliveredCount <= 256 * 1024)
                    {
                        byte[] kept;
                        // A freshly inflated buffer already belongs to this stream and is kept as
                        // is; any other payload is copied, so the stored bytes do not depend on
                        // the caller's array after return.
                        if (isCompressed && deliveredOffset == 0 && deliveredPayload.Length == deliveredCount)
                        {
                            kept = deliveredPayload;
                        }
                        else
                        {
                            kept = new byte[deliveredCount];
                            if (deliveredCount > 0)
                            {
                                Buffer.BlockCopy(deliveredPayload, deliveredOffset, kept, 0, deliveredCount);
                            }
                        }
                        outOfOrder[seq] = kept;
                    }

                    // Repeats the ACK for the last in-order seq, which tells the sender where the
                    // gap starts; nothing is sent before seq 0 has arrived or while over the high
                    // water mark.
                    if (expectedSeq > 0 && queuedReadyBytes < HighWaterBytes)
                    {
                        sendAckNow = expectedSeq - 1;
                    }
                }
                else if (seq >= 0 && seq < expectedSeq)
                {
                    // An already-delivered seq, such as a resend, is answered with the current
                    // cumulative ACK, or that ACK is parked and WAIT is sent when over the high
                    // water mark.
                    if (queuedReadyBytes >= HighWaterBytes)
                    {
                        deferredAckSeq = expectedSeq - 1;
                        shouldWait = true;
                    }
                    else
                    {
                        sendAckNow = expectedSeq - 1;
                    }
                }
            }

            // Callbacks run outside the lock so readers are not held up while one runs, and their
            // exceptions are swallowed. A negative seq, or one 20 or more ahead, gets no reply at
            // all.
            if (sendAckNow >= 0 && this.sendAckCallback != null)
            {
                try
                {
                    this.sendAckCallback(sendAckNow);
                }
                catch
                {
                }
            }
            else if (shouldWait && this.sendWaitCallback != null)
            {
                try
                {
                    this.sendWaitCallback();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Caller must hold syncLock. Takes src without copying when it is exactly the slice and
        /// copies otherwise; empty slices are skipped, so no zero-length chunk ever enters the
        /// queue.
        /// </summary>
        private void EnqueueSliceUnlocked(byte[] src, int offset, int count)
        {
            if (count <= 0)
            {
                return;
            }

            byte[] owned;
            if (offset == 0 && src.Length == count)
            {
                owned = src;
            }
            else
            {
                owned = new byte[count];
                Buffer.BlockCopy(src, offset, owned, 0, count);
            }

            readyChunks.Enqueue(new ArraySegment<byte>(owned, 0, count));
            queuedReadyBytes += count;
        }

        /// <summary>
        /// Read still returns everything already in readyChunks before it reports end of stream
        /// with 0.
        /// </summary>
        public void MarkRemoteEof()
        {
            lock (syncLock)
            {
                remoteEof = true;
                Monitor.PulseAll(syncLock);
            }
        }

        /// <summary>
        /// Makes a pending or later Read throw IOException even when data is still queued, and
        /// makes FeedIncomingChunk drop further chunks.
        /// </summary>
        public void MarkRemoteError()
        {
            lock (syncLock)
            {
                remoteError = true;
                Monitor.PulseAll(syncLock);
            }
        }

        /// <summary>
        /// Blocks until data, EOF, an error or disposal, then copies as many queued chunks as fit,
        /// looping until count bytes are copied. It returns fewer bytes only at end of stream or
        /// after disposal, and an error throws.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException();
            if (count == 0) return 0;

            int copied = 0;
            while (copied < count)
            {
                int wakeSeq = -1;
                lock (syncLock)
                {
                    while (readyChunks.Count == 0 && !remoteEof && !remoteError && !disposedByReader)
                    {
                        // 25 seconds without any pulse counts as a stalled transfer: the stream is
                        // marked failed, so this read and all later ones throw.
                        bool signalled = Monitor.Wait(syncLock, 25000);
                        if (!signalled)
                        {
                            remoteError = true;
                            break;
                        }
                    }

                    // Disposal takes priority over error and EOF, and the bytes copied so far are
                    // returned.
                    if (disposedByReader)
                    {
                        return copied;
                    }

                    if (remoteError)
                    {
                        throw new IOException("Flusso trasferimento file interrotto.");
                    }

                    // EOF with nothing queued ends the call with a partial count; the next call
                    // returns 0.
                    if (readyChunks.Count == 0 && remoteEof)
                    {
                        break;
                    }

                    while (copied < count && readyChunks.Count > 0)
                    {
                        ArraySegment<byte> head = readyChunks.Peek();
                        int take = Math.Min(count - copied, head.Count);
                        Buffer.BlockCopy(head.Array, head.Offset, buffer, offset + copied, take);
                        copied += take;
                        totalDeliveredBytes += take;
                        queuedReadyBytes -= take;

                        if (take == head.Count)
                        {
                            readyChunks.Dequeue();
                        }
                        else
                        {
                            // Read più piccolo del chunk: pushback head.
                            readyChunks.Dequeue();
                            // Queue has no push-front, so the remaining chunks are saved, the
                            // queue is cleared and the rest of the head is re-added first to keep
                            // byte order. A 1000-byte head with 300 wanted puts a 700-byte segment
                            // at offset 300 back at the front.
                            ArraySegment<byte>[] backup = readyChunks.ToArray();
                            readyChunks.Clear();
                            readyChunks.Enqueue(new ArraySegment<byte>(head.Array, head.Offset + take, head.Count - take));
                            for (int i = 0; i < backup.Length; i++)
                            {
                                readyChunks.Enqueue(backup[i]);
                            }
                        }
                    }

                    // A parked ACK goes out only at 512 KiB or less queued. This gap below the 1
                    // MiB high mark keeps the sender from being paused and resumed on every read.
                    if (deferredAckSeq >= 0 && queuedReadyBytes <= LowWaterBytes)
                    {
                        wakeSeq = deferredAckSeq;
                        deferredAckSeq = -1;
                    }
                }

                // Sent outside the lock, like the replies in FeedIncomingChunk.
                if (wakeSeq >= 0 && this.sendAckCallback != null)
                {
                    try
                    {
                        this.sendAckCallback(wakeSeq);
                    }
                    catch
                    {
                    }
                }
            }

            return copied;
        }

        /// <summary>
        /// Acts only once. If neither EOF nor an error was seen, the reader stopped early and the
        /// sender is told to abort. Queued data is dropped and blocked readers are woken; they
        /// return what they had copied.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            bool sendAbort = false;
            lock (syncLock)
            {
                if (!disposedByReader)
                {
                    disposedByReader = true;
                    if (!remoteEof && !remoteError && !abortSent)
                    {
                        abortSent = true;
                        sendAbort = true;
                    }

                    readyChunks.Clear();
                    outOfOrder.Clear();
                    queuedReadyBytes = 0L;
                    Monitor.PulseAll(syncLock);
                }
            }

            if (sendAbort && this.sendAbortCallback != null)
            {
                try
                {
                    this.sendAbortCallback();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Costanti clipboard formats virtuali file Explorer-compat e marker "il mio clipboard virtual".</summary>
    public static class VirtualClipboardFormats
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormatW(string lpszFormat);

        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint format);

        /// <summary>
        /// Returns false when the marker format failed to register, which RegisterClipboardFormatW
        /// reports as 0, or when the Win32 call throws.
        /// </summary>
        public static bool IsOwnVirtualClipboardPresent()
        {
            if (CfBelreNorVirtualMarkerUInt == 0u)
            {
                return false;
            }

            try
            {
                return IsClipboardFormatAvailable(CfBelreNorVirtualMarkerUInt);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Registering the same name yields the same id in every process; each id is fixed once, at
        /// type initialisation.
        /// </summary>
        public static readonly uint CfFileGroupDescriptorWUInt = RegisterClipboardFormatW("FileGroupDescriptorW");
        public static readonly uint CfFileContentsUInt = RegisterClipboardFormatW("FileContents");
        public static readonly uint CfPreferredDropEffectUInt = RegisterClipboardFormatW("Preferred DropEffect");
        public static readonly uint CfBelreNorVirtualMarkerUInt = RegisterClipboardFormatW("BelreNorVirtualClipMarker");

        /// <summary>
        /// Short forms for 16-bit fields such as FORMATETC.cfFormat. The cast through ushort keeps
        /// the low 16 bits, so 0xC0A1 (49313) becomes -16223 with the same bit pattern.
        /// </summary>
        public static readonly short CfFileGroupDescriptorW = (short)(ushort)CfFileGroupDescriptorWUInt;
        public static readonly short CfFileContents = (short)(ushort)CfFileContentsUInt;
        public static readonly short CfPreferredDropEffect = (short)(ushort)CfPreferredDropEffectUInt;
        public static readonly short CfBelreNorVirtualMarker = (short)(ushort)CfBelreNorVirtualMarkerUInt;
    }

    /// <summary>Stream IStream virtuale chiamante: apre lazy sulla posizione reale, chiude su EOF/release.</summary>
    internal sealed class ComVirtualFileStream : System.Runtime.InteropServices.ComTypes.IStream
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_FAIL = unchecked((int)0x80004005);

        private readonly string offerId;
        private readonly int entryIndex;
        private readonly ClipManifestEntry entry;
        /// <summary>
        /// Receives the offer id, entry index and start offset and returns the stream to read from
        /// at that offset; it is called once per open and again only after a Seek has moved the
        /// position.
        /// </summary>
        private readonly Func<string, int, long, Stream> openRemoteStreamFactory;
        private Stream activeStream;
        /// <summary>
        /// Logical position in the entry, between 0 and the clamped ByteLength; Read and CopyTo
        /// advance it and Seek sets it.
        /// </summary>
        private long currentPos;
        /// <summary>
        /// True once the factory has been asked, even if it returned null; cleared by a Seek to a
        /// different position.
        /// </summary>
        private bool streamOpened;
        /// <summary>
        /// Once set, a read that still has bytes to go fails with E_FAIL. A Seek to a different
        /// position clears it only if the stream had been opened.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Timestamp of the latest Read, Seek or Stat; CopyTo stamps only inside its read loop.
        /// </summary>
        private long lastIoSwTicks;
        private readonly object streamLock = new object();

        public ComVirtualFileStream(string offerId, int entryIndex, ClipManifestEntry entry, Func<string, int, long, Stream> openRemoteStreamFactory)
        {
            this.offerId = offerId;
            this.entryIndex = entryIndex;
            this.entry = entry;
            this.openRemoteStreamFactory = openRemoteStreamFactory;
            lastIoSwTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Releases the remote stream when this object is collected before reading to the end;
        /// CloseStreamInternal returns at once if already closed.
        /// </summary>
        ~ComVirtualFileStream()
        {
            this.CloseStreamInternal();
        }

        /// <summary>
        /// True only between the first open and a close, so false before any read.
        /// </summary>
        internal bool IsActivelyOpen
        {
            get
            {
                lock (streamLock)
                {
                    return streamOpened && !closed;
                }
            }
        }

        internal long LastIoSwTicks => Interlocked.Read(ref lastIoSwTicks);

        /// <summary>
        /// Marks the stream closed under the lock and disposes it outside, so a slow Dispose does
        /// not hold streamLock; a second call returns at once.
        /// </summary>
        internal void CloseStreamInternal()
        {
            Stream disposeTarget = null;
            lock (streamLock)
            {
                if (closed)
                {
                    return;
                }

                closed = true;
                disposeTarget = activeStream;
                activeStream = null;
            }

            if (disposeTarget != null)
            {
                try
                {
                    disposeTarget.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens lazily, so nothing is requested before the first read, and opens at whatever
        /// position a prior Seek chose. Returns null when closed, when no factory was given, or
        /// when it returned null.
        /// </summary>
        private Stream EnsureOpenedAtCurrentPosition()
        {
            lock (streamLock)
            {
                if (closed)
                {
                    return null;
                }

                if (!streamOpened)
                {
                    streamOpened = true;
                    if (this.openRemoteStreamFactory != null)
                    {
                        this.activeStream = this.openRemoteStreamFactory(this.offerId, this.entryIndex, this.currentPos);
                    }
                }

                return activeStream;
            }
        }

        /// <summary>
        /// Reads exactly min(cb, pv.Length, bytes left), looping over short reads; a 0 from the
        /// inner stream before then counts as truncation. Any exception closes the stream and
        /// surfaces as E_FAIL. With ByteLength 1000, position 900 and cb 4096, 100 bytes are read
        /// and the stream is closed.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            Interlocked.Exchange(ref lastIoSwTicks, Stopwatch.GetTimestamp());
            if (pv == null || cb < 0)
            {
                Marshal.ThrowExceptionForHR(E_INVALIDARG);
                return;
            }

            int readTotal = 0;
            try
            {
                long expectedLength = Math.Max(0L, this.entry.ByteLength);
                // A directory, cb 0 or a position at or past the end reports 0 bytes without
                // opening anything.
                if (cb > 0 && !this.entry.IsDirectory && this.currentPos < expectedLength)
                {
                    int maxRead = (int)Math.Min(cb, Math.Min(pv.Length, expectedLength - this.currentPos));
                    Stream s = EnsureOpenedAtCurrentPosition();
                    if (s == null)
                    {
                        Marshal.ThrowExceptionForHR(E_FAIL);
                        return;
                    }

                    while (readTotal < maxRead)
                    {
                        Interlocked.Exchange(ref lastIoSwTicks, Stopwatch.GetTimestamp());
                        int n = s.Read(pv, readTotal, maxRead - readTotal);
                        if (n <= 0)
                        {
                            throw new IOException("Flusso file interrotto prima della fine attesa.");
                        }

                        readTotal += n;
                        currentPos += n;
                    }

                    // Closing at the end releases the remote stream right away instead of waiting
                    // for the object to be released.
                    if (currentPos >= expectedLength)
                    {
                        this.CloseStreamInternal();
                    }
                }
            }
            catch
            {
                // Also catches the E_FAIL raised above and the truncation IOException; in every
                // case the stream is closed before the failure is reported.
                this.CloseStreamInternal();
                Marshal.ThrowExceptionForHR(E_FAIL);
                return;
            }

            // pcbRead is optional; when given, it receives the count actually read, which is 0 in
            // the early-out cases.
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, readTotal);
            }
        }

        /// <summary>
        /// Pumps data through a 64 KiB buffer into pstm with the same truncation and close-at-end
        /// rules as Read. written is a native 4-byte slot for pstm.Write's count. It is zeroed
        /// before each call, and if the target leaves it at 0 the chunk counts as fully written.
        /// </summary>
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            if (pstm == null || cb < 0L)
            {
                Marshal.ThrowExceptionForHR(E_INVALIDARG);
                return;
            }

            long readTotal = 0;
            long writtenTotal = 0;
            byte[] buf = new byte[64 * 1024];
            IntPtr written = Marshal.AllocCoTaskMem(4);
            try
            {
                long expectedLength = Math.Max(0L, this.entry.ByteLength);
                // With ByteLength 10000, position 4000 and cb 1 MiB, remaining is 6000, so one
                // 6000-byte read and write happen.
                long remaining = Math.Min(cb, Math.Max(0L, expectedLength - this.currentPos));
                if (remaining > 0 && !this.entry.IsDirectory)
                {
                        Stream s = EnsureOpenedAtCurrentPosition();
                        if (s == null)
                        {
                            Marshal.ThrowExceptionForHR(E_FAIL);
                            return;
                        }

                        while (remaining > 0)
                        {
                            Interlocked.Exchange(ref lastIoSwTicks, Stopwatch.GetTimestamp());
                            int maxRead = (int)Math.Min(buf.Length, remaining);
                            int n = s.Read(buf, 0, maxRead);
                            if (n <= 0)
                            {
                                throw new IOException("Flusso file interrotto prima della fine attesa.");
                            }

                            readTotal += n;
                            currentPos += n;
                            remaining -= n;
                            Marshal.WriteInt32(written, 0);
                            pstm.Write(buf, n, written);
                            int instWritten = Marshal.ReadInt32(written);
                            writtenTotal += instWritten > 0 ? instWritten : n;
                        }

                        if (currentPos >= expectedLength)
                        {
                            this.CloseStreamInternal();
                        }
                    }
            }
            catch
            {
                this.CloseStreamInternal();
                Marshal.ThrowExceptionForHR(E_FAIL);
                return;
            }
            finally
            {
                // Freed on every path, including the E_FAIL exits.
                Marshal.FreeCoTaskMem(written);
            }

            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbRead, readTotal);
            }

            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbWritten, writtenTotal);
            }
        }

        /// <summary>
        /// dwOrigin 0, 1 and 2 mean start, current position and end. The target is clamped into
        /// 0..length instead of being rejected, so with length 500, origin 2 and move 100 the
        /// position becomes 500.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            Interlocked.Exchange(ref lastIoSwTicks, Stopwatch.GetTimestamp());
            long length = Math.Max(0L, this.entry.ByteLength);
            long requestedAbs;
            if (dwOrigin == 0)
            {
                requestedAbs = dlibMove;
            }
            else if (dwOrigin == 1)
            {
                requestedAbs = currentPos + dlibMove;
            }
            else if (dwOrigin == 2)
            {
                requestedAbs = length + dlibMove;
            }
            else
            {
                Marshal.ThrowExceptionForHR(E_INVALIDARG);
                return;
            }

            if (requestedAbs < 0L)
            {
                requestedAbs = 0L;
            }

            if (requestedAbs > length)
            {
                requestedAbs = length;
            }

            // A real move drops the open remote stream and resets streamOpened and closed, so the
            // next read reopens through the factory at the new offset; this also allows reading
            // again after the end-of-entry close. Seeking to the current position keeps the
            // stream.
            lock (streamLock)
            {
                if (requestedAbs != currentPos)
                {
                    if (streamOpened)
                    {
                        Stream disposeStale = activeStream;
                        activeStream = null;
                        streamOpened = false;
                        closed = false;
                        if (disposeStale != null)
                        {
                            try
                            {
                                disposeStale.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }

                    currentPos = requestedAbs;
                }
            }

            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, currentPos);
            }
        }

        /// <summary>
        /// Reports a stream of the entry's clamped size every time; the name and times are filled
        /// in only when asked for and known.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            Interlocked.Exchange(ref lastIoSwTicks, Stopwatch.GetTimestamp());
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2; // STGTY_STREAM
            pstatstg.cbSize = Math.Max(0L, this.entry.ByteLength);
            if ((grfStatFlag & 1) == 0) // STATFLAG_NONAME: il chiamante non vuole il nome
            {
                string normalized = (this.entry.RelativePath ?? "file").Replace('/', '\\');
                pstatstg.pwcsName = System.IO.Path.GetFileName(normalized);
            }

            // Preserva la data di modifica originale del file.
            if (this.entry.LastWriteTicksUtc > 0L)
            {
                try
                {
                    // DateTime ticks are converted to a FILETIME and split into low and high
                    // 32-bit halves. Ticks outside the valid range throw, and the times are then
                    // left unset.
                    long fileTime = new DateTime(this.entry.LastWriteTicksUtc, DateTimeKind.Utc).ToFileTimeUtc();
                    System.Runtime.InteropServices.ComTypes.FILETIME ft = new System.Runtime.InteropServices.ComTypes.FILETIME
                    {
                        dwLowDateTime = (int)(fileTime & 0xFFFFFFFFL),
                        dwHighDateTime = (int)((fileTime >> 32) & 0xFFFFFFFFL)
                    };
                    pstatstg.mtime = ft;
                    pstatstg.ctime = ft;
                    pstatstg.atime = ft;
                }
                catch
                {
                }
            }
        }

        public void Commit(int grfCommitFlags)
        {
            // Stream di sola lettura: commit è sempre ok.
        }

        /// <summary>
        /// Writing and the other mutating or locking members are unsupported and throw E_NOTIMPL.
        /// </summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        public void SetSize(long libNewSize)
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        public void Revert()
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm)
        {
            // ppstm is assigned first because an out parameter must be set before the method can
            // exit, even by throwing.
            ppstm = null;
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }
    }
}
