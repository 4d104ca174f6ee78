/*
 * Publishes a batch of virtual files on the Windows OLE clipboard and streams each file's bytes
 * only when a paste target reads them. VirtualClipboardDataObject answers format queries from a
 * manifest: a FileGroupDescriptorW block listing every entry, a copy drop effect, a one-dword
 * marker, and, per entry index, a FileContents IStream built from the supplied stream factory.
 * VirtualClipStaHost owns a background STA thread that initializes OLE and pumps messages; callers
 * queue actions under a lock and post WM_WORK, so clipboard set, test and clear run on that
 * thread. Each stream the data object hands out is reported back to the host and held by weak
 * reference, which lets a timer force a GC when an open stream sits idle and lets Dispose close
 * streams before posting WM_QUIT. The thread's exit path clears the clipboard if this host's
 * object still owns it and then uninitializes OLE.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace BelreNor
{
    // Virtual file clipboard data object (FileGroupDescriptorW + FileContents streamed on demand)

    internal sealed class VirtualClipboardDataObject : System.Runtime.InteropServices.ComTypes.IDataObject
    {
        /// <summary>
        /// COM HRESULT codes returned from or thrown by the IDataObject members below.
        /// </summary>
        private const int S_OK = 0;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DV_E_LINDEX = unchecked((int)0x80040068);
        private const int DV_E_TYMED = unchecked((int)0x80040069);
        private const int DV_E_DVASPECT = unchecked((int)0x8004006B);
        private const int DATA_S_SAMEFORMATETC = 0x00040130;
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

        /// <summary>
        /// Flags for GlobalAlloc; every handle here is moveable and zero-filled, so any descriptor
        /// bytes not written stay zero.
        /// </summary>
        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint GMEM_ZEROINIT = 0x0040;

        /// <summary>
        /// FILEDESCRIPTORW dwFlags bits saying which descriptor fields hold valid data.
        /// </summary>
        private const uint FD_ATTRIBUTES = 0x00000004;
        private const uint FD_WRITESTIME = 0x00000020;
        private const uint FD_FILESIZE = 0x00000040;
        private const uint FD_PROGRESSUI = 0x00004000;
        private const uint FD_UNICODE = 0x80000000;

        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        private const int DROPEFFECT_COPY = 1;

        /// <summary>
        /// Entries are addressed by list position, so FileContents lindex N and descriptor slot N
        /// refer to the same entry.
        /// </summary>
        private readonly ClipBatchManifest manifest;
        private readonly Func<string, int, long, Stream> openRemoteStreamFactory;
        /// <summary>
        /// Optional callback (null is allowed) that receives every stream GetData creates.
        /// </summary>
        private readonly Action<ComVirtualFileStream> registerWeakStreamWatch;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("shell32.dll")]
        private static extern int SHCreateStdEnumFmtEtc(
            uint cfmt,
            [In] FORMATETC[] afmt,
            out IEnumFORMATETC ppenumFormatEtc);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

        /// <summary>
        /// Only stores the arguments; every member reads manifest.Entries, so manifest must not be
        /// null.
        /// </summary>
        public VirtualClipboardDataObject(ClipBatchManifest manifest, Func<string, int, long, Stream> openRemoteStreamFactory, Action<ComVirtualFileStream> registerWeakStreamWatch)
        {
            this.manifest = manifest;
            this.openRemoteStreamFactory = openRemoteStreamFactory;
            this.registerWeakStreamWatch = registerWeakStreamWatch;
        }

        /// <summary>
        /// Checks a FORMATETC without building data, and GetData runs it first, so these rules gate
        /// both. HGLOBAL formats need lindex -1 and the HGLOBAL bit among the requested tymed bits.
        /// FileContents needs the ISTREAM bit and either lindex -1 or an index inside the manifest:
        /// with 3 entries, 0, 1 and 2 pass and 3 gets DV_E_LINDEX.
        /// </summary>
        public int QueryGetData(ref FORMATETC format)
        {
            if (format.dwAspect != DVASPECT.DVASPECT_CONTENT)
                return DV_E_DVASPECT;

            short cf = format.cfFormat;

            if (cf == VirtualClipboardFormats.CfFileGroupDescriptorW ||
                cf == VirtualClipboardFormats.CfPreferredDropEffect ||
                cf == VirtualClipboardFormats.CfBelreNorVirtualMarker)
            {
                if (format.lindex != -1)
                    return DV_E_LINDEX;

                if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0)
                    return DV_E_TYMED;

                return S_OK;
            }

            if (cf == VirtualClipboardFormats.CfFileContents)
            {
                if ((format.tymed & TYMED.TYMED_ISTREAM) == 0)
                    return DV_E_TYMED;

                if (format.lindex == -1)
                    return S_OK;

                if (format.lindex < 0 || format.lindex >= manifest.Entries.Count)
                    return DV_E_LINDEX;

                return S_OK;
            }

            return DV_E_FORMATETC;
        }

        /// <summary>
        /// Validates through QueryGetData, then builds a fresh medium for the one matching format;
        /// each call allocates new memory or a new stream.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = new STGMEDIUM();

            int hr = QueryGetData(ref format);
            if (hr != S_OK)
            {
                Marshal.ThrowExceptionForHR(hr);
                return;
            }

            short cf = format.cfFormat;

            if (cf == VirtualClipboardFormats.CfFileGroupDescriptorW)
            {
                // A zero handle means allocation, locking or writing failed, so the request is
                // turned into a thrown failing HRESULT instead of an empty medium.
                IntPtr hg = BuildFileGroupDescriptorHGlobal();
                if (hg == IntPtr.Zero)
                {
                    Marshal.ThrowExceptionForHR(unchecked((int)0x8007000E));
                    return;
                }

                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = hg;
                // With no release object the receiver owns the handle and frees it through
                // ReleaseStgMedium.
                medium.pUnkForRelease = null;
                return;
            }

            if (cf == VirtualClipboardFormats.CfPreferredDropEffect)
            {
                // Preferred DropEffect tells the paste target to treat the paste as a copy.
                IntPtr hg = AllocInt32HGlobal(DROPEFFECT_COPY);
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = hg;
                medium.pUnkForRelease = null;
                return;
            }

            if (cf == VirtualClipboardFormats.CfBelreNorVirtualMarker)
            {
                // Constant dword value = 1 marker descriptor
                IntPtr hg = AllocInt32HGlobal(1);
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = hg;
                medium.pUnkForRelease = null;
                return;
            }

            if (cf == VirtualClipboardFormats.CfFileContents)
            {
                int index = format.lindex;
                // Only an index inside the manifest gets a stream; any other lindex is rejected
                // here with DV_E_LINDEX.
                if (index < 0 || index >= manifest.Entries.Count)
                {
                    Marshal.ThrowExceptionForHR(DV_E_LINDEX);
                    return;
                }

                ClipManifestEntry entry = manifest.Entries[index];

                // On-demand stream: do not fetch bytes until IStream.Read is called.
                ComVirtualFileStream vs = new ComVirtualFileStream(manifest.OfferId, index, entry, openRemoteStreamFactory);
                // Hands the host the new stream so its watchdog and Dispose can reach it.
                if (registerWeakStreamWatch != null)
                    registerWeakStreamWatch(vs);

                // The returned interface pointer carries its own reference, which the receiver
                // drops when it releases the medium.
                IntPtr pStream = Marshal.GetComInterfaceForObject(vs, typeof(IStream));

                medium.tymed = TYMED.TYMED_ISTREAM;
                medium.unionmember = pStream;
                medium.pUnkForRelease = null;
                return;
            }

            Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET)
            {
                // Only DATADIR_GET is supported
                Marshal.ThrowExceptionForHR(E_NOTIMPL);
                return null;
            }

            FORMATETC[] fmt = new FORMATETC[]
            {
                MakeFormatEtc(VirtualClipboardFormats.CfFileGroupDescriptorW, TYMED.TYMED_HGLOBAL),
                MakeFormatEtc(VirtualClipboardFormats.CfFileContents, TYMED.TYMED_ISTREAM),
                MakeFormatEtc(VirtualClipboardFormats.CfPreferredDropEffect, TYMED.TYMED_HGLOBAL),
                MakeFormatEtc(VirtualClipboardFormats.CfBelreNorVirtualMarker, TYMED.TYMED_HGLOBAL)
            };

            IEnumFORMATETC enumFmt;
            // The shell enumerator copies the array; a negative HRESULT is thrown to the caller.
            int hr = SHCreateStdEnumFmtEtc((uint)fmt.Length, fmt, out enumFmt);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
                return null;
            }
            return enumFmt;
        }

        /// <summary>
        /// Uses content aspect and lindex -1, which is what QueryGetData accepts for the HGLOBAL
        /// formats.
        /// </summary>
        private static FORMATETC MakeFormatEtc(short cf, TYMED tymed)
        {
            return new FORMATETC
            {
                cfFormat = cf,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = tymed
            };
        }

        /// <summary>
        /// Writes a FILEGROUPDESCRIPTORW into global memory using the standard FILEDESCRIPTORW
        /// field offsets. Returns a zero handle on any failure, which GetData turns into an
        /// exception; on success the handle is returned unlocked and ownership passes to the
        /// caller.
        /// </summary>
        private IntPtr BuildFileGroupDescriptorHGlobal()
        {
            int count = manifest.Entries.Count;

            // Layout: DWORD count, then count * FILEDESCRIPTORW (592 each)
            int totalSize = 4 + count * 592;
            // Three entries need 4 + 3 * 592 = 1780 bytes; zero entries still get a 4-byte block
            // holding a count of 0.
            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)(uint)totalSize);
            if (hGlobal == IntPtr.Zero) return IntPtr.Zero;

            // Moveable memory must be locked to get a writable address.
            IntPtr basePtr = GlobalLock(hGlobal);
            if (basePtr == IntPtr.Zero)
            {
                GlobalFree(hGlobal);
                return IntPtr.Zero;
            }

            try
            {
                Marshal.WriteInt32(basePtr, 0, count);

                for (int i = 0; i < count; i++)
                {
                    ClipManifestEntry e = manifest.Entries[i];

                    // Descriptor slot i starts after the count dword, so entry 2 starts at 4 + 2 *
                    // 592 = 1188.
                    int fdOffset = 4 + i * 592;

                    // Compute FILETIME if available to include WRITESTIME in the descriptor
                    long fileTime = 0;
                    // Ticks of zero or less mean no timestamp; a conversion that throws also
                    // leaves 0, so the descriptor then omits FD_WRITESTIME.
                    if (e.LastWriteTicksUtc > 0)
                    {
                        try { fileTime = new DateTime(e.LastWriteTicksUtc, DateTimeKind.Utc).ToFileTimeUtc(); }
                        catch { fileTime = 0; }
                    }

                    // Attributes are always declared, while write time and size are declared only
                    // when set below, so readers ignore the zero fields.
                    uint flags = FD_UNICODE | FD_PROGRESSUI | FD_ATTRIBUTES;
                    if (fileTime != 0) flags |= FD_WRITESTIME;
                    if (!e.IsDirectory) flags |= FD_FILESIZE;

                    // dwFlags
                    Marshal.WriteInt32(basePtr, fdOffset + 0, unchecked((int)flags));

                    // dwFileAttributes
                    uint attrs = e.IsDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
                    // Offset 36 is dwFileAttributes, after dwFlags, clsid, sizel and pointl.
                    Marshal.WriteInt32(basePtr, fdOffset + 36, unchecked((int)attrs));

                    // ftLastWriteTime if we have valid info
                    if (fileTime != 0)
                    {
                        // Splits the 64-bit FILETIME into the low and high dwords that FILETIME
                        // stores in that order.
                        int low = unchecked((int)(fileTime & 0xFFFFFFFFL));
                        int high = unchecked((int)((fileTime >> 32) & 0xFFFFFFFFL));

                        // creation time if available — set to same as write time for simplicity
                        Marshal.WriteInt32(basePtr, fdOffset + 40, low);   // ftCreationTime low
                        Marshal.WriteInt32(basePtr, fdOffset + 44, high);  // ftCreationTime high
                        Marshal.WriteInt32(basePtr, fdOffset + 56, low);   // ftLastWriteTime low
                        Marshal.WriteInt32(basePtr, fdOffset + 60, high);  // ftLastWriteTime high
                    }

                    // nFileSizeHigh / Low (but only if size known)
                    if (!e.IsDirectory)
                    {
                        // Negative lengths are clamped to 0. A length of 5,000,000,000 gives high
                        // 1 and low 705,032,704; note the descriptor stores the high dword first,
                        // at offset 64.
                        ulong size = (ulong)Math.Max(0, e.ByteLength);
                        uint sizeHigh = unchecked((uint)((size >> 32) & 0xFFFFFFFFUL));
                        uint sizeLow = unchecked((uint)(size & 0xFFFFFFFFUL));
                        Marshal.WriteInt32(basePtr, fdOffset + 64, unchecked((int)sizeHigh));
                        Marshal.WriteInt32(basePtr, fdOffset + 68, unchecked((int)sizeLow));
                    }

                    // cFileName (UTF-16, null terminated)
                    string relativePath = e.RelativePath ?? "file";
                    // Shell file descriptors name nested items with backslashes, so forward
                    // slashes from the relative path are converted.
                    string winPath = relativePath.Replace('/', '\\');
                    // cFileName holds 260 UTF-16 units; keeping at most 259 leaves the last one
                    // zero as the terminator.
                    if (winPath.Length > 259) winPath = winPath.Substring(0, 259);

                    // Write UTF-16 chars at offset fdOffset + 72
                    char[] chars = winPath.ToCharArray();
                    // Copies exactly the string's characters with no terminator; the zero fill
                    // from GlobalAlloc supplies it.
                    Marshal.Copy(chars, 0, new IntPtr(basePtr.ToInt64() + fdOffset + 72), chars.Length);
                    // Remaining chars stay zero (GMEM_ZEROINIT)
                }

                return hGlobal;
            }
            catch
            {
                GlobalUnlock(hGlobal);
                GlobalFree(hGlobal);
                return IntPtr.Zero;
            }
            finally
            {
                GlobalUnlock(hGlobal);
            }
        }

        /// <summary>
        /// Allocates a 4-byte moveable block holding one int; returns a zero handle if allocation
        /// or locking fails.
        /// </summary>
        private static IntPtr AllocInt32HGlobal(int value)
        {
            IntPtr h = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)4);
            if (h == IntPtr.Zero) return IntPtr.Zero;

            IntPtr p = GlobalLock(h);
            if (p == IntPtr.Zero)
            {
                GlobalFree(h);
                return IntPtr.Zero;
            }

            try
            {
                Marshal.WriteInt32(p, 0, value);
                return h;
            }
            finally
            {
                GlobalUnlock(h);
            }
        }

        /// <summary>
        /// Filling a caller-supplied medium is not supported; consumers must use GetData.
        /// </summary>
        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        {
            Marshal.ThrowExceptionForHR(E_NOTIMPL);
        }

        /// <summary>
        /// Reports the input unchanged apart from a cleared target device, signalling that no other
        /// format is canonical.
        /// </summary>
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            formatOut.ptd = IntPtr.Zero;
            return DATA_S_SAMEFORMATETC;
        }

        /// <summary>
        /// Incoming data is ignored. When release is true ownership of the medium passed to this
        /// call, so it is freed here.
        /// </summary>
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        {
            // We do not accept SetData on this offer object.
            // Release anything that was handed in just in case.
            if (release)
            {
                try { ReleaseStgMedium(ref medium); } catch { }
            }
        }

        /// <summary>
        /// Data change notifications are not offered; connection is set to 0 and the advise methods
        /// all report OLE_E_ADVISENOTSUPPORTED.
        /// </summary>
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection)
        {
            Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);
        }

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }
    }

    /// <summary>
    /// Owns a dedicated STA thread with its own message loop so OLE clipboard
    /// publish/clear calls do not run on the UI thread.
    /// All synchronous calls are serialized through a work queue and processed inside
    /// the STA thread's message loop. OleInitialize is called once per STA
    /// thread for the wrapper lifetime. Never call OleUninitialize per-publish.
    /// </summary>
    public sealed class VirtualClipStaHost : IDisposable
    {
        /// <summary>
        /// Posting WM_QUIT makes GetMessageW return 0, which ends the STA loop.
        /// </summary>
        private const uint WM_QUIT = 0x0012;
        private const uint WM_WORK = 0x8001; // WM_APP + 1
        /// <summary>
        /// Peek without removing anything, used only to make the system create the thread's queue.
        /// </summary>
        private const uint PM_NOREMOVE = 0x0000;

        /// <summary>
        /// Win32 MSG layout with the POINT field split into two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }

        [DllImport("ole32.dll")]
        private static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        private static extern void OleUninitialize();

        [DllImport("ole32.dll")]
        private static extern int OleSetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj);

        [DllImport("ole32.dll")]
        private static extern int OleIsCurrentClipboard(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj);

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll")]
        private static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        // Force creation of an ordinary synchronous thread message queue on the STA thread before any
        // other thread posts WM_WORK to the thread id. Prevents the ERROR_INVALID_THREAD_ID (1444) that
        // PostThreadMessageW returns when the target thread has no message queue yet.
        private static extern bool PeekMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessageW(ref MSG lpMsg);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostThreadMessageW(uint idThread, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private Thread staThread;
        /// <summary>
        /// Stays 0 until the STA thread has a message queue; InvokeOnSta and Dispose treat 0 as a
        /// thread that is not ready.
        /// </summary>
        private uint staThreadId;
        /// <summary>
        /// Guards workQueue, watchedStreams and disposed; the watchdog timer, callers and the STA
        /// thread all take it.
        /// </summary>
        private readonly object queueLock = new object();
        private readonly Queue<Action> workQueue = new Queue<Action>();
        /// <summary>
        /// Read and written only on the STA thread, inside queued actions or the thread's exit
        /// path.
        /// </summary>
        private VirtualClipboardDataObject currentDataObj;

        // GC watchdog. If an open stream has been idle for at least 750 ms,
        // the timer forces a non-blocking GC sweep so unreachable stream wrappers
        // are finalized and their backing handles released.
        private System.Threading.Timer gcWatchTimer;
        private readonly List<WeakReference> watchedStreams = new List<WeakReference>();
        private bool disposed;

        /// <summary>
        /// Signalled by the STA thread once its queue exists and staThreadId is set.
        /// </summary>
        private readonly ManualResetEvent readyEvt = new ManualResetEvent(false);

        /// <summary>
        /// Starts the STA thread and waits up to 3000 ms for it to become ready. If that wait times
        /// out, staThreadId may still be 0 and later InvokeOnSta calls return without running their
        /// action.
        /// </summary>
        public VirtualClipStaHost()
        {
            staThread = new Thread(StaThreadLoop);
            staThread.IsBackground = true;
            staThread.Name = "BelreNorVirtualClipSTA";
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();

            readyEvt.WaitOne(3000);

            // First tick after 700 ms, then every 700 ms.
            gcWatchTimer = new System.Threading.Timer(OnWatchdogTick, null, 700, 700);
        }

        /// <summary>
        /// Prunes dead weak references and decides, under the lock, whether any live stream is open
        /// and idle; the GC itself runs after the lock is released.
        /// </summary>
        private void OnWatchdogTick(object state)
        {
            bool sawLivePendingStream = false;
            long now = Stopwatch.GetTimestamp();
            // Converts 750 ms to Stopwatch ticks; at a frequency of 10,000,000 this is 7,500,000
            // ticks.
            long thresholdTicks = (Stopwatch.Frequency * 750) / 1000;

            lock (queueLock)
            {
                if (disposed || watchedStreams.Count == 0) return;

                // Walking backwards keeps indexes valid while RemoveAt shifts later items down.
                for (int i = watchedStreams.Count - 1; i >= 0; i--)
                {
                    ComVirtualFileStream vf = watchedStreams[i].Target as ComVirtualFileStream;
                    if (vf == null)
                    {
                        watchedStreams.RemoveAt(i);
                        continue;
                    }

                    // One open stream whose last I/O is at least 750 ms old is enough to trigger a
                    // collection.
                    if (vf.IsActivelyOpen && (now - vf.LastIoSwTicks) >= thresholdTicks)
                        sawLivePendingStream = true;
                }
            }

            if (sawLivePendingStream)
            {
                try { GC.Collect(1, GCCollectionMode.Optimized); } catch { }
            }
        }

        /// <summary>
        /// Passed to each data object as its registration callback; after Dispose new streams are
        /// no longer tracked.
        /// </summary>
        private void RegisterWatchedStream(ComVirtualFileStream stream)
        {
            if (stream == null) return;
            lock (queueLock)
            {
                if (!disposed)
                    watchedStreams.Add(new WeakReference(stream));
            }
        }

        /// <summary>
        /// Body of the STA thread: initializes OLE, creates the message queue, publishes the thread
        /// id, then pumps until WM_QUIT or a GetMessageW error.
        /// </summary>
        private void StaThreadLoop()
        {
            OleInitialize(IntPtr.Zero);

            try
            {
                // Create the STA thread's synchronous message queue before publishing any WM_WORK request.
                // PostThreadMessageW can fail with ERROR_INVALID_THREAD_ID (1444) if the target thread has
                // no queue yet.
                MSG initMsg;
                PeekMessageW(out initMsg, IntPtr.Zero, 0, 0, PM_NOREMOVE);

                // Setting the id and signalling only after the queue exists means no caller can
                // post WM_WORK before it can be delivered.
                staThreadId = GetCurrentThreadId();
                readyEvt.Set();

                MSG msg;
                // GetMessageW returns 0 for WM_QUIT and -1 on error; both end the loop.
                while (GetMessageW(out msg, IntPtr.Zero, 0, 0) > 0)
                {
                    // WM_WORK is a thread message with no window, so it is handled here rather
                    // than dispatched.
                    if (msg.message == WM_WORK)
                    {
                        DrainWorkQueueOnSta();
                        continue;
                    }

                    TranslateMessage(ref msg);
                    DispatchMessageW(ref msg);
                }
            }
            catch { }
            finally
            {
                // Clear the clipboard only if this wrapper instance still owns it.
                try
                {
                    // OleIsCurrentClipboard returns 0 only when this object is still on the
                    // clipboard, so content placed later by another program is left alone.
                    if (currentDataObj != null && OleIsCurrentClipboard(currentDataObj) == 0)
                        OleSetClipboard(null);
                }
                catch { }

                currentDataObj = null;
                OleUninitialize();
            }
        }

        /// <summary>
        /// One WM_WORK may drain several queued items; a later WM_WORK then finds the queue empty
        /// and returns at once.
        /// </summary>
        private void DrainWorkQueueOnSta()
        {
            while (true)
            {
                Action item = null;
                lock (queueLock)
                {
                    if (workQueue.Count > 0)
                        item = workQueue.Dequeue();
                }

                if (item == null) break;

                // Each item runs outside the lock so other threads can keep enqueuing while it
                // runs.
                try { item(); }
                catch { /* per-item — never crash the STA thread */ }
            }
        }

        /// <summary>
        /// Builds a new data object and places it on the clipboard from the STA thread, waiting up
        /// to 2500 ms. Returns true with the clipboard sequence number read right after the set; on
        /// failure, on timeout or before the thread is ready it returns false and 0.
        /// </summary>
        public bool SetVirtualOffer(ClipBatchManifest manifest, Func<string, int, long, Stream> openRemoteStreamFactory, out uint newClipSeq)
        {
            uint localSeq = 0;
            bool ok = false;

            InvokeOnSta(delegate
            {
                VirtualClipboardDataObject dataObj = new VirtualClipboardDataObject(manifest, openRemoteStreamFactory, RegisterWatchedStream);
                int hr = OleSetClipboard(dataObj);
                // Only a successful set replaces currentDataObj, so a failed publish leaves the
                // previous ownership record in place.
                if (hr >= 0)
                {
                    currentDataObj = dataObj;
                    localSeq = GetClipboardSequenceNumber();
                    ok = true;
                }
            }, 2500);

            newClipSeq = localSeq;
            return ok;
        }

        /// <summary>
        /// Removes this host's offer from the clipboard if it is still the current one, waiting up
        /// to 1200 ms; currentDataObj is dropped either way.
        /// </summary>
        public void ClearIfOwned()
        {
            InvokeOnSta(delegate
            {
                if (currentDataObj != null)
                {
                    try
                    {
                        if (OleIsCurrentClipboard(currentDataObj) == 0)
                            OleSetClipboard(null);
                    }
                    catch { }
                    currentDataObj = null;
                }
            }, 1200);
        }

        /// <param name="action">Caller lambda. Runs on the STA thread.</param>
        /// <param name="timeoutMs">Bound on caller-side blocking wait. Post is non-cancellable.</param>
        private void InvokeOnSta(Action action, int timeoutMs)
        {
            // Running directly when already on the STA thread avoids posting to itself and waiting
            // on a message it cannot pump.
            if (GetCurrentThreadId() == staThreadId && staThreadId != 0)
            {
                // Caller is already on STA pump thread — synchronous fast path keeps tight refcount semantics.
                action();
                return;
            }

            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                lock (queueLock)
                {
                    // After Dispose, or if the thread never became ready, the action is dropped
                    // without running.
                    if (disposed || staThreadId == 0) return;
                    workQueue.Enqueue(delegate
                    {
                        // The event may already be disposed if the caller timed out and left the
                        // using block, so Set is guarded.
                        try { action(); }
                        finally { try { done.Set(); } catch { } }
                    });
                }

                PostThreadMessageW(staThreadId, WM_WORK, IntPtr.Zero, IntPtr.Zero);

                // Caller-side wait only. The posted item continues asynchronously even if this
                // side has timed out on blocking. Caller observes false at the end.
                done.WaitOne(timeoutMs);
            }
        }

        /// <summary>
        /// Marks the host disposed, closes tracked streams, stops the watchdog, asks the STA thread
        /// to quit and waits up to 1200 ms for it. Repeat calls return immediately.
        /// </summary>
        public void Dispose()
        {
            uint threadId = 0;
            List<ComVirtualFileStream> toCancel = new List<ComVirtualFileStream>();

            lock (queueLock)
            {
                // Setting disposed first stops new work items and new stream registrations.
                if (disposed) return;
                disposed = true;
                threadId = staThreadId;

                // Snapshot live streams so we can unblock IStream.Read outside the lock
                for (int i = 0; i < watchedStreams.Count; i++)
                {
                    ComVirtualFileStream vf = watchedStreams[i].Target as ComVirtualFileStream;
                    if (vf != null) toCancel.Add(vf);
                }
                watchedStreams.Clear();
            }

            // Unblock any active IStream.Read(...) calls before the STA thread shuts down.
            for (int i = 0; i < toCancel.Count; i++)
            {
                // Closing happens outside the lock so a stream's close path cannot block on
                // queueLock.
                try { toCancel[i].CloseStreamInternal(); } catch { }
            }

            if (gcWatchTimer != null)
            {
                try { gcWatchTimer.Dispose(); } catch { }
                gcWatchTimer = null;
            }

            // Post WM_QUIT to the STA thread.
            if (threadId != 0)
            {
                // The thread's exit path then clears an owned clipboard and uninitializes OLE on
                // that thread.
                try { PostThreadMessageW(threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero); } catch { }
                // Bounded join (max 1200ms).
                try { staThread.Join(1200); } catch { }
            }

            try { readyEvt.Dispose(); } catch { }
        }
    }
}
