using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor {
    // Minimal MQTT 3.1.1 client over TLS (port 8883), password auth only.
    public class MqttClient : IDisposable {
        const double PrimaryRetryCooldownSeconds = 120.0;
        const int PrimaryConnectTimeoutMs = 3800;
        const int FallbackConnectTimeoutMs = 6500;
        const int MaxMqttRemainingLength = 2 * 1024 * 1024;
        const byte FrameTag = 2;
        const byte JsonTag = 1;
        TcpClient client;
        Stream stream;
        readonly string clientId;
        public string ConnectedHost { get; private set; }
        public event Action<string, byte[]> MessageReceived;
        public event Action Disconnected;
        CancellationTokenSource cts;
        int nextPacketId;
        readonly SemaphoreSlim writeSemaphore = new SemaphoreSlim(1, 1);
        readonly ConcurrentDictionary<ushort, TaskCompletionSource<bool>> pendingSubacks = new ConcurrentDictionary<ushort, TaskCompletionSource<bool>>();

        // Generation/epoch counter: incremented on every (re)connect so the previous
        // instance's loops can detect they are stale and exit quietly.
        int connectionEpoch;
        int disconnectNotified; // 0 = not yet, 1 = notified
        bool intentionalDisconnect;
        byte[] readChunkBuf;
        int readChunkPos, readChunkLen;
        public bool LowSendBufferMode { get; set; }
        public bool IdleSignalingMode { get; set; }

        /// <summary>
        /// Failover state is static, so every MqttClient in the process shares the broker
        /// preference.
        /// </summary>
        static readonly object failoverStateLock = new object();
        static int preferredBrokerIndex = 0;
        static DateTime primaryFailedAtUtc = DateTime.MinValue;

        public MqttClient(string clientId) {
            this.clientId = clientId;
            this.ConnectedHost = "";
        }
        public bool IsConnected {
            get { return !intentionalDisconnect && Interlocked.CompareExchange(ref disconnectNotified, 0, 0) == 0
                && client != null && client.Connected; }
        }
        /// <summary>
        /// This replaces every subscribed handler with this one.
        /// </summary>
        public void SetExclusiveMessageHandler(Action<string, byte[]> handler) { MessageReceived = handler; }

        /// <summary>
        /// Returns a rotation starting at the preferred broker, for example preferred 2 of 3 gives
        /// [2,0,1]. An index out of range, for example after the broker list shrank, falls back to
        /// 0.
        /// </summary>
        static int[] BuildBrokerAttemptOrder(int brokerCount) {
            var attempt = new int[brokerCount];
            int preferred;
            lock (failoverStateLock) {
                preferred = preferredBrokerIndex;
                if (preferred < 0 || preferred >= brokerCount) {
                    preferred = 0;
                } else if (preferred != 0) {
                    // While staying on a secondary broker, periodically re-probe the
                    // primary so it is not demoted forever after one failure.
                    if ((DateTime.UtcNow - primaryFailedAtUtc).TotalSeconds >= PrimaryRetryCooldownSeconds) {
                        preferred = 0;
                    }
                }
            }
            for (int i = 0; i < brokerCount; i++) attempt[i] = (preferred + i) % brokerCount;
            return attempt;
        }
        static void RecordBrokerAttemptOutcome(int brokerIndex, bool succeeded) {
            lock (failoverStateLock) {
                if (succeeded) {
                    preferredBrokerIndex = brokerIndex;
                    // Success on the primary clears its failure time. A failure on a secondary
                    // changes nothing, so preference moves only when another broker succeeds.
                    if (brokerIndex == 0) primaryFailedAtUtc = DateTime.MinValue;
                } else if (brokerIndex == 0) {
                    primaryFailedAtUtc = DateTime.UtcNow;
                }
            }
        }

        // -------------------- Async connect + read loop --------------------
        public Task ConnectWithFailoverAsync() { return ConnectWithPreferredHostAsync(null, CancellationToken.None); }
        public Task ConnectWithFailoverAsync(CancellationToken cancellationToken) { return ConnectWithPreferredHostAsync(null, cancellationToken); }
        public Task ConnectWithPreferredHostAsync(string preferredHost) { return ConnectWithPreferredHostAsync(preferredHost, CancellationToken.None); }
        public async Task ConnectWithPreferredHostAsync(string preferredHost, CancellationToken cancellationToken) {
            string[] hosts = BelreNorApp.MqttBrokers;
            if (hosts == null || hosts.Length == 0)
                throw new InvalidOperationException("Nessun server MQTT configurato.");
            int[] attemptOrder = BuildBrokerAttemptOrder(hosts.Length);
            if (!string.IsNullOrEmpty(preferredHost)) {
                int preferredIndex = -1;
                for (int i = 0; i < hosts.Length; i++) {
                    if (string.Equals(hosts[i], preferredHost, StringComparison.OrdinalIgnoreCase)) { preferredIndex = i; break; }
                }
                // An explicitly requested host is moved to the front and the rest keep their
                // failover order. For example, order [1,2,0] with preferred 2 becomes [2,1,0].
                if (preferredIndex >= 0 && attemptOrder[0] != preferredIndex) {
                    int[] adjusted = new int[hosts.Length];
                    adjusted[0] = preferredIndex;
                    int cursor = 1;
                    for (int i = 0; i < attemptOrder.Length; i++)
                        if (attemptOrder[i] != preferredIndex) adjusted[cursor++] = attemptOrder[i];
                    attemptOrder = adjusted;
                }
            }
            Exception last = null;
            for (int attempt = 0; attempt < attemptOrder.Length; attempt++) {
                cancellationToken.ThrowIfCancellationRequested();
                int brokerIndex = attemptOrder[attempt];
                string host = hosts[brokerIndex];
                // Only the last candidate gets the longer timeout, so slow brokers do not delay
                // failover while there is still somewhere else to try. With one broker that single
                // attempt is the last, so it gets 6500 ms.
                bool isFinalAttempt = attempt == attemptOrder.Length - 1;
                int timeoutMs = isFinalAttempt ? FallbackConnectTimeoutMs : PrimaryConnectTimeoutMs;
                try {
                    await ConnectAsync(host, 8883, timeoutMs, cancellationToken).ConfigureAwait(false);
                    RecordBrokerAttemptOutcome(brokerIndex, true);
                    BelreNorApp.NotifyBrokerCredentialsAccepted();
                    return;
                } catch (OperationCanceledException) {
                    // A timeout caused by the caller's token is passed up as cancellation. Any
                    // other cancellation counts as a broker timeout and marks that broker failed.
                    if (cancellationToken.IsCancellationRequested) throw;
                    RecordBrokerAttemptOutcome(brokerIndex, false);
                    last = new TimeoutException("Timeout connessione a " + host);
                } catch (Exception ex) {
                    RecordBrokerAttemptOutcome(brokerIndex, false);
                    last = ex;
                }
            }
            // Only the last error decides the outcome. A credential rejection is reported as such
            // only when it came from the final broker tried; otherwise a generic error listing
            // every host is thrown.
            if (last is MqttBrokerAuthRejectedException) {
                BelreNorApp.NotifyBrokerCredentialsRejected();
                throw last;
            }
            string hostList = string.Join(", ", hosts);
            string reason = last != null ? last.Message : "nessuna risposta";
            throw new Exception("Impossibile connettersi ai server (" + hostList + "): " + reason);
        }
        public Task ConnectAsync(string host, int port) { return ConnectAsync(host, port, FallbackConnectTimeoutMs, CancellationToken.None); }
        public async Task ConnectAsync(string host, int port, int timeoutMs, CancellationToken cancellationToken) {
            // Bumping the epoch first makes every loop started by an earlier connect see a
            // mismatch and stop, and makes its NotifyDisconnected a no-op, so a stale read loop
            // can never raise Disconnected for this new attempt.
            int epoch = Interlocked.Increment(ref connectionEpoch);

            try { if (cts != null) cts.Cancel(); } catch { }
            try { if (stream != null) stream.Dispose(); } catch { }
            try { if (client != null) client.Close(); } catch { }
            stream = null; client = null; ConnectedHost = "";
            pendingSubacks.Clear();
            intentionalDisconnect = false;
            Interlocked.Exchange(ref disconnectNotified, 0);
            readChunkPos = readChunkLen = 0;
            var attemptTcp = new TcpClient();
            Stream attemptStream = null;

            // The callback hands over the stream as soon as it exists, so a timeout can dispose it
            // while the TLS handshake is still pending.
            Task connectEndpointTask = PerformEndpointHandshakeAsync(attemptTcp, host, port, s => attemptStream = s);
            Task timeoutTask = Task.Delay(timeoutMs, cancellationToken);

            var completed = await Task.WhenAny(connectEndpointTask, timeoutTask).ConfigureAwait(false);
            // On timeout the handshake task is left running, so its TCP client and any stream it
            // already created are closed to unblock it. Forget observes its later fault, and
            // caller cancellation is reported ahead of the timeout.
            if (completed != connectEndpointTask) {
                try { if (attemptStream != null) attemptStream.Dispose(); } catch { }
                try { attemptTcp.Close(); } catch { }
                BelreNorApp.Forget(connectEndpointTask);
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Timeout connessione a " + host + ":" + port);
            }

            try {
                await connectEndpointTask.ConfigureAwait(false);
            } catch {
                try { if (attemptStream != null) attemptStream.Dispose(); } catch { }
                try { attemptTcp.Close(); } catch { }
                throw;
            }

            // Fields are assigned only after a full CONNACK success, so readers and writers never
            // see a half-open connection.
            client = attemptTcp;
            stream = attemptStream;
            ConnectedHost = host;
            var loopCts = new CancellationTokenSource();
            cts = loopCts;
            BelreNorApp.Forget(Task.Run(() => ReadLoop(epoch, loopCts.Token)));
            BelreNorApp.Forget(Task.Run(() => PingLoopAsync(epoch, loopCts.Token)));
        }

        public static void ConfigureLowLatencySocket(TcpClient tcp) { ConfigureLowLatencySocket(tcp, 256 * 1024, 512 * 1024); }
        public static void ConfigureLowLatencySocket(TcpClient tcp, int sendBufferBytes) { ConfigureLowLatencySocket(tcp, sendBufferBytes, 512 * 1024); }
        public static void ConfigureLowLatencySocket(TcpClient tcp, int sendBufferBytes, int receiveBufferBytes) {
            if (tcp == null) return;
            try { tcp.NoDelay = true; } catch { }
            try { tcp.SendBufferSize = sendBufferBytes; } catch { }
            try { tcp.ReceiveBufferSize = receiveBufferBytes; } catch { }
        }

        async Task PerformEndpointHandshakeAsync(TcpClient attemptTcp, string host, int port, Action<Stream> onStreamCreated) {
            RemoteCertificateValidationCallback validateCert = null;
            byte[] verifiedCertSha256 = null;
            int sendBufBytes = IdleSignalingMode ? 16 * 1024 : (LowSendBufferMode ? 128 * 1024 : 256 * 1024);
            int recvBufBytes = IdleSignalingMode ? 32 * 1024 : 512 * 1024;
            int readBufBytes = IdleSignalingMode ? 8 * 1024 : 64 * 1024;
            // The chunk buffer is reused across reconnects and reallocated only when the mode
            // changes its size. ConnectAsync already reset the position and length, so no stale
            // bytes are served.
            if (readChunkBuf == null || readChunkBuf.Length != readBufBytes) readChunkBuf = new byte[readBufBytes];
            // Options are set before the connect so buffer sizes can take effect during the
            // handshake, then again afterwards in case the connected socket did not keep them.
            ConfigureLowLatencySocket(attemptTcp, sendBufBytes, recvBufBytes);

            await attemptTcp.ConnectAsync(host, port).ConfigureAwait(false);
            ConfigureLowLatencySocket(attemptTcp, sendBufBytes, recvBufBytes);
            var rawStream = attemptTcp.GetStream();

            byte[] user = null, pass = null, connectPacket = null;
            Stream handshakeStream;
            try {
                if (BelreNorApp.MqttUseTls) {
                    validateCert = (sender, cert, chain, errors) =>
                        ValidateServerCertificate(host, cert, errors, out verifiedCertSha256);
                    var ssl = new SslStream(rawStream, false, validateCert);
                    onStreamCreated(ssl);
                    await ssl.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false).ConfigureAwait(false);
                    handshakeStream = ssl;
                } else {
                    onStreamCreated(rawStream);
                    handshakeStream = rawStream;
                }
                // Login needs the fingerprint from a certificate that passed the check. With TLS
                // off, or if the callback never ran, the fingerprint stays null, so the attempt
                // fails here before any credentials are unsealed.
                if (verifiedCertSha256 == null
                    || !BelreNorApp.TryUnsealTransportAuth(verifiedCertSha256, out user, out pass)) {
                    throw new AuthenticationException("Verifica crittografica del server MQTT fallita.");
                }
                connectPacket = BuildConnectPacket(user, pass);
                await handshakeStream.WriteAsync(connectPacket, 0, connectPacket.Length).ConfigureAwait(false);
                await handshakeStream.FlushAsync().ConfigureAwait(false);
            } finally {
                // Fingerprint, credentials and the CONNECT packet that embeds them are zeroed on
                // every path, including failures, so they do not stay in memory.
                if (verifiedCertSha256 != null) Array.Clear(verifiedCertSha256, 0, verifiedCertSha256.Length);
                if (user != null) Array.Clear(user, 0, user.Length);
                if (pass != null) Array.Clear(pass, 0, pass.Length);
                if (connectPacket != null) Array.Clear(connectPacket, 0, connectPacket.Length);
            }

            var connack = new byte[4];
            bool gotConnack = await ReadExactFromStreamAsync(handshakeStream, connack, 0, 4).ConfigureAwait(false);
            if (!gotConnack) throw new Exception("Connessione chiusa dal broker MQTT (" + host + ").");
            // Return codes 4 and 5 are MQTT's bad user name or password and not authorized. They
            // are surfaced as a credential rejection so the caller can report it instead of
            // failing over silently.
            if (connack[3] == 4 || connack[3] == 5)
                throw new MqttBrokerAuthRejectedException("Autenticazione MQTT rifiutata (credenziali revocate o non valide).");
            else if (connack[3] != 0)
                throw new Exception("Connessione rifiutata dal broker MQTT (codice " + connack[3] + ").");
        }

        /// <summary>
        /// SslPolicyErrors and the host name are ignored. Acceptance depends only on the SHA-256 of
        /// the raw certificate passing VerifyServerCertCommitment, so a self-signed or
        /// name-mismatched certificate is accepted when its hash matches.
        /// </summary>
        static bool ValidateServerCertificate(string expectedHost,
            X509Certificate certificate, SslPolicyErrors sslPolicyErrors, out byte[] verifiedCertSha256) {
            verifiedCertSha256 = null;
            if (certificate == null) return false;
            byte[] rawCertificate = certificate.GetRawCertData();
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(rawCertificate);
            if (BelreNorApp.VerifyServerCertCommitment(hash)) {
                verifiedCertSha256 = hash;
                return true;
            }
            // A rejected hash is wiped and not handed out; the out value stays null, which later
            // fails the handshake.
            Array.Clear(hash, 0, hash.Length);
            return false;
        }

        static async Task<bool> ReadExactFromStreamAsync(Stream s, byte[] buffer, int offset, int count) {
            int total = 0;
            while (total < count) {
                var read = await s.ReadAsync(buffer, offset + total, count - total).ConfigureAwait(false);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }

        async Task<bool> ReadExactBufferedAsync(byte[] buffer, int offset, int count) {
            int total = 0;
            while (total < count) {
                int available = readChunkLen - readChunkPos;
                if (available > 0) {
                    int toCopy = Math.Min(available, count - total);
                    Buffer.BlockCopy(readChunkBuf, readChunkPos, buffer, offset + total, toCopy);
                    readChunkPos += toCopy;
                    total += toCopy;
                    continue;
                }
                var s = stream;
                if (s == null) return false;
                int need = count - total;
                // Reads that are at least as large as the chunk buffer go straight into the
                // destination, skipping an extra copy. Smaller reads refill the chunk buffer,
                // which holds any leftover bytes for the next call.
                if (need >= readChunkBuf.Length) {
                    int direct = await s.ReadAsync(buffer, offset + total, need).ConfigureAwait(false);
                    if (direct <= 0) return false;
                    total += direct;
                    continue;
                }
                readChunkPos = 0;
                readChunkLen = await s.ReadAsync(readChunkBuf, 0, readChunkBuf.Length).ConfigureAwait(false);
                if (readChunkLen <= 0) { readChunkLen = 0; return false; }
            }
            return true;
        }

        /// <summary>
        /// Fast path. When the buffered chunk already holds the whole request, it completes
        /// synchronously without allocating an async state machine.
        /// </summary>
        Task<bool> ReadExactAsync(byte[] buffer, int offset, int count) {
            if (readChunkPos < readChunkLen && count <= (readChunkLen - readChunkPos)) {
                Buffer.BlockCopy(readChunkBuf, readChunkPos, buffer, offset, count);
                readChunkPos += count;
                return Task.FromResult(true);
            }
            return ReadExactBufferedAsync(buffer, offset, count);
        }

        async Task PingLoopAsync(int epoch, CancellationToken token) {
            var pingReq = new byte[] { 0xC0, 0x00 };
            // Pings every 25 s against a 60 s keep-alive, or every 115 s against 180 s in idle
            // mode, which leaves room for one missed ping before the broker's limit.
            int pingInterval = IdleSignalingMode ? 115000 : 25000;
            while (!token.IsCancellationRequested && epoch == Interlocked.CompareExchange(ref connectionEpoch, 0, 0)) {
                try {
                    await Task.Delay(pingInterval, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested || epoch != Interlocked.CompareExchange(ref connectionEpoch, 0, 0)) return;
                    await writeSemaphore.WaitAsync(token).ConfigureAwait(false);
                    try {
                        var s = stream;
                        // The epoch and the intentional-disconnect flag are checked again under
                        // the write lock, because a reconnect may have replaced the stream while
                        // this loop was waiting.
                        if (s == null || intentionalDisconnect || epoch != Interlocked.CompareExchange(ref connectionEpoch, 0, 0)) return;
                        await s.WriteAsync(pingReq, 0, pingReq.Length).ConfigureAwait(false);
                    } finally {
                        writeSemaphore.Release();
                    }
                } catch {
                    NotifyDisconnected(epoch);
                    return;
                }
            }
        }

        void NotifyDisconnected(int epoch) {
            if (intentionalDisconnect) return;
            if (epoch != Interlocked.CompareExchange(ref connectionEpoch, 0, 0)) return;
            // Exchange lets only the first caller through, so Disconnected fires at most once per
            // connection even when the read loop and the ping loop fail together.
            if (Interlocked.Exchange(ref disconnectNotified, 1) == 0) {
                // The epoch is checked again after winning the flag, because a reconnect may have
                // bumped it in between; without this a stale caller could tear down the new stream
                // and client.
                if (epoch != Interlocked.CompareExchange(ref connectionEpoch, 0, 0)) return;
                try { if (cts != null) cts.Cancel(); } catch { }
                try { if (stream != null) stream.Dispose(); } catch { }
                try { if (client != null) client.Close(); } catch { }
                foreach (var kv in pendingSubacks) kv.Value.TrySetResult(false);
                pendingSubacks.Clear();
                var h = Disconnected; if (h != null) { try { h(); } catch { } }
            }
        }

        ushort NextPacketId() {
            // Ids wrap within 16 bits and skip 0, which MQTT does not allow as a packet id. For
            // example, the counter 65536 masks to 0, so the next increment gives 1.
            var id = Interlocked.Increment(ref nextPacketId) & 0xFFFF; if (id == 0) id = Interlocked.Increment(ref nextPacketId) & 0xFFFF;
            return (ushort)(id == 0 ? 1 : id);
        }

        public async Task SubscribeAsync(string topicName) {
            var packetId = NextPacketId();
            var subAck = new TaskCompletionSource<bool>();
            // The waiter is registered before the write so a SUBACK arriving quickly cannot be
            // missed.
            pendingSubacks[packetId] = subAck;
            var subscribe = BuildSubscribePacket(packetId, topicName);
            await writeSemaphore.WaitAsync().ConfigureAwait(false);
            try {
                var s = stream;
                if (s == null || intentionalDisconnect) {
                    TaskCompletionSource<bool> removed; pendingSubacks.TryRemove(packetId, out removed);
                    throw new InvalidOperationException("Connessione MQTT non attiva.");
                }
                await s.WriteAsync(subscribe, 0, subscribe.Length).ConfigureAwait(false);
            } finally {
                writeSemaphore.Release();
            }
            // Attende SUBACK async senza bloccare thread pool.
            await Task.WhenAny(subAck.Task, Task.Delay(2500)).ConfigureAwait(false);
            TaskCompletionSource<bool> released; pendingSubacks.TryRemove(packetId, out released);
        }
        public async Task PublishAsync(string topicName, byte[] data) {
            var packet = BuildPublishPacket(topicName, data);
            await writeSemaphore.WaitAsync().ConfigureAwait(false);
            try {
                var s = stream;
                if (s == null || intentionalDisconnect) throw new InvalidOperationException("Connessione MQTT non attiva.");
                await s.WriteAsync(packet, 0, packet.Length).ConfigureAwait(false);
            } finally {
                writeSemaphore.Release();
            }
        }

        public Task PublishEncryptedStringAsync(string topicName, SessionCipher cipher, byte innerTag, string text) {
            var plain = Encoding.UTF8.GetBytes(text ?? "");
            return PublishEncryptedAsync(topicName, cipher, innerTag, plain, 0, plain.Length);
        }
        /// <summary>Publishes waiting for the write lock.</summary>
        public int OutboundQueueLength { get { return Interlocked.CompareExchange(ref outboundQueueLength, 0, 0); } }
        int outboundQueueLength;
        /// <summary>True when the packet was written; false with no live connection or a failed write.</summary>
        public async Task<bool> PublishEncryptedAsync(string topicName, SessionCipher cipher, byte innerTag, byte[] plain, int offset, int count) {
            if (cipher == null) return false;
            Interlocked.Increment(ref outboundQueueLength);
            try { await writeSemaphore.WaitAsync().ConfigureAwait(false); } finally { Interlocked.Decrement(ref outboundQueueLength); }
            try {
                var s = stream;
                if (s == null || intentionalDisconnect) return false;
                // Encryption runs while the write lock is held, so the cipher's output order
                // matches the order on the wire.
                var enc = cipher.Encrypt(innerTag, plain, offset, count);
                var packet = BuildPublishPacket(topicName, enc);
                await s.WriteAsync(packet, 0, packet.Length).ConfigureAwait(false);
                return true;
            } catch (IOException) {
                return false;
            } catch (ObjectDisposedException) {
                return false;
            } finally {
                writeSemaphore.Release();
            }
        }
        public async Task PublishEncryptedFrameBatchesAsync(string topicName, SessionCipher cipher,
                IList<byte[]> plainBatches, int frameSeq) {
            if (cipher == null || plainBatches == null || plainBatches.Count == 0) return;
            await writeSemaphore.WaitAsync().ConfigureAwait(false);
            try {
                var s = stream;
                if (s == null || intentionalDisconnect) throw new InvalidOperationException("Connessione MQTT non attiva.");
                // With a positive frameSeq, an extra encrypted "FRM_SYN|seq" message is sent after
                // the frame batches. With a single publish the packet is written directly, without
                // building a combined buffer.
                int expectedPublishes = plainBatches.Count + (frameSeq > 0 ? 1 : 0);
                if (expectedPublishes == 1) {
                    var enc = cipher.Encrypt(FrameTag, plainBatches[0], 0, plainBatches[0].Length);
                    var packet = BuildPublishPacket(topicName, enc);
                    await s.WriteAsync(packet, 0, packet.Length).ConfigureAwait(false);
                    return;
                }
                var publishes = new byte[expectedPublishes][];
                int totalLength = 0;
                for (int i = 0; i < plainBatches.Count; i++) {
                    var plain = plainBatches[i];
                    var enc = cipher.Encrypt(FrameTag, plain, 0, plain.Length);
                    var packet = BuildPublishPacket(topicName, enc);
                    publishes[i] = packet;
                    totalLength += packet.Length;
                }
                if (frameSeq > 0) {
                    var syn = cipher.EncryptString(JsonTag, "FRM_SYN|" + frameSeq);
                    var packet = BuildPublishPacket(topicName, syn);
                    publishes[plainBatches.Count] = packet;
                    totalLength += packet.Length;
                }
                // All publishes are joined into a single buffer and written once, so the whole
                // group reaches the stream together and other writers cannot insert packets in the
                // middle.
                var combined = new byte[totalLength];
                int offset = 0;
                for (int i = 0; i < publishes.Length; i++) {
                    var packet = publishes[i];
                    Buffer.BlockCopy(packet, 0, combined, offset, packet.Length);
                    offset += packet.Length;
                }
                await s.WriteAsync(combined, 0, combined.Length).ConfigureAwait(false);
            } finally {
                writeSemaphore.Release();
            }
        }

        byte[] BuildConnectPacket(byte[] userUtf8, byte[] passUtf8) {
            bool hasUser = userUtf8 != null && userUtf8.Length > 0;
            // A password is sent only together with a user name, as MQTT 3.1.1 requires; the flag
            // bits are 0x80 for user and 0x40 for password.
            bool hasPass = hasUser && passUtf8 != null && passUtf8.Length > 0;
            byte flags = 0x02; // clean session
            if (hasUser) flags |= 0x80;
            if (hasPass) flags |= 0x40;

            var cid = Encoding.UTF8.GetBytes(clientId ?? "");

            // The 10 bytes are the variable header: the protocol name field (2+4), the level, the
            // flags and the 2-byte keep-alive.
            int payloadLen = 10 + (2 + cid.Length)
                + (hasUser ? 2 + userUtf8.Length : 0)
                + (hasPass ? 2 + passUtf8.Length : 0);

            byte[] packet = new byte[1 + GetRemainingLengthSize(payloadLen) + payloadLen];
            packet[0] = 0x10;
            int pos = WriteRemainingLength(packet, 1, payloadLen);

            ushort keepAlive = IdleSignalingMode ? (ushort)180 : (ushort)60;
            packet[pos++] = 0; packet[pos++] = 4;
            packet[pos++] = 0x4D; packet[pos++] = 0x51; packet[pos++] = 0x54; packet[pos++] = 0x54;
            packet[pos++] = 4;
            packet[pos++] = flags;
            packet[pos++] = (byte)(keepAlive >> 8);
            packet[pos++] = (byte)(keepAlive & 0xFF);

            pos = WriteMqttBytesField(packet, pos, cid);
            if (hasUser) pos = WriteMqttBytesField(packet, pos, userUtf8);
            if (hasPass) pos = WriteMqttBytesField(packet, pos, passUtf8);

            return packet;
        }

        static int WriteMqttBytesField(byte[] dst, int pos, byte[] fieldBytes) {
            int len = (fieldBytes != null) ? fieldBytes.Length : 0;
            dst[pos++] = (byte)(len >> 8);
            dst[pos++] = (byte)(len & 0xFF);
            if (len > 0) {
                Buffer.BlockCopy(fieldBytes, 0, dst, pos, len);
                pos += len;
            }
            return pos;
        }

        static void WriteMqttString(BinaryWriter w, string value) {
            var b = Encoding.UTF8.GetBytes(value ?? "");
            w.Write((byte)(b.Length >> 8)); w.Write((byte)(b.Length & 0xFF)); w.Write(b);
        }

        byte[] BuildSubscribePacket(ushort packetId, string topicName) {
            using (var ms = new MemoryStream()) {
                using (var w = new BinaryWriter(ms)) {
                    w.Write((byte)(packetId >> 8)); w.Write((byte)(packetId & 0xFF));
                    WriteMqttString(w, topicName); w.Write((byte)0); // QoS 0
                    return BuildFixedHeader(0x82, ms.ToArray());
                }
            }
        }

        byte[] BuildPublishPacket(string topicName, byte[] data) {
            var topicStr = topicName ?? "";
            var topicBytesLen = Encoding.UTF8.GetByteCount(topicStr);
            var payloadLen2 = data != null ? data.Length : 0;
            var body = 2 + topicBytesLen + payloadLen2;
            var hdrLen = GetRemainingLengthSize(body);
            var packet2 = new byte[1 + hdrLen + body];
            packet2[0] = 0x30;
            int pos2 = WriteRemainingLength(packet2, 1, body);
            packet2[pos2++] = (byte)(topicBytesLen >> 8);
            packet2[pos2++] = (byte)(topicBytesLen & 0xFF);
            if (topicBytesLen > 0) { Encoding.UTF8.GetBytes(topicStr, 0, topicStr.Length, packet2, pos2); pos2 += topicBytesLen; }
            if (payloadLen2 > 0) Buffer.BlockCopy(data, 0, packet2, pos2, payloadLen2);
            return packet2;
        }

        /// <summary>
        /// Sizes for the variable-length encoding: up to 127 takes 1 byte, up to 16383 takes 2,
        /// below 2 MiB takes 3. The 3-byte form actually reaches up to 2097151, so the cap lines up
        /// with it.
        /// </summary>
        static int GetRemainingLengthSize(int length) {
            if (length < 128) return 1;
            if (length < 16384) return 2;
            if (length < MaxMqttRemainingLength) return 3;
            return 4;
        }

        static int WriteRemainingLength(byte[] dst, int offset, int length) {
            int x = length;
            do {
                byte encoded = (byte)(x % 128);
                x /= 128;
                if (x > 0) encoded |= 128;
                dst[offset++] = encoded;
            } while (x > 0);
            return offset;
        }

        byte[] BuildFixedHeader(byte packetType, byte[] payload) {
            int len = payload != null ? payload.Length : 0;
            byte[] result = new byte[1 + GetRemainingLengthSize(len) + len];
            result[0] = packetType;
            int pos = WriteRemainingLength(result, 1, len);
            if (len > 0) Buffer.BlockCopy(payload, 0, result, pos, len);
            return result;
        }

        // -------------------- Async read loop --------------------
        async Task ReadLoop(int epoch, CancellationToken token) {
            try {
                var header = new byte[1];
                var buffer = new byte[512];
                while (!token.IsCancellationRequested && epoch == Interlocked.CompareExchange(ref connectionEpoch, 0, 0)
                    && client != null && client.Connected && await ReadExactAsync(header, 0, 1).ConfigureAwait(false)) {
                    int packetType = header[0];
                    int remainingLen = 0, multiplier = 1, digit = 0, lenBytes = 0;
                    do {
                        // The MQTT variable-length field has at most four bytes. The limit check
                        // then caps a frame at 2 MiB before any allocation sized by it.
                        if (++lenBytes > 4) throw new InvalidDataException("MQTT remaining length malformato.");
                        if (!(await ReadExactAsync(header, 0, 1).ConfigureAwait(false))) throw new Exception("Unexpected end of stream");
                        digit = header[0]; remainingLen += (digit & 0x7F) * multiplier; multiplier *= 128;
                    } while ((digit & 0x80) != 0);
                    if (remainingLen < 0 || remainingLen > MaxMqttRemainingLength)
                        throw new InvalidDataException("MQTT payload eccede il limite consentito.");

                    if ((packetType & 0xF0) == 0x30 && remainingLen >= 2) {
                        if (!(await ReadExactAsync(buffer, 0, 2).ConfigureAwait(false))) break;
                        int topicLen = (buffer[0] << 8) | buffer[1];
                        // With QoS above 0 the two-byte packet id follows the topic. It is read
                        // with the topic and then skipped; no acknowledgement is ever sent back.
                        int qos = (packetType >> 1) & 3;
                        int qosExtra = (qos > 0) ? 2 : 0;
                        if (topicLen < 0 || remainingLen < 2 + topicLen + qosExtra)
                            throw new InvalidDataException("MQTT PUBLISH header malformato.");
                        // The shared 512-byte buffer is reused for small topics and bodies. A
                        // payload always gets a fresh array, because handlers receive it and may
                        // keep it.
                        byte[] readBuf = (topicLen + qosExtra) <= buffer.Length ? buffer : new byte[topicLen + qosExtra];
                        if (topicLen + qosExtra > 0) {
                            if (!(await ReadExactAsync(readBuf, 0, topicLen + qosExtra).ConfigureAwait(false))) break;
                        }
                        string topic = topicLen > 0 ? Encoding.UTF8.GetString(readBuf, 0, topicLen) : "";
                        int payloadLen = remainingLen - 2 - topicLen - qosExtra;
                        var payload = new byte[payloadLen];
                        if (payloadLen > 0) { if (!(await ReadExactAsync(payload, 0, payloadLen).ConfigureAwait(false))) break; }
                        // Handlers run on the read-loop thread, and no further packets are read
                        // until they return.
                        var h = MessageReceived; if (h != null) h(topic, payload);
                    } else {
                        byte[] bodyBuf = remainingLen <= buffer.Length ? buffer : new byte[remainingLen];
                        if (remainingLen > 0) { if (!(await ReadExactAsync(bodyBuf, 0, remainingLen).ConfigureAwait(false))) break; }
                        // SUBACK completes the waiting subscriber by packet id. Other non-PUBLISH
                        // packets, such as PINGRESP, are read and dropped.
                        if ((packetType & 0xF0) == 0x90 && remainingLen >= 2) {
                            var packetId = (ushort)((bodyBuf[0] << 8) | bodyBuf[1]);
                            TaskCompletionSource<bool> tcs;
                            if (pendingSubacks.TryRemove(packetId, out tcs)) tcs.TrySetResult(true);
                        }
                    }
                }
            } catch {
            } finally {
                NotifyDisconnected(epoch);
            }
        }

        /// <summary>
        /// The epoch is bumped before teardown so both loops exit as stale, and the flag stops
        /// NotifyDisconnected, so Disconnected is not raised for a requested disconnect.
        /// </summary>
        public void Disconnect() {
            intentionalDisconnect = true;
            Interlocked.Increment(ref connectionEpoch);
            try { if (cts != null) cts.Cancel(); } catch { }
            try { if (stream != null) stream.Dispose(); } catch { }
            try { if (client != null) client.Close(); } catch { }
            foreach (var kv in pendingSubacks) kv.Value.TrySetResult(false);
            pendingSubacks.Clear();
        }
        public void Dispose() { Disconnect(); }
    }
}
