/*
 * Runs the background side of the host: a supervision loop that decides every couple of seconds
 * whether the agent's MQTT link stays up, a delayed tray-icon promotion, and the streaming of
 * clipboard file data to a connected client. It also does a short clipboard re-poll after a copy
 * burst and a TCP accept loop that rebinds with backoff. Most methods read the current session
 * (isHosting, activeSessionCipher, activeTcpSessionWriter and its write lock) under sessionLock.
 * Outgoing clipboard streams are tracked per stream id under hostClipFileLock.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BelreNor
{
    public partial class BelreNorApp : System.Windows.Forms.Form
    {

        /// <summary>
        /// Loops until cancelled, waiting about 2000 ms between passes unless woken early. Any
        /// exception in a pass ends the loop for good, because the catch breaks out.
        /// </summary>
        async Task AgentCoreLoop(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    ReclaimStaleSessionIfDead();
                    bool myConfigured = !string.IsNullOrEmpty(HostConfig.LoadServicePin());
                    bool agentThreadInstalled = BelreNorServiceManager.IsPermanentUnattendedInstalled();
                    bool guiWindowVis = BelreNorServiceManager.IsGuiWindowVisibleOnMutex(agentGuiVisAnchorMutex);
                    bool sessionReserved;
                    lock (sessionLock) { sessionReserved = isHosting || isPromptingAuth; }

                    const double kAgentMqttToolsAnchorSec = 60.0;
                    long nowUtcTicks = DateTime.UtcNow.Ticks;
                    // The demand timestamp is refreshed whenever any of the four conditions holds.
                    // Once all are false, the timestamp stops moving and dtSec grows from that
                    // moment.
                    if (myConfigured || !agentThreadInstalled || guiWindowVis || sessionReserved) {
                        Interlocked.Exchange(ref lastAgentMqttDemandTicksUtc, nowUtcTicks);
                    }
                    long lastDemandTicks = Interlocked.Read(ref lastAgentMqttDemandTicksUtc);
                    // Ticks are 100 ns, so dividing by 1e7 gives seconds; a demand recorded
                    // 150,000,000 ticks ago gives dtSec = 15. With no demand ever recorded, dtSec
                    // is 70, which is past the 60-second constant.
                    double dtSec = lastDemandTicks > 0L ? (nowUtcTicks - lastDemandTicks) / 1e7 : (kAgentMqttToolsAnchorSec + 10.0);
                    if (ShouldKeepAgentMqttOnlinePure(myConfigured, agentThreadInstalled, guiWindowVis, sessionReserved, dtSec)) {
                        EnsureAgentMqttRunning();
                    } else {
                        PauseAgentMqttIfRunning();
                    }

                    // Agent state is written on every pass, whether MQTT was kept running or
                    // paused.
                    BelreNorServiceManager.WriteAgentState(myId, hostMqttSubscribed, isHosting, myConfigured);
                    await WaitAgentLoopOrWakeAsync(2000, token).ConfigureAwait(false);
                } catch { break; }
            }
        }

        /// <summary>
        /// Makes two attempts, 650 ms and then a further 1800 ms after start. Exceptions, including
        /// cancellation of appCts, are swallowed so both failures and shutdown end quietly.
        /// </summary>
        async Task PromoteTrayIconNextToClockThenRetryIfNeededAsync(CancellationToken token) {
            // Без этого задержки пробуем только после старта очереди сразу — explorer часто ещё не перезапущен и GetLastError уже 1460.
            try {
                await Task.Delay(650, appCts.Token).ConfigureAwait(false);
                BelreNorServiceManager.PromoteTrayIconNextToClock();
                await Task.Delay(1800, appCts.Token).ConfigureAwait(false);
                BelreNorServiceManager.PromoteTrayIconNextToClock();
            } catch { }
        }

        async Task StreamHostVirtualClipboardFileAsync(
            int streamId,
            ClipManifestEntry entry,
            long startOffset,
            BinaryWriter tcpWriter,
            object tcpLock,
            SessionCipher cipher,
            CancellationToken ct) {
            // The new state is registered before streaming starts. Any earlier stream under the
            // same id is taken out of the map inside the lock and disposed after the lock is
            // released.
            var cancelT = new OutgoingVirtualStreamState(streamId);
            OutgoingVirtualStreamState prev = null;
            lock (hostClipFileLock) {
                if (activeHostVStreamSends.TryGetValue(streamId, out prev))
                    activeHostVStreamSends.Remove(streamId);
                activeHostVStreamSends[streamId] = cancelT;
            }

            if (prev != null) prev.Dispose();
            try {
                try {
                    await ClipboardFileSync.StreamSingleEntryPipelinedAsync(
                        entry,
                        startOffset,
                        cancelT,
                        fn => ClipboardFileUiDispatcher.Post(fn),
                        cmd => {
                            SendToClient(cmd, tcpWriter, tcpLock, cipher);
                            // Control commands go out synchronously, and the pipeline is handed an
                            // already-completed true.
                            return Task.FromResult(true);
                        },
                        (sid, seqIdx, data, len, isComp) =>
                            SendHostClipBinaryChunkAsync(sid, seqIdx, data, len, isComp, tcpWriter, tcpLock, cipher),
                        null).ConfigureAwait(false);
                } catch { }
            } finally {
                lock (hostClipFileLock) {
                    // The entry is removed only if it is still this call's state. A newer stream
                    // that replaced the same id stays registered.
                    if (activeHostVStreamSends.TryGetValue(streamId, out var cur) && ReferenceEquals(cur, cancelT))
                        activeHostVStreamSends.Remove(streamId);
                }
                cancelT.Dispose();
            }
        }

        async Task SendHostClipBinaryChunkAsync(
            int transferId,
            int seq,
            byte[] data,
            int count,
            bool isCompressed,
            BinaryWriter tcpWriter,
            object tcpLock,
            SessionCipher cipher) {
            // Invalid input is dropped silently: no cipher, no data, or a count outside
            // 0..data.Length.
            if (cipher == null || data == null || count < 0 || count > data.Length)
                return;
            var tw = tcpWriter;
            var tl = tcpLock;
            string clientId = "";
            // With no writer passed in, the call falls back to the live session, but only while
            // still hosting with this same cipher. Chunks belonging to an ended or replaced
            // session are discarded.
            if (tw == null || tl == null) {
                lock (sessionLock) {
                    if (!isHosting || !ReferenceEquals(activeSessionCipher, cipher))
                        return;
                    // A TCP writer is preferred. The client id is captured only when no TCP writer
                    // exists, for the MQTT path below.
                    if (activeTcpSessionWriter != null && activeTcpSessionWriteLock != null) {
                        tw = activeTcpSessionWriter;
                        tl = activeTcpSessionWriteLock;
                    }
                    else
                        clientId = connectedClientId;
                }
            }

            if (tw != null && tl != null) {
                var pl = ClipboardFileSync.PackChunkWirePayload("", transferId, seq, data, 0, count, isCompressed);
                // Encryption and framed write happen under the connection's write lock, so this
                // packet cannot interleave with other writers on the same stream.
                lock (tl) {
                    var buf = cipher.Encrypt(4, pl, 0, pl.Length);
                    SessionCipher.WriteFramedPacket(tw.BaseStream, buf);
                    tw.Flush();
                }
                return;
            }

            if (string.IsNullOrEmpty(clientId))
                return;
            // The MQTT fallback publishes to the client's room topic.
            var topic = "belrenor/room/" + clientId + "/client";
            byte[] pay = ClipboardFileSync.PackChunkWirePayload("", transferId, seq, data, 0, count, isCompressed);
            var mqS = activeMqttStreamClient;
            // The stream client is used when it is connected; otherwise the main mqttClient is
            // used. If both are null, nothing is sent.
            var mqF = (mqS != null && mqS.IsConnected) ? mqS : mqttClient;
            var m = mqF;
            if (m != null)
                await m.PublishEncryptedAsync(topic, cipher, 4, pay, 0, pay.Length).ConfigureAwait(false);
        }

        async Task PollClipboardAfterCopyBurstAsync() {
            // После GetDataContainingFiles+CountFilePayloadBytes: одна петля очереди MQTT/TCP (как раньше — без повторного DoEvents и без тяжёлого CF_HDROP), затем poll.
            try {
                // Polls twice: 85 ms after start, then 190 ms later, about 275 ms in total. It
                // stops early if auto-clip is off, the app is cancelling, or no hosting session
                // with a cipher exists.
                foreach (int ms in new[] { 85, 190 }) {
                    await Task.Delay(ms).ConfigureAwait(false);
                    if (!IsAnyHostAutoClipEnabled || appCts.IsCancellationRequested) break;
                    BinaryWriter pw; object pl; SessionCipher pc;
                    lock (sessionLock) {
                        if (!isHosting || activeSessionCipher == null) break;
                        pw = activeTcpSessionWriter; pl = activeTcpSessionWriteLock; pc = activeSessionCipher;
                    }

                    // Нельзя делать тяжёлый Winlogon→desktop Invoke в fast-poll: 두 Join подряд на MQTT = зависание до минуты.
                    PollAndSendHostClipboardIfChanged(pw, pl, pc);
                }
            }
            catch { }
            finally {
                // The scheduled flag is cleared on every exit path, including breaks and
                // exceptions.
                Interlocked.Exchange(ref fastHostClipPollScheduled, 0);
            }
        }

        /// <summary>
        /// Keeps a listener on TcpPort for the life of the token and appCts. Both bind failures and
        /// accept failures land in the catch, which stops the listener and starts a fresh bind.
        /// </summary>
        async void AcceptLoopAsync(CancellationToken token) {
            int bindFailures = 0;
            while (!token.IsCancellationRequested && !appCts.IsCancellationRequested) {
                TcpListener li = null;
                try {
                    li = new TcpListener(System.Net.IPAddress.Any, TcpPort);
                    li.Start();
                    tcpListener = li;
                    bindFailures = 0;
                    while (!token.IsCancellationRequested && !appCts.IsCancellationRequested) {
                        // Each accepted client is handled on the thread pool without being
                        // awaited, so the accept loop returns at once to the next connection.
                        var client = await li.AcceptTcpClientAsync().ConfigureAwait(false);
                        MqttClient.ConfigureLowLatencySocket(client, 131072);
                        Forget(Task.Run(() => HandleTcpHostSession(client)));
                    }
                }
                catch {
                    try { if (li != null) li.Stop(); } catch { }
                }

                if (token.IsCancellationRequested || appCts.IsCancellationRequested) break;
                bindFailures++;
                // The failure count resets after every successful Start. Up to ten consecutive
                // failures wait 250 ms each; the eleventh and later wait 2000 ms.
                int bindBackoffMs = bindFailures <= 10 ? 250 : 2000;
                try { await Task.Delay(bindBackoffMs, token).ConfigureAwait(false); } catch { break; }
            }
        }

    }
}
