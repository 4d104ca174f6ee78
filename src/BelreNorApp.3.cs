using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Security.Authentication;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>
        /// Handles one binary file chunk sent to the host. Layout: byte 0 holds a compression flag
        /// in bit 7 and a token length (0 to 127) in the low bits, then the token bytes, then a
        /// 4-byte big-endian sequence number, then the payload. Chunks are written in sequence
        /// order, and up to 11 chunks ahead of the expected one are buffered.
        /// </summary>
        private void HandleHostBinaryFileChunk(byte[] plain, bool requireMqttToken, string expectedToken,
            BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            try
            {
                // Five bytes is the smallest packet with no token: the flag byte plus the 4-byte
                // sequence.
                if (plain == null || plain.Length < 5) return;
                bool compressed = (plain[0] & 0x80) != 0;
                int tokenLen = plain[0] & 0x7F;
                int pos = 1 + tokenLen;
                // With a token the minimum size grows. For example, tokenLen 16 needs at least 1 +
                // 16 + 4 = 21 bytes.
                if (plain.Length < pos + 4) return;
                if (requireMqttToken)
                {
                    // On the relay path a packet without a token is dropped, so an empty token
                    // never matches.
                    if (tokenLen <= 0) return;
                    string packetToken = Encoding.ASCII.GetString(plain, 1, tokenLen);
                    if (!SecurityHelper.ConstantTimeEquals(packetToken, expectedToken)) return;
                    // Only a packet whose token matches refreshes the session activity time.
                    Interlocked.Exchange(ref lastSessionActivityTicks, DateTime.UtcNow.Ticks);
                }
                // A sequence with its top bit set decodes to a negative int and is rejected below.
                int seq = (plain[pos] << 24) | (plain[pos + 1] << 16) | (plain[pos + 2] << 8) | plain[pos + 3];
                int payloadOff = pos + 4;
                int payloadLen = plain.Length - payloadOff;
                if (seq < 0 || payloadLen < 0) return;

                byte[] raw = plain;
                int rawOff = payloadOff;
                int rawLen = payloadLen;
                // A compressed chunk is only inflated when it will actually be used. Stale,
                // duplicate or too-far-ahead chunks skip the decompression cost.
                if (compressed && payloadLen > 0)
                {
                    // Check if this seq is needed BEFORE decompressing
                    bool seqNeeded = false;
                    lock (hostFileReceiveLock)
                    {
                        // The receive stream may have been closed by an abort between packets. In
                        // that case the chunk is dropped without an ACK.
                        if (hostReceiveStream == null) return;
                        // The window is 12 wide: the expected sequence plus 11 ahead. This must
                        // match the range checked when buffering below.
                        if (seq >= hostExpectedChunkSeq && seq < hostExpectedChunkSeq + 12
                            && !hostOutOfOrderChunks.ContainsKey(seq))
                            seqNeeded = true;
                    }
                    if (seqNeeded)
                    {
                        // Decompression output is capped at 262144 bytes, the same cap applied to
                        // buffered chunks.
                        raw = BinaryTransferCodec.DecompressChunkBounded(plain, payloadOff, payloadLen, 262144);
                        rawOff = 0; rawLen = raw.Length;
                    }
                }

                bool ackNow = false;
                int ackSeq = -1;
                lock (hostFileReceiveLock)
                {
                    // The stream is checked again under the lock because it may have been closed
                    // after the first check.
                    if (hostReceiveStream == null) return;
                    if (seq == hostExpectedChunkSeq)
                    {
                        if (rawLen > 0) hostReceiveStream.Write(raw, rawOff, rawLen);
                        hostExpectedChunkSeq++;
                        byte[] pending2;
                        // Writing the expected chunk can make buffered successors contiguous. They
                        // are drained in order so the file never receives a gap.
                        while (hostOutOfOrderChunks.TryGetValue(hostExpectedChunkSeq, out pending2))
                        {
                            hostOutOfOrderChunks.Remove(hostExpectedChunkSeq);
                            if (pending2.Length > 0) hostReceiveStream.Write(pending2, 0, pending2.Length);
                            hostExpectedChunkSeq++;
                        }
                        // The ACK is cumulative: it names the highest sequence written
                        // contiguously so far.
                        ackSeq = hostExpectedChunkSeq - 1; ackNow = true;
                    }
                    else if (seq > hostExpectedChunkSeq && seq < hostExpectedChunkSeq + 12)
                    {
                        // A chunk is buffered only once and only up to 262144 bytes. Duplicates
                        // inside the window are ignored.
                        if (!hostOutOfOrderChunks.ContainsKey(seq) && rawLen <= 262144)
                        {
                            byte[] copy;
                            // A freshly decompressed array is owned by this call, so it is stored
                            // as is. An uncompressed payload still points into the packet and is
                            // copied.
                            if (compressed && rawOff == 0 && raw.Length == rawLen) copy = raw;
                            else { copy = new byte[rawLen]; if (rawLen > 0) Buffer.BlockCopy(raw, rawOff, copy, 0, rawLen); }
                            hostOutOfOrderChunks[seq] = copy;
                        }
                        // Before chunk 0 arrives there is nothing contiguous to acknowledge, so no
                        // ACK is sent.
                        if (hostExpectedChunkSeq > 0) { ackSeq = hostExpectedChunkSeq - 1; ackNow = true; }
                    }
                    else if (seq < hostExpectedChunkSeq)
                    {
                        // An old sequence means the sender missed an earlier ACK. The current
                        // cumulative ACK is sent again.
                        ackSeq = hostExpectedChunkSeq - 1; ackNow = true;
                    }
                }
                // The ACK is sent outside the receive lock so that network I/O does not hold it.
                if (ackNow) SendToClient("FILE_ACK|" + ackSeq, tcpWriter, tcpLock, cipher);
            }
            catch (Exception ex)
            {
                UpdateHostStatus("Errore file binario: " + ex.Message);
                // Any failure abandons the whole receive and tells the client through FILE_ERR.
                AbortAndCleanupHostReceiveStream();
                SendToClient("FILE_ERR|" + ex.Message, tcpWriter, tcpLock, cipher);
            }
        }

        /// <summary>
        /// Builds the listing sent to the client. Fields are separated by \x02 and entries by \x01.
        /// Each entry holds the name, an is-directory flag ("1" or "0"), the size and the last
        /// write time in UTC ticks. Drive entries add a kind code and a UNC path.
        /// </summary>
        private string GetDirectoryListing(string path, out string currentPath)
        {
            currentPath = path;
            StringBuilder sb = new StringBuilder();

            // An empty path and "DRIVES" both select the drive list.
            if (string.IsNullOrEmpty(path) || path == "DRIVES")
            {
                currentPath = "DRIVES";
                List<AccessibleDriveEntry> drives = DesktopHelper.EnumerateAccessibleDrives(isAgentMode);
                for (int i = 0; i < drives.Count; i++)
                {
                    AccessibleDriveEntry entry = drives[i];
                    // Drives are shown as directories with zero size and zero time.
                    sb.Append(entry.RootPath).Append('\x02')
                      .Append("1").Append('\x02')
                      .Append("0").Append('\x02')
                      .Append("0").Append('\x02')
                      .Append(entry.KindCode ?? "FIXED").Append('\x02')
                      .Append(entry.UncPath ?? "").Append('\x01');
                }
            }
            else
            {
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException("Directory non trovata: " + path);
                }

                // One counter covers directories and files together, so at most 5000 entries are
                // returned and directories fill the quota first.
                int count = 0;
                foreach (string dir in Directory.GetDirectories(path))
                {
                    if (count++ >= 5000) break;
                    // An entry that cannot be read is skipped rather than failing the whole
                    // listing.
                    try
                    {
                        DirectoryInfo info = new DirectoryInfo(dir);
                        sb.Append(info.Name).Append('\x02')
                          .Append("1").Append('\x02')
                          .Append("0").Append('\x02')
                          .Append(info.LastWriteTimeUtc.Ticks).Append('\x01');
                    }
                    catch { }
                }

                foreach (string file in Directory.GetFiles(path))
                {
                    if (count++ >= 5000) break;
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        sb.Append(info.Name).Append('\x02')
                          .Append("0").Append('\x02')
                          .Append(info.Length).Append('\x02')
                          .Append(info.LastWriteTimeUtc.Ticks).Append('\x01');
                    }
                    catch { }
                }
            }

            string listing = sb.ToString();
            // Removes the trailing entry separator. An empty folder yields an empty string.
            if (listing.EndsWith("\x01")) listing = listing.Substring(0, listing.Length - 1);
            return listing;
        }

        /// <summary>
        /// Sends a control command and waits for an ACK that satisfies the predicate. The command
        /// is resent up to maxAttempts times, and after the last attempt timeoutError is thrown. An
        /// abort flag is checked before and after every wait.
        /// </summary>
        private void SendHostFileCommandWithRetry(string command, Func<int, bool> isExpectedAck, int maxAttempts,
            int timeoutPerAttemptMs, string timeoutError,
            BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                // The token is cleared before sending so that an ACK left over from earlier cannot
                // satisfy this attempt.
                hostLastAckToken = int.MinValue;
                hostFileAckEvent.Reset();
                SendToClient(command, tcpWriter, tcpLock, cipher);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutPerAttemptMs);
                while (true)
                {
                    if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                    int waitMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    // An ACK that does not match makes the loop wait again for the rest of the
                    // same deadline instead of resending early.
                    if (waitMs <= 0 || !hostFileAckEvent.WaitOne(waitMs))
                        break;
                    if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                    int tok = hostLastAckToken;
                    if (isExpectedAck(tok))
                        return;
                }
            }
            throw new Exception(timeoutError);
        }

        /// <summary>
        /// Frames an outgoing data chunk as a flag byte (bit 7 for compressed, token length 0),
        /// then a 4-byte big-endian sequence, then the data. The frame is sent with tag 3 over TCP
        /// when a writer is given, otherwise over the relay.
        /// </summary>
        private void SendBinaryChunkToClient(int seq, byte[] data, int count, bool isCompressed,
            BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            if (cipher == null || data == null || count < 0) return;
            var plain = new byte[5 + count];
            plain[0] = (byte)((isCompressed ? 0x80 : 0x00) | 0);
            plain[1] = (byte)((seq >> 24) & 0xFF);
            plain[2] = (byte)((seq >> 16) & 0xFF);
            plain[3] = (byte)((seq >> 8) & 0xFF);
            plain[4] = (byte)(seq & 0xFF);
            if (count > 0) Buffer.BlockCopy(data, 0, plain, 5, count);
            if (tcpWriter != null && tcpLock != null)
            {
                // Encryption and writing share the TCP lock, so frames are not interleaved on the
                // stream.
                lock (tcpLock)
                {
                    var encrypted = cipher.Encrypt((byte)3, plain, 0, plain.Length);
                    SessionCipher.WriteFramedPacket(tcpWriter.BaseStream, encrypted);
                    tcpWriter.Flush();
                }
            }
            else
            {
                string dest;
                lock (sessionLock)
                {
                    // On the relay path, frames meant for a session that has since ended or
                    // changed are dropped.
                    if (!isHosting || activeSessionCipher != cipher || string.IsNullOrEmpty(connectedClientId)) return;
                    dest = connectedClientId;
                }
                var mc = mqttClient;
                if (mc != null)
                {
                    string binTopic = "belrenor/room/" + dest + "/client";
                    // The publish is waited for synchronously, so the pipelined sender is paced by
                    // the relay.
                    mc.PublishEncryptedAsync(binTopic, cipher, 3, plain, 0, plain.Length)
                      .GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Sliding-window sender with up to 8 chunks of 48 KiB in flight. Acknowledged chunks are
        /// released using the cumulative ACK. If the base chunk makes no progress within about 3.5
        /// s the window is resent, and after 4 such retries the transfer fails.
        /// </summary>
        private void SendFileFromHostBinaryPipelined(FileStream fs, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            var pending = new Dictionary<int, BinaryTransferCodec.PendingBinaryChunk>();
            var bypass = new BinaryTransferCodec.DeflateBypassState();
            bool clientSupportsDeflate = hostClientSupportsDeflateChunks;
            const int MaxInFlight = 8;
            // The read buffer is reused, so any chunk kept in pending must own its bytes.
            byte[] readBuffer = new byte[49152]; // one reusable read buffer
            int sendBase = 0;
            int nextSeq = 0;
            bool eofReached = false;
            int retriesAtBase = 0;

            while (!eofReached || pending.Count > 0)
            {
                if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");

                while (!eofReached && pending.Count < MaxInFlight)
                {
                    int read = fs.Read(readBuffer, 0, readBuffer.Length);
                    if (read <= 0) { eofReached = true; break; }

                    bool isComp; byte[] wire;
                    if (clientSupportsDeflate)
                    {
                        wire = BinaryTransferCodec.TryCompressChunkAdaptive(readBuffer, read, true, ref bypass, out isComp);
                        // Uncompressed chunks that still point at the shared read buffer need their own copy.
                        if (!isComp && object.ReferenceEquals(wire, readBuffer))
                        {
                            wire = new byte[read];
                            Buffer.BlockCopy(readBuffer, 0, wire, 0, read);
                        }
                    }
                    else
                    {
                        isComp = false;
                        wire = new byte[read];
                        Buffer.BlockCopy(readBuffer, 0, wire, 0, read);
                    }

                    int seq = nextSeq++;
                    pending[seq] = new BinaryTransferCodec.PendingBinaryChunk { WireBytes = wire, RawLength = read, IsCompressed = isComp };
                    SendBinaryChunkToClient(seq, wire, wire.Length, isComp, tcpWriter, tcpLock, cipher);
                }
                // This is reached only at end of file with nothing outstanding, for example an
                // empty file.
                if (pending.Count == 0) return;

                // CompareExchange with equal values acts as an atomic read of the ACK written by
                // the receive thread.
                int maxAcked = Interlocked.CompareExchange(ref hostMaxContiguousDownloadAck, 0, 0);
                if (maxAcked < sendBase)
                {
                    int waitedMs = 0;
                    while (waitedMs < 3500)
                    {
                        if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                        // The wait is split into 500 ms slices so the abort flag and the ACK are
                        // checked often.
                        int slice = Math.Min(500, 3500 - waitedMs);
                        hostFileAckEvent.WaitOne(slice);
                        if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                        maxAcked = Interlocked.CompareExchange(ref hostMaxContiguousDownloadAck, 0, 0);
                        if (maxAcked >= sendBase)
                            break;
                        waitedMs += slice;
                    }
                }

                if (maxAcked >= sendBase)
                {
                    retriesAtBase = 0;
                    // Removes every chunk up to and including the cumulative ACK and moves the
                    // window base past it.
                    for (; sendBase <= maxAcked; sendBase++) pending.Remove(sendBase);
                }
                else
                {
                    retriesAtBase++;
                    if (retriesAtBase > 4) throw new Exception("Timeout invio blocco binario " + sendBase);
                    // Every outstanding chunk is resent, not only the base, because later chunks
                    // may also have been lost.
                    for (int resend = sendBase; resend < nextSeq; resend++)
                    {
                        if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                        BinaryTransferCodec.PendingBinaryChunk pc;
                        if (pending.TryGetValue(resend, out pc))
                            SendBinaryChunkToClient(resend, pc.WireBytes, pc.WireBytes.Length, pc.IsCompressed, tcpWriter, tcpLock, cipher);
                    }
                }
            }
        }

        private void SendFileFromHost(string filePath, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            try
            {
                try
                {
                    FileStream fs = null;
                    // The open goes through RunHostFileOpForPath. The share flags let the file
                    // stay in use by other programs while it is read.
                    RunHostFileOpForPath(filePath, delegate (string p)
                    {
                        fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    });
                    using (fs)
                    {
                        hostFileAbortRequested = false;
                        // -1 means no data chunk has been acknowledged yet. The FILE_SEND
                        // handshake expects ACK token -1.
                        Interlocked.Exchange(ref hostMaxContiguousDownloadAck, -1);
                        SendHostFileCommandWithRetry("FILE_SEND|" + filePath, tok => tok == -1, 4, 4000, "Timeout apertura download sul client",
                            tcpWriter, tcpLock, cipher);
                        if (hostClientSupportsBinaryChunks)
                        {
                            SendFileFromHostBinaryPipelined(fs, tcpWriter, tcpLock, cipher);
                        }
                        else
                        {
                            // Fallback for clients without binary chunks: each 96 KiB block is
                            // sent in Base64 and waits for its own ACK (stop-and-wait).
                            byte[] buffer = new byte[98304];
                            int bytesRead;
                            int seq = 0;

                            while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (hostFileAbortRequested) throw new Exception("Trasferimento annullato");
                                string b64 = Convert.ToBase64String(buffer, 0, bytesRead);
                                {
                                    // The sequence is copied to a local so the lambda compares
                                    // against this block's number and not the loop variable.
                                    int expectedSeq = seq;
                                    SendHostFileCommandWithRetry("FILE_CHUNK|" + expectedSeq + "|" + b64, tok => tok == expectedSeq, 5, 3500, "Timeout invio blocco " + expectedSeq,
                                        tcpWriter, tcpLock, cipher);
                                }
                                seq++;
                            }
                        }
                    }
                    // FILE_END is sent after the stream is disposed. Either -2 or -1 is accepted
                    // as confirmation.
                    SendHostFileCommandWithRetry("FILE_END|" + filePath, tok => tok == -2 || tok == -1, 4, 4000, "Timeout conferma chiusura file sul client",
                        tcpWriter, tcpLock, cipher);
                }
                catch (Exception ex)
                {
                    UpdateHostStatus("Errore invio file: " + ex.Message);
                    // After a user abort no FILE_ERR is sent, because the other side already knows
                    // the transfer stopped.
                    if (!hostFileAbortRequested)
                        SendToClient("FILE_ERR|" + ex.Message, tcpWriter, tcpLock, cipher);
                }
            }
            finally
            {
                // Release the single-outbound-file flag no matter whether the transfer
                // succeeded, was aborted or threw.
                Interlocked.Exchange(ref hostSendingFileFlag, 0);
            }
        }

        /// <summary>
        /// Sends an encrypted text message with tag 1. If no writer is given, the active TCP
        /// session is used, or else the relay topic of the connected client. Errors are swallowed
        /// on purpose so callers can use it inside catch blocks.
        /// </summary>
        private void SendToClient(string message, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            try
            {
                if (cipher == null) return;
                BinaryWriter writer = tcpWriter;
                object writeLock = tcpLock;
                string transportPeerId = "";
                if (writer == null || writeLock == null)
                {
                    lock (sessionLock)
                    {
                        // A cipher that no longer belongs to the active session means the message
                        // is stale, so it is dropped.
                        if (!isHosting || activeSessionCipher != cipher) return;
                        if (activeTcpSessionWriter != null && activeTcpSessionWriteLock != null)
                        {
                            writer = activeTcpSessionWriter;
                            writeLock = activeTcpSessionWriteLock;
                        }
                        else
                            transportPeerId = connectedClientId;
                    }
                }

                if (writer != null && writeLock != null)
                {
                    lock (writeLock)
                    {
                        var encrypted = cipher.EncryptString(1, message);
                        SessionCipher.WriteFramedPacket(writer.BaseStream, encrypted);
                        writer.Flush();
                    }
                }
                else if (!string.IsNullOrEmpty(transportPeerId))
                {
                    var streamClient = activeMqttStreamClient;
                    // The dedicated stream client is preferred while it is connected. Otherwise
                    // the general relay client is used.
                    var mc = (streamClient != null && streamClient.IsConnected) ? streamClient : mqttClient;
                    if (mc != null)
                    {
                        string topic = "belrenor/room/" + transportPeerId + "/client";
                        Forget(mc.PublishEncryptedStringAsync(topic, cipher, 1, message));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts a relay session. It claims the session with a fresh 16-byte random token, then
        /// sends the encrypted session details, then starts screen streaming. The payload is
        /// width:height:caps:token, followed by :local IPv4 list when any exist.
        /// </summary>
        private void AcceptConnection(string requesterId, bool pinAuthorized, SessionCipher cipher, string hostAckMac, string promptNonce, string promptHostPubHex)
        {
            string sessionToken = SecurityHelper.GenerateRandomHex(16);
            string encryptedPayload = ClaimSessionAndEncryptAccept(sessionToken, requesterId, pinAuthorized, cipher, null, null, null, null, "Internet");

            string topic = "belrenor/room/" + requesterId + "/client";
            // A PIN-authorized session is acknowledged with a MAC. Otherwise the client is shown a
            // prompt nonce and the host public key to confirm.
            if (pinAuthorized)
            {
                SendMqttMessage(topic, "CONN_ACC_E2E:" + myId + ":" + hostAckMac + ":" + encryptedPayload);
            }
            else
            {
                SendMqttMessage(topic, "CONN_ACC_PROMPT:" + myId + ":" + promptNonce + ":" + promptHostPubHex + ":" + encryptedPayload);
            }

            Forget(Task.Run(() => StreamScreenMqtt(requesterId, sessionToken, cipher)));
        }

        /// <summary>
        /// Claims the session for either transport and gives the encrypted accept payload:
        /// width:height:caps:token, followed by :local IPv4 list when any exist.
        /// </summary>
        private string ClaimSessionAndEncryptAccept(string sessionToken, string requesterId, bool pinAuthorized, SessionCipher cipher,
            TcpClient tcpClient, BinaryWriter tcpWriter, object tcpLock, CancellationTokenSource streamCts, string transportLabel)
        {
            ClaimOrReplaceActiveSession(sessionToken, requesterId, cipher, pinAuthorized,
                tcpClient, tcpWriter, tcpLock, streamCts);
            ResetHostSessionFeatures();
            Forget(RunHostClipboardPollAsync(cipher));

            UpdateHostStatus("Stato: Sessione attiva (" + transportLabel + " - " + FormatId(requesterId) + ")", Color.OrangeRed);

            int width, height;
            GetHostScreenBounds(out width, out height);
            sessionScreenWidth = width;
            sessionScreenHeight = height;

            // Capability flag 1 when running in agent mode or elevated
            string hostCaps = (isAgentMode || IsRunAsAdmin()) ? "1" : "0";
            string localIps = GetCandidateLocalIPv4Csv();
            string payload = width + ":" + height + ":" + hostCaps + ":" + sessionToken + (string.IsNullOrEmpty(localIps) ? "" : ":" + localIps);
            return Convert.ToBase64String(cipher.EncryptString(0, payload));
        }

        /// <summary>
        /// A relay session stays active only while no TCP session has replaced it and the token is
        /// unchanged. A null or empty token never counts as active.
        /// </summary>
        private bool IsMqttSessionStillActive(string expectedToken)
        {
            lock (sessionLock)
            {
                return isHosting
                    && activeTcpSessionClient == null
                    && !string.IsNullOrEmpty(expectedToken)
                    && activeSessionToken == expectedToken;
            }
        }

        /// <summary>
        /// Resets to ready only if the same relay session is still current and was not upgraded to
        /// TCP. This prevents a late call from ending a newer session.
        /// </summary>
        private void ResetMqttSessionToReadyIfNotUpgraded(string expectedSessionToken)
        {
            bool reset = false;
            lock (sessionLock)
            {
                if (!string.IsNullOrEmpty(expectedSessionToken)
                    && activeSessionToken == expectedSessionToken
                    && activeTcpSessionClient == null)
                {
                    ResetSessionStateUnlocked();
                    reset = true;
                }
            }
            if (reset)
                UpdateHostStatus("Stato: Pronto", Color.Green);
        }

        /// <summary>
        /// Adjusts JPEG quality from the measured send time. Above 180 ms it drops by 12, to no
        /// lower than 58. Above 95 ms it drops by 6, to no lower than 64. Below 45 ms it rises by
        /// 4, up to 88. For example, quality 70 with 200 ms becomes 58.
        /// </summary>
        private static long AdjustAdaptiveJpegQuality(long currentQuality, long sendElapsedMs)
        {
            if (sendElapsedMs > 180)
                return Math.Max(58, currentQuality - 12);
            if (sendElapsedMs > 95)
                return Math.Max(64, currentQuality - 6);
            if (sendElapsedMs < 45 && currentQuality < 88)
                return Math.Min(88, currentQuality + 4);
            return currentQuality;
        }
        /// <summary>
        /// Marks the cells of the sent rects as needing a sharper resend when they were sent at low
        /// quality, and clears them otherwise. The pending flag is recomputed over the whole mask
        /// only when clearing.
        /// </summary>
        private static void UpdateSharpenMaskForRects(bool[] needsSharpenMask, List<DirtyGridRect> rects,
            bool sentLowQuality, ref bool hasPendingSharpen)
        {
            foreach (DirtyGridRect rect in rects)
            {
                for (int r = 0; r < rect.RowSpan; r++)
                {
                    int rowBase = (rect.Row + r) * DiffGridCols + rect.Col;
                    for (int c = 0; c < rect.ColSpan; c++)
                        needsSharpenMask[rowBase + c] = sentLowQuality;
                }
            }
            if (sentLowQuality)
            {
                hasPendingSharpen = true;
            }
            else if (hasPendingSharpen)
            {
                bool stillPending = false;
                for (int i = 0; i < needsSharpenMask.Length; i++)
                    if (needsSharpenMask[i]) { stillPending = true; break; }
                hasPendingSharpen = stillPending;
            }
        }

        /// <summary>
        /// Encodes each valid dirty rect as a JPEG and groups them into DIF2 batches. Each batch
        /// stays below maxEncryptedBytes - 96, but a batch always holds at least one rect, so a
        /// single oversized JPEG still gets sent.
        /// </summary>
        private List<byte[]> EncodeMergedDiffPlainBatches(List<DirtyGridRect> rects, Bitmap fullBmp, long quality, int maxSingleJpegBytes, int maxEncryptedBytes)
        {
            var batches = new List<byte[]>();
            if (rects == null || rects.Count == 0) return batches;

            // Each rect is encoded in turn from the locked frame, reusing one MemoryStream.
            var encodedRects = new List<EncodedDirtyRect>(rects.Count);
            var encoder = GetEncoder(ImageFormat.Jpeg);
            var lockRect = new Rectangle(0, 0, fullBmp.Width, fullBmp.Height);
            var bd = fullBmp.LockBits(lockRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                using (var reusableMs = new MemoryStream())
                {
                foreach (DirtyGridRect rect in rects)
                {
                    // Rects outside the bitmap are skipped, because the sub-bitmap below points
                    // directly into the locked pixels.
                    if (rect.X < 0 || rect.Y < 0 || rect.W <= 0 || rect.H <= 0 || rect.X + rect.W > fullBmp.Width || rect.Y + rect.H > fullBmp.Height)
                        continue;
                    var rectPtr = new IntPtr(bd.Scan0.ToInt64() + rect.Y * (long)bd.Stride + rect.X * 4);
                    // The sub-bitmap shares the locked memory without copying it. It must be
                    // disposed before UnlockBits.
                    using (var sub = new Bitmap(rect.W, rect.H, bd.Stride, PixelFormat.Format32bppRgb, rectPtr))
                    {
                        byte[] jpegBytes = EncodeBitmapWithMaxBytes(sub, encoder, quality, maxSingleJpegBytes, reusableMs);
                        encodedRects.Add(new EncodedDirtyRect { Rect = rect, JpegBytes = jpegBytes });
                    }
                }
                } // end using reusableMs
            }
            finally
            {
                fullBmp.UnlockBits(bd);
            }

            int maxBytes = maxEncryptedBytes - 96; // Leave space for padding and headers
            int i = 0;
            while (i < encodedRects.Count)
            {
                int start = i;
                int batchBytes = 6; // "DIF2" + rect count
                for (; i < encodedRects.Count; i++)
                {
                    // Each rect needs 8 bytes of header: four grid bytes and a 4-byte length. Ten
                    // rects of 1000 bytes take 6 + 10 * 1008 = 10086 bytes.
                    int itemBytes = 8 + encodedRects[i].JpegBytes.Length;
                    if (i > start && batchBytes + itemBytes > maxBytes) break;
                    batchBytes += itemBytes;
                }

                batches.Add(PackEncodedDirtyRects(encodedRects, start, i - start, batchBytes));
            }
            return batches;
        }

        /// <summary>
        /// Publishes the batches in order and returns the total time in milliseconds, which feeds
        /// the adaptive quality.
        /// </summary>
        private static Task<long> PublishPlainBatchesAndMeasureMsAsync(MqttClient streamClient, string clientTopic, SessionCipher cipher, List<byte[]> plainBatches, int frameSeq)
        {
            // Task.Run moves the publishing loop to the thread pool so the caller is released immediately.
            return Task.Run(async () =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                    for (int bi = 0; bi < plainBatches.Count; bi++)
                    {
                    {
                        var sent = await streamClient.PublishEncryptedAsync(clientTopic, cipher, BelreNorProtocol.VideoFrameTag, plainBatches[bi], 0, plainBatches[bi].Length);
                        if (!sent)
                        {
                            int relayAttempts = 0;
                            // After a failed publish, it waits in 4 ms steps while the outbound
                            // queue is over the backpressure limit, up to a bounded number of
                            // steps. Then it retries.
                            while (streamClient.OutboundQueueLength > BelreNorProtocol.OutboundQueueBackpressureSkip && relayAttempts < BelreNorProtocol.RelayBackpressureWaitIterations)
                            {
                                Thread.Sleep(4);
                                relayAttempts++;
                            }
                            int sendRetries = 0;
                            while (!sent && sendRetries < BelreNorProtocol.RelayPublishRetryMax)
                            {
                                // The backoff doubles from 4 ms and is capped at 25 ms. A batch
                                // that still fails after the retry limit is skipped.
                                if (sendRetries > 0) Thread.Sleep(Math.Min(25, 2 << sendRetries));
                                sent = await streamClient.PublishEncryptedAsync(clientTopic, cipher, BelreNorProtocol.VideoFrameTag, plainBatches[bi], 0, plainBatches[bi].Length);
                                sendRetries++;
                            }
                        }
                    }
                }
                sw.Stop();
                return sw.ElapsedMilliseconds;
            });
        }

        /// <summary>Encodes a JPEG, lowering the quality step by step until it fits in <paramref name="maxBytes"/>.</summary>
        private static byte[] EncodeBitmapWithMaxBytes(Bitmap bmp, ImageCodecInfo encoder, long initialQuality, int maxBytes, MemoryStream reusableMs)
        {
            // Fallback qualities are tried only below the starting quality. The last pass is
            // returned even if it is still too large. A maxBytes of 0 or less disables the limit.
            long[] qualitiesToTry = { 82, 68, 48, 36, 26 };
            var passes = new List<long>(6);
            passes.Add(initialQuality);
            for (int i = 0; i < qualitiesToTry.Length; i++)
            {
                if (qualitiesToTry[i] < initialQuality)
                    passes.Add(qualitiesToTry[i]);
            }

            for (int i = 0; i < passes.Count; i++)
            {
                reusableMs.SetLength(0);
                reusableMs.Position = 0;
                using (EncoderParameters parms = new EncoderParameters(1))
                {
                    parms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, passes[i]);
                    bmp.Save(reusableMs, encoder, parms);
                }
                if (maxBytes <= 0 || reusableMs.Length <= maxBytes || i == passes.Count - 1)
                    return reusableMs.ToArray();
            }
            return reusableMs.ToArray();
        }

        /// <summary>
        /// DIF2 layout: the 4-byte ASCII tag "DIF2", a 16-bit big-endian rect count, then for each
        /// rect col, row, colSpan and rowSpan as single bytes, a 32-bit big-endian JPEG length and
        /// the JPEG bytes. Grid values above 255 would be truncated.
        /// </summary>
        private static byte[] PackEncodedDirtyRects(List<EncodedDirtyRect> list, int startIndex, int count, int capacity)
        {
            using (var ms = new MemoryStream(capacity))
            {
                ms.WriteByte(68); ms.WriteByte(73); ms.WriteByte(70); ms.WriteByte(50); // "DIF2"
                ms.WriteByte((byte)((count >> 8) & 0xFF));
                ms.WriteByte((byte)(count & 0xFF));
                for (int k = 0; k < count; k++)
                {
                    EncodedDirtyRect item = list[startIndex + k];
                    DirtyGridRect r = item.Rect;
                    int jpegLen = item.JpegBytes.Length;
                    ms.WriteByte((byte)r.Col);
                    ms.WriteByte((byte)r.Row);
                    ms.WriteByte((byte)r.ColSpan);
                    ms.WriteByte((byte)r.RowSpan);
                    ms.WriteByte((byte)((jpegLen >> 24) & 0xFF));
                    ms.WriteByte((byte)((jpegLen >> 16) & 0xFF));
                    ms.WriteByte((byte)((jpegLen >> 8) & 0xFF));
                    ms.WriteByte((byte)(jpegLen & 0xFF));
                    ms.Write(item.JpegBytes, 0, jpegLen);
                }
                return ms.ToArray();
            }
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            if (format.Guid == ImageFormat.Jpeg.Guid && cachedJpegEncoder != null)
                return cachedJpegEncoder;
            // Searching the decoder list by FormatID also finds the JPEG codec. Only JPEG is
            // cached.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    if (format.Guid == ImageFormat.Jpeg.Guid)
                        cachedJpegEncoder = codec;
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Hashes each grid cell of the frame and compares it with the previous hashes. Changed
        /// cells are marked dirty and their new hash is stored, then the dirty cells are merged
        /// into rects limited by the maximum spans. The last row and column absorb the remainder
        /// when the size does not divide evenly.
        /// </summary>
        private unsafe void GetMergedDirtyRects(Bitmap bmp, ulong[] prevHashes, ref int[] reusablePixels, int maxSpanCols, int maxSpanRows, out int dirtyCellCount, out List<DirtyGridRect> mergedRects)
        {
            dirtyCellCount = 0;
            int cols = DiffGridCols;
            int rows = DiffGridRows;
            int width = bmp.Width;
            int height = bmp.Height;
            int cellW = width / cols;
            int cellH = height / rows;

            // A frame smaller than the grid gives zero-sized cells, so nothing is reported.
            if (cellW <= 0 || cellH <= 0)
            {
                mergedRects = new List<DirtyGridRect>();
                return;
            }

            // A shared scratch mask is used, so this method must not run at the same time from two
            // threads.
            bool[] dirty = dirtyMaskScratch;
            Array.Clear(dirty, 0, dirty.Length);

            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                byte* scan0 = (byte*)(void*)bd.Scan0;
                int stride = bd.Stride;

                for (int row = 0; row < rows; row++)
                {
                    int yStart = row * cellH;
                    int h = (row == rows - 1) ? (height - yStart) : cellH;

                    for (int col = 0; col < cols; col++)
                    {
                        int xStart = col * cellW;
                        int w = (col == cols - 1) ? (width - xStart) : cellW;

                        int halfPixels = w >> 1;
                        bool hasOddPixel = (w & 1) != 0;

                        // FNV-1a over two pixels per 64-bit read, ignoring the alpha bytes.
                        const ulong hashMask64 = 0x00_FF_FF_FF_00_FF_FF_FFUL;
                        const uint oddPixMask = 0x00_FF_FF_FFu;
                        const ulong senHash = 14695981039346656037UL;
                        const ulong fnvPrime = 1099511628211UL;
                        ulong cellHash = senHash;

                        byte* rowPtrByte = scan0 + (yStart * stride) + (xStart * 4);
                        for (int py = 0; py < h; py++)
                        {
                            ulong* p = (ulong*)rowPtrByte;
                            for (int i = 0; i < halfPixels; i++)
                            {
                                cellHash ^= (p[i] & hashMask64);
                                cellHash *= fnvPrime;
                            }
                            if (hasOddPixel)
                            {
                                // An odd-width cell hashes its last pixel alone with a 32-bit
                                // read, so the read does not go past the cell.
                                uint leftPx = *(uint*)(p + halfPixels) & oddPixMask;
                                cellHash ^= leftPx;
                                cellHash *= fnvPrime;
                            }
                            rowPtrByte += stride;
                        }

                        // 0 is reserved, probably as the value of a reset hash array, so a
                        // computed 0 is mapped to 1 to keep such cells always dirty.
                        if (cellHash == 0) cellHash = 1;

                        int idx = row * cols + col;
                        if (cellHash != prevHashes[idx])
                        {
                            prevHashes[idx] = cellHash;
                            dirty[idx] = true;
                            dirtyCellCount++;
                        }
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bd);
            }

            if (dirtyCellCount == 0)
            {
                mergedRects = new List<DirtyGridRect>();
                return;
            }

            mergedRects = MergeDirtyMaskToRects(dirty, bmp.Width, bmp.Height, maxSpanCols, maxSpanRows);
        }
    }
}
