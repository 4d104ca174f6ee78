/*
 * Keeps the host and client clipboards in step during a session. A once-a-second poll, tied to the
 * session's cipher, reads the host clipboard on the clipboard thread and sends new text as
 * CLIP_TEXT, or a new file copy as a CLIP_FILES manifest built by BuildHostClipManifest.
 * HandleHostClipboardCommand applies client text and offers client files as a virtual clipboard.
 * It also streams host entries on CLIP_GET and routes acks, waits, cancels, ends and errors to the
 * matching stream. File bytes from the client arrive in HandleHostClipChunk, which feeds the
 * VirtualClipIncomingStream opened by OpenHostIncomingVirtualStreamFromClient. hostClipboardLock
 * guards the last-synced text, and hostClipFileLock guards the stream dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>
        /// The interval between host clipboard polls, one second.
        /// </summary>
        private const int HostClipPollIntervalMs = 1000;
        /// <summary>Limite del testo degli appunti decompresso che arriva dal client.</summary>
        private const int MaxClipTextBytes = 16 * 1024 * 1024;

        /// <summary>
        /// The Win32 clipboard change counter. A value equal to the last one seen lets a poll skip
        /// reading the clipboard.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// Controlla gli appunti dell'host ogni secondo finché resta attiva la sessione con queste
        /// chiavi, anche dopo il passaggio in LAN.
        /// </summary>
        private async Task RunHostClipboardPollAsync(SessionCipher cipher)
        {
            // Ends when the app cancels, or below when hosting stops or the session cipher
            // changes.
            while (!appCts.IsCancellationRequested)
            {
                // The first poll waits too, so nothing precedes the accept on the relay.
                await Task.Delay(HostClipPollIntervalMs).ConfigureAwait(false);
                BinaryWriter writer;
                object writeLock;
                lock (sessionLock)
                {
                    // Compares the cipher rather than the socket, so polling keeps going after the
                    // resume to LAN, which reuses the relay cipher.
                    if (!isHosting || !ReferenceEquals(activeSessionCipher, cipher)) return;
                    // The writer is read on every tick, so a switch to the LAN socket is picked
                    // up.
                    writer = activeTcpSessionWriter;
                    writeLock = activeTcpSessionWriteLock;
                }
                // Skipped when neither text nor file sync is enabled.
                if (IsAnyHostAutoClipEnabled) PollAndSendHostClipboardIfChanged(writer, writeLock, cipher);
            }
        }

        /// <summary>
        /// Testo (CLIP_TEXT) o file (CLIP_FILES, il manifest tenuto in activeHostVirtualSourceManifest)
        /// copiati sull'host e non ancora mandati; il testo arrivato dal client non torna indietro.
        /// Un cambiamento avvia le due letture ravvicinate di PollClipboardAfterCopyBurstAsync.
        /// </summary>
        private void PollAndSendHostClipboardIfChanged(BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            // A poll that overlaps another returns at once; finally clears the flag.
            if (Interlocked.CompareExchange(ref hostClipPollInFlight, 1, 0) != 0) return;
            try
            {
                // Only Windows has the sequence number; elsewhere the clipboard is read on every poll.
                uint seq = 0;
                // If the call throws, seq stays 0 and the full read below decides.
                try { seq = GetClipboardSequenceNumber(); } catch { }
                bool ownOffer = false;
                // When the host's own virtual offer is on the clipboard, nothing is sent, so
                // client files are not echoed back.
                try { ownOffer = VirtualClipboardFormats.IsOwnVirtualClipboardPresent(); } catch { }
                if ((seq != 0 && seq == hostLastClipSeq) || ownOffer) return;
                // Any move in the counter counts as a change. With seq 0 it only becomes true if
                // something is actually sent.
                bool changed = seq != hostLastClipSeq;
                lock (hostClipboardLock)
                {
                    string text = null;
                    string[] files = null;
                    // If the read fails or times out, seq is not recorded, so the next poll tries
                    // again.
                    if (RunOnClipboardThread(() =>
                    {
                        // A file list takes precedence over text.
                        if (Clipboard.ContainsFileDropList()) files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                        else if (Clipboard.ContainsText()) text = Clipboard.GetText();
                    }))
                    {
                        hostLastClipSeq = seq;
                        // Text equal to the last synced value, including text the client just
                        // sent, is not sent again.
                        if (hostAutoClipTextEnabled && text != null && text != hostLastSyncedClipText)
                        {
                            hostLastSyncedClipText = text;
                            SendToClient("CLIP_TEXT|" + BinaryTransferCodec.CompressUtf8ToBase64(text), tcpWriter, tcpLock, cipher);
                            changed = true;
                        }
                        // Each path plus \x02 plus its last-write ticks, joined by newlines. The
                        // same files copied again after an edit produce a new signature.
                        string signature = files == null ? null : string.Join("\n", files.Select(f => f + "\x02" + File.GetLastWriteTimeUtc(f).Ticks));
                        if (hostAutoClipFilesEnabled && signature != null && signature != hostLastSyncedClipFilesSig)
                        {
                            hostLastSyncedClipFilesSig = signature;
                            // Kept so that later CLIP_GET requests are served from this manifest
                            // and its OfferId.
                            activeHostVirtualSourceManifest = BuildHostClipManifest(files, signature);
                            SendToClient("CLIP_FILES|" + ClipboardFileSync.FormatManifest(activeHostVirtualSourceManifest), tcpWriter, tcpLock, cipher);
                            changed = true;
                        }
                    }
                }
                // Schedules the quick follow-up reads only when none is already scheduled.
                if (changed && Interlocked.CompareExchange(ref fastHostClipPollScheduled, 1, 0) == 0) Forget(PollClipboardAfterCopyBurstAsync());
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref hostClipPollInFlight, 0);
            }
        }

        /// <summary>Esegue work sul thread degli appunti e ne aspetta la fine, al massimo 5 s; falso se fallisce o non finisce.</summary>
        private static bool RunOnClipboardThread(Action work)
        {
            // Completes with true if work ran and false if it threw.
            var done = new TaskCompletionSource<bool>();
            ClipboardFileUiDispatcher.Post(() =>
            {
                try
                {
                    work();
                    done.TrySetResult(true);
                }
                catch
                {
                    done.TrySetResult(false);
                }
            });
            // True only if work finished within 5 s without throwing. On timeout it may still run
            // later.
            return done.Task.Wait(5000) && done.Task.Result;
        }

        /// <summary>
        /// Il manifest dei file copiati: ogni voce col percorso relativo alla cartella che contiene
        /// l'elemento copiato, le cartelle seguite da tutto il loro contenuto.
        /// </summary>
        private static ClipBatchManifest BuildHostClipManifest(string[] files, string signature)
        {
            var manifest = new ClipBatchManifest
            {
                OfferId = SecurityHelper.GenerateRandomHex(8),
                TopLevelCount = files.Length,
                SummaryLabel = files.Length == 1 ? Path.GetFileName(files[0]) : files.Length + " elementi",
                SourceSignature = signature,
            };
            foreach (string top in files)
            {
                // Paths are made relative to the parent of the copied item. For example,
                // C:\data\pics gives "pics" and "pics\a.png".
                int rootLength = Path.GetDirectoryName(top).Length;
                var paths = new List<string> { top };
                // A copied folder is listed first, then every entry beneath it at any depth.
                if (Directory.Exists(top)) paths.AddRange(Directory.GetFileSystemEntries(top, "*", SearchOption.AllDirectories));
                foreach (string path in paths)
                {
                    // Folders have a length of 0, so only file bytes add to TotalFileBytes.
                    bool isDirectory = Directory.Exists(path);
                    var entry = new ClipManifestEntry
                    {
                        IsDirectory = isDirectory,
                        RelativePath = path.Substring(rootLength).TrimStart('\\', '/'),
                        SourceFullPath = path,
                        ByteLength = isDirectory ? 0 : new FileInfo(path).Length,
                        LastWriteTicksUtc = File.GetLastWriteTimeUtc(path).Ticks,
                    };
                    manifest.TotalFileBytes += entry.ByteLength;
                    manifest.Entries.Add(entry);
                }
            }
            return manifest;
        }

        /// <summary>
        /// Comandi degli appunti (tabella "Messaggi" del README). I flussi che l'host manda sono
        /// in activeHostVStreamSends (id scelto dal client in CLIP_GET), quelli che riceve in
        /// activeHostVStreamRecvs (id scelto dall'host).
        /// </summary>
        private void HandleHostClipboardCommand(string command, string argument, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            // Pipe-separated fields for the stream commands; CLIP_TEXT and CLIP_FILES use the
            // whole argument instead. A missing field or bad number throws, and the outer catch
            // drops the command silently.
            string[] args = argument.Split('|');
            try
            {
                switch (command)
                {
                    case "CLIP_TEXT":
                        // Decompression is capped at 16 MiB; larger input throws and the command
                        // is dropped.
                        string text = BinaryTransferCodec.DecompressBase64ToUtf8(argument, MaxClipTextBytes);
                        // Runs off the packet thread. Setting hostLastSyncedClipText under the
                        // same lock the poll uses stops the poll from sending this text back.
                        Forget(Task.Run(() =>
                        {
                            lock (hostClipboardLock)
                            {
                                hostLastSyncedClipText = text;
                                RunOnClipboardThread(() => Clipboard.SetText(text));
                            }
                        }));
                        break;
                    case "CLIP_FILES":
                        ClipBatchManifest offer = ClipboardFileSync.ParseManifest(argument);
                        string clientId;
                        lock (sessionLock) clientId = connectedClientId;
                        // Kept so OpenHostIncomingVirtualStreamFromClient can look entries up by
                        // index.
                        activeHostVirtualRemoteManifest = offer;
                        Forget(Task.Run(() =>
                        {
                            // In agent mode the raw manifest text is passed to the user's desktop
                            // instead of being placed in this process.
                            if (isAgentMode)
                            {
                                DesktopHelper.OfferToUserClipboard(clientId, argument);
                                return;
                            }
                            // Each entry the host pastes opens a stream from the client at the
                            // requested offset.
                            uint seq = DesktopHelper.SetVirtualClipboardOffer(ref hostInProcessVirtualSta, offer,
                                (offerId, entryIndex, offset) => OpenHostIncomingVirtualStreamFromClient(clientId, entryIndex, offset));
                            // Recording the counter the offer produced makes the next poll treat
                            // this change as already seen.
                            if (seq != 0) hostLastClipSeq = seq;
                        }));
                        break;
                    case "CLIP_GET":
                        // Fields are offer id, the client's stream id, entry index and byte
                        // offset.
                        ClipBatchManifest source = activeHostVirtualSourceManifest;
                        if (source == null || source.OfferId != args[0])
                        {
                            // A stale or unknown offer is answered with CLIP_ERR on the client's
                            // stream id.
                            SendToClient("CLIP_ERR|" + args[1] + "|Offerta non più disponibile", tcpWriter, tcpLock, cipher);
                            break;
                        }
                        ClipManifestEntry entry = source.Entries[int.Parse(args[2])];
                        // Streams on the thread pool until the app token cancels.
                        Forget(Task.Run(() => StreamHostVirtualClipboardFileAsync(int.Parse(args[1]), entry, long.Parse(args[3]), tcpWriter, tcpLock, cipher, appCts.Token)));
                        break;
                    case "CLIP_ACK":
                    case "CLIP_WAIT":
                    case "CLIP_CANCEL":
                        OutgoingVirtualStreamState send;
                        // The first field is the stream id; an unknown id is ignored.
                        lock (hostClipFileLock) activeHostVStreamSends.TryGetValue(int.Parse(args[0]), out send);
                        if (send == null) break;
                        if (command == "CLIP_ACK") send.OnAckReceived(int.Parse(args[1]));
                        else if (command == "CLIP_WAIT") send.OnWaitReceived();
                        else send.Cancel();
                        break;
                    case "CLIP_END":
                    case "CLIP_ERR":
                        VirtualClipIncomingStream receive;
                        lock (hostClipFileLock)
                        {
                            // The stream is removed before it is marked, so later chunks for this
                            // id find nothing and are dropped.
                            if (activeHostVStreamRecvs.TryGetValue(int.Parse(args[0]), out receive)) activeHostVStreamRecvs.Remove(receive.StreamId);
                        }
                        if (receive == null) break;
                        if (command == "CLIP_END") receive.MarkRemoteEof();
                        else receive.MarkRemoteError();
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocco tag 4 di un file che il client manda all'host: flag e lunghezza del token, token
        /// (solo via relay), flusso e sequenza a 32 bit big-endian, dati.
        /// </summary>
        private void HandleHostClipChunk(byte[] plain, bool requireMqttToken, string expectedToken)
        {
            // Nine bytes is the minimum: one flag byte plus the 8-byte stream and sequence header,
            // with no token.
            if (plain.Length < 9) return;
            // The low 7 bits give the token length (0 to 127). The high bit is a flag passed
            // through to FeedIncomingChunk.
            int tokenLen = plain[0] & 0x7F;
            int pos = 1 + tokenLen;
            if (plain.Length < pos + 8) return;
            // Relay chunks must carry a non-empty token equal to the session token, compared in
            // constant time.
            if (requireMqttToken && (tokenLen == 0 || !SecurityHelper.ConstantTimeEquals(Encoding.ASCII.GetString(plain, 1, tokenLen), expectedToken))) return;
            // Activity is stamped only after the token check passes.
            Interlocked.Exchange(ref lastSessionActivityTicks, DateTime.UtcNow.Ticks);
            // Big-endian, so bytes 00 00 01 02 give 258.
            int streamId = (plain[pos] << 24) | (plain[pos + 1] << 16) | (plain[pos + 2] << 8) | plain[pos + 3];
            int seq = (plain[pos + 4] << 24) | (plain[pos + 5] << 16) | (plain[pos + 6] << 8) | plain[pos + 7];
            VirtualClipIncomingStream stream;
            lock (hostClipFileLock) activeHostVStreamRecvs.TryGetValue(streamId, out stream);
            if (stream == null) return;
            try
            {
                // Everything after the 8-byte header is data.
                stream.FeedIncomingChunk(seq, plain, pos + 8, plain.Length - pos - 8, (plain[0] & 0x80) != 0);
            }
            catch
            {
                // A chunk that inflates past its bound fails the stream.
                stream.MarkRemoteError();
            }
        }

        /// <summary>
        /// Il flusso di una voce offerta dal client, dalla posizione indicata: CLIP_GET al client,
        /// poi i suoi blocchi tag 4 entrano nel VirtualClipIncomingStream, che risponde CLIP_ACK o,
        /// sopra il limite di memoria, CLIP_WAIT; chiuso prima della fine manda CLIP_CANCEL.
        /// </summary>
        private Stream OpenHostIncomingVirtualStreamFromClient(string clientId, int entryIndex, long offset)
        {
            SessionCipher cipher;
            lock (sessionLock)
            {
                // Throws if the client that made the offer is no longer the connected one.
                if (!isHosting || connectedClientId != clientId) throw new IOException("Il client che ha offerto i file non è più collegato");
                cipher = activeSessionCipher;
            }
            ClipBatchManifest offer = activeHostVirtualRemoteManifest;
            ClipManifestEntry entry = offer.Entries[entryIndex];
            // Interlocked gives each incoming stream a unique id, which the client echoes back in
            // its chunks.
            int id = Interlocked.Increment(ref nextHostVirtualStreamId);
            // The expected length is what is left after the offset: 1000 bytes read from 400
            // leaves 600.
            var stream = new VirtualClipIncomingStream(id, entry.RelativePath, entry.ByteLength - offset,
                seq => SendToClient("CLIP_ACK|" + id + "|" + seq, null, null, cipher),
                () => SendToClient("CLIP_WAIT|" + id, null, null, cipher),
                () =>
                {
                    // On close the stream is removed from the dictionary before CLIP_CANCEL, so
                    // late chunks are dropped.
                    lock (hostClipFileLock) activeHostVStreamRecvs.Remove(id);
                    SendToClient("CLIP_CANCEL|" + id, null, null, cipher);
                });
            // Registered before CLIP_GET is sent, so the first chunks in reply find the stream.
            lock (hostClipFileLock) activeHostVStreamRecvs[id] = stream;
            SendToClient("CLIP_GET|" + offer.OfferId + "|" + id + "|" + entryIndex + "|" + offset, null, null, cipher);
            return stream;
        }
    }
}
