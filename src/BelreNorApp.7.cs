using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>Fallimenti PIN consecutivi che bloccano una chiave.</summary>
        private const int PinFailuresBeforeLockout = 5;
        private static readonly TimeSpan PinLockoutDuration = TimeSpan.FromMinutes(5);

        // ---- Registrazione sul broker ----

        /// <summary>
        /// Mantiene la registrazione sul broker finché il token non viene annullato; nell'agente
        /// libera il flag di EnsureAgentMqttRunning quando il ciclo finisce.
        /// </summary>
        private async Task RunHostMqttLoopAsync(CancellationToken token)
        {
            try
            {
                await ConnectAndMaintainMqttHostAsync(token).ConfigureAwait(false);
            }
            finally
            {
                if (isAgentMode)
                {
                    lock (agentMqttLifecycleLock)
                    {
                        if (agentMqttCts == null || agentMqttCts.Token == token)
                            agentMqttRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Attesa prima di riconnettersi: 1 s raddoppiato a ogni fallimento fino a 30 s, con una
        /// variazione casuale fino al 25% perché più host non ritornino tutti insieme.
        /// </summary>
        internal static int ComputeJitteredReconnectDelayMs(int failures)
        {
            int exponent = Math.Max(0, Math.Min(failures - 1, 5));
            int baseMs = Math.Min(30000, 1000 << exponent);
            byte[] r = new byte[2];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(r);
            int jitter = (int)((baseMs / 4) * (((r[0] << 8) | r[1]) / 65535.0));
            return baseMs + jitter;
        }

        /// <summary>Avvia (o riavvia) la registrazione sul broker della finestra.</summary>
        private void StartMqtt()
        {
            if (hostNetCts == null || hostNetCts.IsCancellationRequested) hostNetCts = new CancellationTokenSource();
            CancellationToken ct = hostNetCts.Token;
            Forget(Task.Run(() => RunHostMqttLoopAsync(ct)));
        }

        /// <summary>Pubblica un messaggio in chiaro sul client MQTT dell'host.</summary>
        private void SendMqttMessage(string topic, string text)
        {
            MqttClient client = mqttClient;
            if (client == null) return;
            Forget(client.PublishAsync(topic, Encoding.UTF8.GetBytes(text ?? "")));
        }

        /// <summary>
        /// Messaggi sul topic dell'host: richiesta di sfida PIN, richiesta di connessione, oppure
        /// pacchetto cifrato della sessione relay attiva.
        /// </summary>
        private void HandleMessage(string topic, byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            if (StartsWithAscii(payload, "CHAL_REQ:"))
            {
                HandlePinChallengeRequest(Encoding.UTF8.GetString(payload));
                return;
            }
            if (StartsWithAscii(payload, "CONN_REQ:"))
            {
                // The read loop must not wait for the PIN pause or the prompt.
                Forget(HandleMqttConnectRequestAsync(Encoding.UTF8.GetString(payload)));
                return;
            }
            SessionCipher cipher;
            string token;
            lock (sessionLock)
            {
                if (!isHosting || activeSessionCipher == null) return;
                cipher = activeSessionCipher;
                token = activeSessionToken;
            }
            byte innerTag;
            byte[] plain;
            // Anything that does not open with the session keys is dropped.
            if (!cipher.TryDecrypt(payload, out innerTag, out plain)) return;
            HandleSessionPacket(innerTag, plain, token, null, null, cipher);
        }

        private static bool StartsWithAscii(byte[] payload, string prefix)
        {
            if (payload.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
                if (payload[i] != prefix[i]) return false;
            return true;
        }

        /// <summary>
        /// CHAL_REQ:requesterId:clientPubHex. L'host crea la sua coppia di chiavi, il nonce e il
        /// segreto condiviso, li tiene per 60 secondi e risponde PIN_CHAL:hostId:nonce:hostPubHex.
        /// </summary>
        private void HandlePinChallengeRequest(string msg)
        {
            string[] parts = msg.Split(':');
            if (parts.Length < 3) return;
            string requesterId = parts[1].Trim();
            string clientPubHex = parts[2].Trim();
            if (!IsStrictNineDigitId(requesterId)) return;
            PendingChallenge challenge = CreatePinChallenge(clientPubHex);
            if (challenge == null) return;
            lock (challengeLock)
            {
                PendingChallenge previous;
                if (pendingChallenges.TryGetValue(requesterId, out previous) && previous.SharedSecret != null)
                    Array.Clear(previous.SharedSecret, 0, previous.SharedSecret.Length);
                pendingChallenges[requesterId] = challenge;
            }
            SendMqttMessage("belrenor/room/" + requesterId + "/client", "PIN_CHAL:" + myId + ":" + challenge.Nonce + ":" + challenge.HostPubHex);
        }

        /// <summary>Chiavi dell'host, nonce e segreto condiviso per la chiave del client; null se la chiave non è valida.</summary>
        private static PendingChallenge CreatePinChallenge(string clientPubHex)
        {
            var challenge = new PendingChallenge
            {
                Nonce = SecurityHelper.GenerateRandomHex(16),
                ClientPubHex = clientPubHex,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(60),
            };
            try
            {
                using (EcdhKeyPair keyPair = new EcdhKeyPair())
                {
                    challenge.HostPubHex = keyPair.PublicHex;
                    challenge.SharedSecret = keyPair.DeriveSharedSecret(clientPubHex);
                }
                return challenge;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Un pacchetto decifrato della sessione attiva. Via relay (nessun writer TCP) un testo
        /// vale solo se porta il token di sessione: token|comando.
        /// </summary>
        private void HandleSessionPacket(byte innerTag, byte[] plain, string relayToken, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            // A file chunk carries its own token on the relay.
            if (innerTag == 3) HandleHostBinaryFileChunk(plain, tcpWriter == null, relayToken, tcpWriter, tcpLock, cipher);
            if (innerTag == 4) HandleHostClipChunk(plain, tcpWriter == null, relayToken);
            if (innerTag != 1) return;
            string text = Encoding.UTF8.GetString(plain);
            if (tcpWriter == null)
            {
                int bar = text.IndexOf('|');
                if (bar <= 0 || !SecurityHelper.ConstantTimeEquals(text.Substring(0, bar), relayToken)) return;
                text = text.Substring(bar + 1);
            }
            Interlocked.Exchange(ref lastSessionActivityTicks, DateTime.UtcNow.Ticks);
            HandleSessionCommand(text, tcpWriter, tcpLock, cipher);
        }

        /// <summary>
        /// Comandi di testo della sessione, uguali per relay e TCP (tabella "Messaggi" del
        /// README). PING tiene viva la sessione e non ha risposta.
        /// </summary>
        private void HandleSessionCommand(string text, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            string[] parts = text.Split('|');
            int number;
            switch (parts[0])
            {
                case "PING":
                    break;
                case "CLIENT_CAPS":
                    string caps = "," + (parts.Length > 1 ? parts[1] : "") + ",";
                    hostClientSupportsFrameAck = caps.Contains(",FRAME_ACK,");
                    hostClientSupportsBinaryChunks = caps.Contains(",BIN_CHUNKS,");
                    hostClientSupportsDeflateChunks = caps.Contains(",DEFLATE,");
                    break;
                case "LIST_DIR":
                case "FILE_GET":
                case "FILE_ACK":
                case "FILE_ABORT":
                case "FILE_PUT":
                case "FILE_PUT_END":
                    HandleHostFileCommand(parts[0], text.Substring(Math.Min(text.Length, parts[0].Length + 1)), tcpWriter, tcpLock, cipher);
                    break;
                case "CLIP_TEXT":
                case "CLIP_FILES":
                case "CLIP_GET":
                case "CLIP_ACK":
                case "CLIP_WAIT":
                case "CLIP_CANCEL":
                case "CLIP_END":
                case "CLIP_ERR":
                    HandleHostClipboardCommand(parts[0], text.Substring(Math.Min(text.Length, parts[0].Length + 1)), tcpWriter, tcpLock, cipher);
                    break;
                case "CTRL_ALT_DEL":
                    Forget(Task.Run(() => BelreNorServiceManager.TriggerCtrlAltDelViaService()));
                    break;
                case "FRAME_ACK":
                    if (parts.Length > 1 && int.TryParse(parts[1], out number))
                    {
                        AdvanceHostMaxInt(ref hostAckedFrameSeq, number);
                        hostFrameAckEvent.Set();
                    }
                    break;
            }
        }

        // ---- PIN ----

        private string GetCurrentHostPin()
        {
            return isAgentMode ? HostConfig.LoadServicePin() : hostPin;
        }

        private bool IsPinAuthLockedOut(string key)
        {
            lock (pinAttemptLock)
            {
                PinBucketState state;
                return pinBuckets.TryGetValue(key, out state) && state.LockedUntilUtc > DateTime.UtcNow;
            }
        }

        /// <summary>Un successo azzera la chiave; ogni quinto fallimento la blocca per cinque minuti.</summary>
        private void RecordPinAuthResult(string key, bool ok)
        {
            lock (pinAttemptLock)
            {
                if (ok)
                {
                    pinBuckets.Remove(key);
                    return;
                }
                PinBucketState state;
                if (!pinBuckets.TryGetValue(key, out state))
                {
                    state = new PinBucketState();
                    pinBuckets[key] = state;
                }
                state.Failures++;
                if (state.Failures >= PinFailuresBeforeLockout)
                {
                    state.Failures = 0;
                    state.LockedUntilUtc = DateTime.UtcNow + PinLockoutDuration;
                }
            }
        }

        // ---- Prompt ----

        private bool TryBeginPromptGuard(out bool replacesSession)
        {
            lock (sessionLock)
            {
                replacesSession = isHosting;
                if (isPromptingAuth) return false;
                isPromptingAuth = true;
                promptStartedAtUtc = DateTime.UtcNow;
                return true;
            }
        }

        private void EndPromptGuard()
        {
            lock (sessionLock)
            {
                isPromptingAuth = false;
                promptStartedAtUtc = DateTime.MinValue;
            }
        }

        private const int PromptTimeoutSeconds = 30;

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSSendMessage(IntPtr hServer, int sessionId, string pTitle, int titleLength,
            string pMessage, int messageLength, int style, int timeout, out int pResponse, bool bWait);

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Chiede all'utente se consentire la connessione: nella finestra un dialogo Consenti /
        /// Rifiuta, nell'agente il messaggio di Windows nella sessione console attiva. Senza
        /// risposta entro il tempo limite, o dove il sistema non offre il messaggio, la risposta è no.
        /// </summary>
        private Task<bool> PromptUserForConnectionAsync(string text)
        {
            string title = "Richiesta di connessione - " + BelreNorServiceManager.GetInstalledAppDisplayName();
            string body = text + "\n\nConsentire il controllo di questo computer?";
            if (isAgentMode)
            {
                return Task.Run(() =>
                {
                    try
                    {
                        int response;
                        // MB_YESNO | MB_ICONQUESTION | MB_TOPMOST | MB_SETFOREGROUND; IDYES is 6.
                        return WTSSendMessage(IntPtr.Zero, WTSGetActiveConsoleSessionId(), title, title.Length * 2,
                            body, body.Length * 2, 0x4 | 0x20 | 0x40000 | 0x10000, PromptTimeoutSeconds, out response, true) && response == 6;
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            var answer = new TaskCompletionSource<bool>();
            try
            {
                BeginInvoke(new MethodInvoker(() => answer.TrySetResult(ShowConnectionPrompt(title, body))));
            }
            catch
            {
                answer.TrySetResult(false);
            }
            return answer.Task;
        }

        private static bool ShowConnectionPrompt(string title, string body)
        {
            using (var dialog = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, TopMost = true, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(380, 150) })
            using (var timer = new System.Windows.Forms.Timer { Interval = PromptTimeoutSeconds * 1000 })
            {
                var label = new Label { Text = body, Location = new Point(14, 12), Size = new Size(352, 88) };
                var allow = new Button { Text = "Consenti", DialogResult = DialogResult.Yes, Location = new Point(194, 108), Size = new Size(84, 30) };
                var refuse = new Button { Text = "Rifiuta", DialogResult = DialogResult.No, Location = new Point(284, 108), Size = new Size(84, 30) };
                dialog.Controls.AddRange(new Control[] { label, allow, refuse });
                dialog.AcceptButton = allow;
                dialog.CancelButton = refuse;
                ApplyAppIcon(dialog);
                timer.Tick += (s, e) => dialog.DialogResult = DialogResult.No;
                timer.Start();
                return dialog.ShowDialog() == DialogResult.Yes;
            }
        }

        // ---- Stato della sessione ----

        /// <summary>
        /// Fa della sessione indicata quella attiva; una sessione diversa già attiva riceve
        /// SESSION_REPLACED e viene chiusa.
        /// </summary>
        private void ClaimOrReplaceActiveSession(string token, string requesterId, SessionCipher cipher, bool pinAuthorized,
            TcpClient tcpClient, BinaryWriter tcpWriter, object tcpWriteLock, CancellationTokenSource streamCts)
        {
            TcpClient oldTcp = null;
            BinaryWriter oldWriter = null;
            object oldLock = null;
            SessionCipher oldCipher = null;
            string oldClientId = null;
            CancellationTokenSource oldCts = null;
            lock (sessionLock)
            {
                if (isHosting && activeSessionCipher != null && !ReferenceEquals(activeSessionCipher, cipher))
                {
                    oldTcp = activeTcpSessionClient;
                    oldWriter = activeTcpSessionWriter;
                    oldLock = activeTcpSessionWriteLock;
                    oldCipher = activeSessionCipher;
                    oldClientId = connectedClientId;
                    oldCts = activeTcpStreamCts;
                }
                isHosting = true;
                activeSessionToken = token;
                activeSessionCipher = cipher;
                activeSessionPinAuthorized = pinAuthorized;
                activeTcpSessionClient = tcpClient;
                activeTcpSessionWriter = tcpWriter;
                activeTcpSessionWriteLock = tcpWriteLock;
                activeTcpStreamCts = streamCts;
                connectedClientId = requesterId;
                Interlocked.Exchange(ref lastSessionActivityTicks, DateTime.UtcNow.Ticks);
                if (activeSessionMutex == null) activeSessionMutex = BelreNorServiceManager.CreateActiveSessionMutex();
            }
            if (oldCipher != null)
            {
                try { if (oldCts != null && !ReferenceEquals(oldCts, streamCts)) oldCts.Cancel(); } catch { }
                Forget(NotifyReplacedSessionAsync(oldTcp, oldWriter, oldLock, oldCipher, oldClientId));
            }
        }

        /// <summary>Torna allo stato pronto; va chiamato con sessionLock preso.</summary>
        private void ResetSessionStateUnlocked()
        {
            isHosting = false;
            activeSessionToken = "";
            activeSessionPinAuthorized = false;
            try { if (activeTcpStreamCts != null) activeTcpStreamCts.Cancel(); } catch { }
            try { if (activeTcpSessionClient != null) activeTcpSessionClient.Close(); } catch { }
            try { if (activeSessionCipher != null) activeSessionCipher.Dispose(); } catch { }
            activeTcpStreamCts = null;
            activeTcpSessionClient = null;
            activeTcpSessionWriter = null;
            activeTcpSessionWriteLock = null;
            activeSessionCipher = null;
            connectedClientId = "";
            hostClientSupportsFrameAck = false;
            MqttClient streamClient = activeMqttStreamClient;
            activeMqttStreamClient = null;
            if (streamClient != null && !ReferenceEquals(streamClient, mqttClient))
            {
                try { streamClient.Dispose(); } catch { }
            }
            if (activeSessionMutex != null)
            {
                try { activeSessionMutex.Dispose(); } catch { }
                activeSessionMutex = null;
            }
        }

        /// <summary>Azzera ciò che una sessione precedente ha negoziato (ack dei frame, file, appunti).</summary>
        private void ResetHostSessionFeatures()
        {
            hostClientSupportsFrameAck = false;
            hostClientSupportsBinaryChunks = false;
            hostClientSupportsDeflateChunks = false;
            Interlocked.Exchange(ref hostSentFrameSeq, 0);
            Interlocked.Exchange(ref hostAckedFrameSeq, 0);
            hostFileAbortRequested = false;
            hostLastAckToken = int.MinValue;
            Interlocked.Exchange(ref hostMaxContiguousDownloadAck, -1);
            hostLastSyncedClipText = "";
            hostLastSyncedClipFilesSig = "";
            forceFullFrameRefresh = true;
        }

        /// <summary>Chiude una sessione rimasta muta oltre StaleSessionTimeoutMs e torna pronto.</summary>
        private void ReclaimStaleSessionIfDead()
        {
            bool reclaimed = false;
            lock (sessionLock)
            {
                long last = Interlocked.Read(ref lastSessionActivityTicks);
                if (isHosting && (DateTime.UtcNow.Ticks - last) / TimeSpan.TicksPerMillisecond > StaleSessionTimeoutMs)
                {
                    ResetSessionStateUnlocked();
                    reclaimed = true;
                }
            }
            if (reclaimed) UpdateHostStatus("Stato: Pronto", Color.Green);
        }

        private string EffectiveVisibleId()
        {
            return myId ?? "";
        }

        /// <summary>IPv4 delle interfacce attive (non loopback), separati da virgola, per il passaggio in LAN.</summary>
        private static string GetCandidateLocalIPv4Csv()
        {
            var ips = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(info.Address)
                            && !ips.Contains(info.Address.ToString()))
                            ips.Add(info.Address.ToString());
                    }
                }
            }
            catch { }
            return string.Join(",", ips);
        }

        // ---- Membri dei trasporti e delle funzioni di sessione ----

        private static void AdvanceHostMaxInt(ref int target, int value)
        {
            int current;
            while ((current = Volatile.Read(ref target)) < value)
            {
                if (Interlocked.CompareExchange(ref target, value, current) == current) return;
            }
        }
    }
}
