/*
 * Keeps the host's MQTT signaling link alive and handles the connection requests that arrive over
 * it. The reconnect loop builds a new client each round, subscribes to the host topic, then waits
 * until the client disconnects or cancellation fires, and backs off with a jittered delay before
 * the next round. Connect requests are split on colons and sent either to PIN authorization, which
 * uses up a one-shot pending challenge, or to a user prompt with ECDH key agreement and a
 * verification code. Both paths end in AcceptConnection. A replaced session is sent
 * SESSION_REPLACED on its old channel before its socket and cipher are released, and frame sending
 * can wait until enough frames are acknowledged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Timers;
using System.ServiceProcess;
using System.Security.Cryptography;

using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Configuration.Install;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        private async Task ConnectAndMaintainMqttHostAsync(CancellationToken token)
        {
            // Counts consecutive failed rounds and sets the backoff length. It only drops back to
            // zero after a connection that lasted at least 30 seconds.
            int failures = 0;
            while (!token.IsCancellationRequested)
            {
                // Cleared at the start of every round so a flag from the previous client never
                // outlives it.
                hostMqttSubscribed = false;
                long connectedTicks = 0;
                // Completed by either the Disconnected event or the cancellation registration
                // below. Awaiting it keeps the round open for as long as the client stays
                // connected.
                TaskCompletionSource<bool> disconnectTcs = new TaskCompletionSource<bool>();
                // The random hex suffix gives each reconnect a client id of its own, instead of
                // reusing the previous one.
                MqttClient client = new MqttClient("rdh-" + myId + "-" + SecurityHelper.GenerateRandomHex(2))
                {
                    IdleSignalingMode = true
                };
                // Published to the shared field so other senders, such as
                // NotifyReplacedSessionAsync, use the live client.
                mqttClient = client;
                client.Disconnected += delegate
                {
                    // TrySetResult inside a catch means a second disconnect event, or one that
                    // comes after cancellation, does nothing.
                    try { disconnectTcs.TrySetResult(true); } catch { }
                };
                client.MessageReceived += HandleMessage;
                try
                {
                    try
                    {
                        if (!isHosting) UpdateHostStatus("Stato: Registrazione server...", Color.DarkGray);
                        await client.ConnectWithFailoverAsync(token).ConfigureAwait(false);
                        string subtopic = "belrenor/room/" + myId + "/host";
                        await client.SubscribeAsync(subtopic).ConfigureAwait(false);
                        hostMqttSubscribed = true;
                        // Connect time, used after the round ends to decide whether the failure
                        // count is reset.
                        connectedTicks = DateTime.UtcNow.Ticks;
                        if (isAgentMode)
                        {
                            // The agent state records whether a non-empty service PIN is stored.
                            bool agentPinOk = !string.IsNullOrEmpty(HostConfig.LoadServicePin());
                            BelreNorServiceManager.WriteAgentState(myId, true, isHosting, agentPinOk);
                        }
                        if (!isHosting)
                            UpdateHostStatus("Stato: Pronto", Color.Green);
                        // The registration is disposed once the wait ends, so cancellation
                        // callbacks do not pile up across rounds.
                        using (token.Register(delegate { try { disconnectTcs.TrySetResult(true); } catch { } }))
                            await disconnectTcs.Task.ConfigureAwait(false);
                    }
                    catch (MqttBrokerAuthRejectedException)
                    {
                        hostMqttSubscribed = false;
                        UpdateHostStatus("Accesso server rifiutato: versione BelreNor non autorizzata.", Color.DarkRed);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure falls through to the backoff below. The status line is
                        // only touched when not hosting and not shutting down.
                        hostMqttSubscribed = false;
                        if (!isHosting && !token.IsCancellationRequested)
                            UpdateHostStatus("Server offline (LAN attiva, riconnessione...): " + ex.Message, Color.DarkOrange);
                    }
                }
                finally
                {
                    // Runs on every exit from the round, including the break above, so the client
                    // is always disposed.
                    hostMqttSubscribed = false;
                    try { client.Dispose(); } catch { }
                }
                if (token.IsCancellationRequested)
                    break;

                // 30 × 1000 × TicksPerMillisecond is 30 seconds in ticks. For example, a link that
                // stayed up 45 seconds resets failures to 0, so the increment below makes it 1 and
                // the delay starts again from the first step.
                if (connectedTicks > 0 && (DateTime.UtcNow.Ticks - connectedTicks) >= (30L * 1000L * TimeSpan.TicksPerMillisecond))
                    failures = 0;

                failures++;
                int delayMs = ComputeJitteredReconnectDelayMs(failures);

                if (!isHosting)
                    UpdateHostStatus("Stato: Riconnessione al server in corso...", Color.DarkOrange);

                try
                {
                    // Only long delays in agent mode are split. A delay of 5000 ms becomes a fixed
                    // 1800 ms sleep, then the remaining 3200 ms go to WaitAgentLoopOrWakeAsync.
                    // Delays of 2200 ms or less are slept in one piece.
                    if (isAgentMode && agentWakeEvent != null && delayMs > 2200)
                    {
                        await Task.Delay(1800, token).ConfigureAwait(false);
                        await WaitAgentLoopOrWakeAsync(delayMs - 1800, token).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Delay(delayMs, token).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // A cancelled Task.Delay throws, so any exception here ends the loop rather
                    // than starting another round.
                    break;
                }
            }
        }

        private async Task NotifyReplacedSessionAsync(TcpClient oldTcpClient, BinaryWriter oldTcpWriter, object oldTcpLock, SessionCipher oldCipher, string oldMqttClientId)
        {
            try
            {
                // Without the old cipher nothing can be encrypted. The finally block still closes
                // the old TCP client.
                if (oldCipher == null)
                    return;
                // TCP is preferred when both a writer and its lock exist. Holding the same lock as
                // the other writers keeps this frame from interleaving with theirs, and MQTT is
                // then not tried.
                if (oldTcpWriter != null && oldTcpLock != null)
                {
                    lock (oldTcpLock)
                    {
                        byte[] packet = oldCipher.EncryptString(1, "SESSION_REPLACED");
                        SessionCipher.WriteFramedPacket(oldTcpWriter.BaseStream, packet);
                        oldTcpWriter.Flush();
                    }
                    return;
                }
                if (string.IsNullOrEmpty(oldMqttClientId))
                    return;
                // Takes a snapshot of the field so a reconnect that swaps or clears the client
                // cannot change it between the null check and the publish.
                MqttClient mqttClientLocal = mqttClient;
                if (mqttClientLocal == null)
                    return;
                // Published on the old peer's client topic and encrypted with its own cipher, so
                // only that peer can read it.
                await mqttClientLocal.PublishEncryptedStringAsync("belrenor/room/" + oldMqttClientId + "/client", oldCipher, 1, "SESSION_REPLACED").ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // Cleanup runs whether or not the notice was sent. Each step has its own try,
                    // so a failed close does not stop the cipher from being disposed.
                    if (oldTcpClient != null)
                        oldTcpClient.Close();
                }
                catch
                {
                }
                try
                {
                    if (oldCipher != null)
                        oldCipher.Dispose();
                }
                catch
                {
                }
            }
        }

        private async Task HandleMqttConnectRequestAsync(string msg)
        {
            // Expects at least four colon-separated fields, the requester id in the second field
            // and the mode in the third, for example "<tag>:123456789:PIN:<mac>". Any field after
            // the third cannot itself contain a colon.
            string[] parts = msg.Split(new char[] { ':' });
            if (parts.Length < 4)
                return;
            string requesterId = parts[1].Trim();
            string mode = parts[2].Trim();
            // An id that fails the nine-digit check is dropped silently, before it can be used to
            // build a reply topic.
            if (!IsStrictNineDigitId(requesterId))
                return;
            string replyTopic = "belrenor/room/" + requesterId + "/client";
            ReclaimStaleSessionIfDead();

            if (mode == "PIN")
            {
                // Lockout is tracked per requester id, with a prefix that marks the MQTT path.
                string rateKey = "MQTT:" + requesterId;
                if (IsPinAuthLockedOut(rateKey))
                {
                    SendMqttMessage(replyTopic, "CONN_REJ:RATE_LIMITED");
                    return;
                }
                string providedMac = parts[3].Trim();
                PendingChallenge ch = null;
                // The challenge is removed whether or not it has expired, so each challenge can be
                // tried only once. An expired challenge has its shared secret wiped, and no
                // challenge at all ends with no reply.
                lock (challengeLock)
                {
                    PendingChallenge pending;
                    if (pendingChallenges.TryGetValue(requesterId, out pending))
                    {
                        pendingChallenges.Remove(requesterId);
                        if (pending.ExpiresUtc >= DateTime.UtcNow)
                            ch = pending;
                        else if (pending.SharedSecret != null)
                            Array.Clear(pending.SharedSecret, 0, pending.SharedSecret.Length);
                    }
                }
                if (ch == null)
                    return;

                SessionCipher cipher;
                string ackMac;
                bool pinOk = TryAuthorizePin(ch, requesterId, providedMac, out cipher, out ackMac);
                // The result is recorded before the reply is chosen. This lets the failure that
                // reaches the lockout threshold report RATE_LIMITED instead of BAD_PIN.
                RecordPinAuthResult(rateKey, pinOk);
                if (!pinOk)
                {
                    // Every wrong PIN costs the sender a 1.5-second wait before the reject goes
                    // out.
                    await Task.Delay(1500);
                    string rejectMessage = IsPinAuthLockedOut(rateKey) ? "CONN_REJ:RATE_LIMITED" : "CONN_REJ:BAD_PIN";
                    SendMqttMessage(replyTopic, rejectMessage);
                    return;
                }
                // The true flag and the ack MAC mark the PIN path. The nonce and host-key
                // arguments are null because the challenge already carried them.
                AcceptConnection(requesterId, true, cipher, ackMac, null, null);
            }
            else if (mode == "PROMPT2")
            {
                // PROMPT2 needs three more fields: the client public key, an operator token and a
                // signature. A failed operator verification gets no reply.
                if (parts.Length < 6)
                    return;
                string clientPubHex = parts[3].Trim();
                string operatorToken = parts[4].Trim();
                string operatorSignature = parts[5].Trim();
                if (!SessionCrypto.VerifyOperatorHandshake("MQTT", myId, requesterId, clientPubHex, operatorToken, operatorSignature))
                    return;
                // The reply callback publishes every prompt message on the requester's client
                // topic.
                Tuple<SessionCipher, string, string> prompt = await RunConnectionPromptAsync(requesterId, clientPubHex, text => SendMqttMessage(replyTopic, text));
                if (prompt == null)
                    return;
                // Item2 is the nonce and Item3 is the host public key, both produced during the
                // prompt.
                AcceptConnection(requesterId, false, prompt.Item1, null, prompt.Item2, prompt.Item3);
            }
        }

        /// <summary>
        /// Checks the client's PIN MAC against the live challenge (or, in agent mode or elevated,
        /// against the elevation ticket) and builds the session cipher and ack MAC when it matches.
        /// </summary>
        private bool TryAuthorizePin(PendingChallenge ch, string requesterId, string providedMac, out SessionCipher cipher, out string ackMac)
        {
            bool pinOk = false;
            cipher = null;
            ackMac = "";
            // Read once, so both the direct comparison and the cipher use the same PIN value.
            string currentPin = GetCurrentHostPin();
            try
            {
                // A challenge without a shared secret can never authorize, and the method returns
                // false.
                if (ch.SharedSecret != null)
                {
                    string matchedPin = "";
                    if (!string.IsNullOrEmpty(currentPin))
                    {
                        string expectedMac = SessionCrypto.ComputeClientPinMac(currentPin, myId, requesterId, ch.Nonce, ch.ClientPubHex, ch.HostPubHex);
                        if (SecurityHelper.ConstantTimeEquals(providedMac, expectedMac))
                        {
                            pinOk = true;
                            matchedPin = currentPin;
                        }
                    }
                    // Elevation tickets are only tried after the current PIN has failed, and only
                    // in agent mode or when running as administrator. A matching ticket is
                    // consumed, so it works once.
                    if (!pinOk && (isAgentMode || IsRunAsAdmin()))
                    {
                        string ticket;
                        if (HostConfig.TryMatchAndConsumeElevationTicket(
                            candidate => SecurityHelper.ConstantTimeEquals(providedMac, SessionCrypto.ComputeClientPinMac(candidate, myId, requesterId, ch.Nonce, ch.ClientPubHex, ch.HostPubHex)),
                            out ticket))
                        {
                            pinOk = true;
                            matchedPin = ticket;
                        }
                    }
                    if (pinOk)
                    {
                        // The PIN that actually matched, either the current one or the ticket, is
                        // bound into both the cipher and the host's ack MAC.
                        cipher = SessionCipher.Create(true, ch.SharedSecret, ch.Nonce, ch.ClientPubHex, ch.HostPubHex, matchedPin);
                        ackMac = SessionCrypto.ComputeHostPinAckMac(matchedPin, myId, requesterId, ch.Nonce, ch.ClientPubHex, ch.HostPubHex);
                    }
                }
            }
            finally
            {
                // The challenge secret is wiped on every outcome, match or not, after the cipher
                // has been built from it.
                if (ch.SharedSecret != null)
                    Array.Clear(ch.SharedSecret, 0, ch.SharedSecret.Length);
            }
            return pinOk;
        }

        /// <summary>
        /// Asks the user about a PROMPT2 request and answers through <paramref name="reply"/>;
        /// gives the session cipher, nonce and host key when allowed, null otherwise.
        /// </summary>
        private async Task<Tuple<SessionCipher, string, string>> RunConnectionPromptAsync(string requesterId, string clientPubHex, Action<string> reply)
        {
            byte[] clientPub = SessionCrypto.HexToBytes(clientPubHex);
            // The client key must decode to exactly 72 bytes. Anything else is dropped with no
            // reply.
            if (clientPub == null || clientPub.Length != 72)
                return null;
            // In agent mode, while the secure or login desktop is shown, prompting is refused and
            // the client is told a PIN is required.
            if (isAgentMode && DesktopHelper.IsSecureOrLoginDesktopActive())
            {
                reply("CONN_REJ:LOCKED_PIN_REQUIRED");
                return null;
            }
            bool replacesSession;
            // The guard is acquired before any key work. From here on, the finally block releases
            // it on every path.
            if (!TryBeginPromptGuard(out replacesSession))
            {
                reply("CONN_REJ:BUSY");
                return null;
            }
            string hostPubHex = "";
            string nonce = "";
            SessionCipher cipher = null;
            byte[] sharedSecret = null;
            try
            {
                try
                {
                    // The host key pair exists only for this request and is disposed once the
                    // shared secret has been derived.
                    using (EcdhKeyPair keyPair = new EcdhKeyPair())
                    {
                        hostPubHex = keyPair.PublicHex;
                        sharedSecret = keyPair.DeriveSharedSecret(clientPubHex);
                    }
                }
                catch
                {
                    reply("CONN_REJ:AUTH_REQUIRED");
                    return null;
                }
                nonce = SecurityHelper.GenerateRandomHex(16);
                // The verification code is derived from both public keys, so the user can compare
                // it with the code the remote side shows.
                string sasCode = SessionCrypto.ComputePromptSasCode(clientPubHex, hostPubHex);
                // PROMPT_INFO goes out before the user is asked, so the remote side has the nonce
                // and host key to compute the same code while the prompt is open.
                reply("PROMPT_INFO:" + myId + ":" + nonce + ":" + hostPubHex);
                string promptText = "ID remoto " + FormatId(requesterId) + "\nCodice di verifica: " + sasCode;
                if (replacesSession)
                    promptText += " — sostituirà la sessione precedente";
                bool accepted = await PromptUserForConnectionAsync(promptText);
                if (!accepted)
                {
                    reply("CONN_REJ:DECLINED");
                    return null;
                }
                // The prompt path builds the cipher with an empty PIN.
                cipher = SessionCipher.Create(true, sharedSecret, nonce, clientPubHex, hostPubHex, "");
            }
            finally
            {
                // Wipes the shared secret and releases the prompt guard whether the user accepted,
                // declined or derivation failed.
                if (sharedSecret != null)
                    Array.Clear(sharedSecret, 0, sharedSecret.Length);
                EndPromptGuard();
            }
            return Tuple.Create(cipher, nonce, hostPubHex);
        }

        private async Task WaitForHostFrameAckWindowAsync(int maxInFlight, int timeoutMs, Func<bool> canContinue)
        {
            // When the client does not support frame acks, sending is never throttled.
            if (!hostClientSupportsFrameAck)
                return;
            // CompareExchange with equal values is used as an atomic read of the counter.
            int sent = Interlocked.CompareExchange(ref hostSentFrameSeq, 0, 0);
            int acked = Interlocked.CompareExchange(ref hostAckedFrameSeq, 0, 0);
            // For example, with maxInFlight 3 and 10 frames sent, 8 acknowledged leaves 2 in
            // flight and returns at once, while 7 acknowledged leaves 3 in flight and waits.
            if (sent - acked < maxInFlight)
                return;
            // The blocking wait runs on a pool thread, so the caller's thread is not held while
            // frames are in flight.
            await Task.Run(() =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (hostClientSupportsFrameAck && canContinue())
                {
                    int sentNow = Interlocked.CompareExchange(ref hostSentFrameSeq, 0, 0);
                    int ackedNow = Interlocked.CompareExchange(ref hostAckedFrameSeq, 0, 0);
                    if (sentNow - ackedNow < maxInFlight)
                    {
                        return;
                    }
                    // On timeout the acked counter is moved up to the sent count, which opens the
                    // window so the next call does not wait straight away.
                    int remainingMs = timeoutMs - (int)stopwatch.ElapsedMilliseconds;
                    if (remainingMs <= 0)
                    {
                        // Non far morire la sessione per timeout ACK — prosegui senza backpressure forzata.
                        AdvanceHostMaxInt(ref hostAckedFrameSeq, sentNow);
                        return;
                    }
                    // Waits in slices of at most 25 ms, so canContinue and the ack-support flag
                    // are checked again even when no ack event arrives.
                    hostFrameAckEvent.WaitOne(Math.Min(remainingMs, 25));
                }
            }).ConfigureAwait(false);
        }
    }
}
