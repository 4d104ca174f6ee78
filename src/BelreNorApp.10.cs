/*
 * Runs the host side of a LAN remote session on one accepted TCP socket. HandleTcpHostSession
 * reads a mode and a client ID, then checks the client in one of three ways: a PIN challenge, a
 * signed operator prompt, or a resume of the relay session the same client already holds. The
 * socket then claims the shared session and loops, decrypting framed packets, while
 * StreamScreenTcp sends the screen on a parallel task. Shared session fields are read and changed
 * under sessionLock. Every socket write goes through writeLock, so handshake replies, the accept
 * and video frames never interleave.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>Tempo massimo per ogni lettura dell'handshake LAN.</summary>
        private const int TcpHandshakeTimeoutMs = 15000;

        /// <summary>
        /// Starts the accept loop without awaiting it, so the caller returns at once; the token is
        /// passed on to the loop.
        /// </summary>
        private void StartTcpListener(CancellationToken token)
        {
            AcceptLoopAsync(token);
        }

        /// <summary>
        /// Sessione LAN su un socket accettato. L'handshake è fatto di stringhe con prefisso di
        /// lunghezza (BinaryWriter): modalità e ID del client, poi PIN (sfida e MAC come nel relay),
        /// PROMPT2 (firma del servizio di accesso per il canale "TCP") o RESUME (il client di una
        /// sessione relay dimostra token e chiavi e la sessione prosegue qui). Poi pacchetti
        /// cifrati incorniciati nei due sensi, fino alla chiusura del socket.
        /// </summary>
        private void HandleTcpHostSession(TcpClient client)
        {
            // These two drive the finally block. A claimed session is torn down through the shared
            // session state, while a cipher that was built but never claimed is disposed here.
            SessionCipher cipher = null;
            bool claimed = false;
            try
            {
                NetworkStream stream = client.GetStream();
                // Bounds each handshake read at 15 s, so a silent peer cannot hold the socket. It
                // is set back to 0 (no timeout) once the packet loop starts.
                client.ReceiveTimeout = TcpHandshakeTimeoutMs;
                // Both are created with leaveOpen true, so disposing them leaves the stream alone;
                // the socket is closed only in finally.
                var reader = new BinaryReader(stream, Encoding.UTF8, true);
                var writer = new BinaryWriter(stream, Encoding.UTF8, true);
                object writeLock = new object();
                // Its token is what StreamScreenTcp watches. The source itself is passed into the
                // session claim.
                var streamCts = new CancellationTokenSource();
                // Each reply is one length-prefixed string, written and flushed as a unit under
                // writeLock.
                Action<string> reply = text => { lock (writeLock) { writer.Write(text); writer.Flush(); } };

                string mode = ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes);
                string requesterId = ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes);
                // An unacceptable ID closes the socket with no reply at all.
                if (!IsSafePeerIdentifier(requesterId)) return;
                ReclaimStaleSessionIfDead();

                string acceptPrefix;
                if (mode == "RESUME")
                {
                    // RESUME sends its own RESUME_OK and claims the session itself. acceptPrefix
                    // therefore stays null, and no CONN_ACC message is written below.
                    cipher = ResumeRelaySessionOverTcp(requesterId, client, reader, writer, writeLock, streamCts, reply);
                    if (cipher == null) return;
                    claimed = true;
                    acceptPrefix = null;
                }
                else if (mode == "PIN")
                {
                    // Lockout is tracked per key; LAN attempts use "TCP:" plus the client ID.
                    string rateKey = "TCP:" + requesterId;
                    if (IsPinAuthLockedOut(rateKey))
                    {
                        reply("CONN_REJ:RATE_LIMITED");
                        return;
                    }
                    // The client's next string feeds the challenge. A null challenge drops the
                    // socket silently.
                    PendingChallenge ch = CreatePinChallenge(ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes));
                    if (ch == null) return;
                    reply("PIN_CHAL:" + myId + ":" + ch.Nonce + ":" + ch.HostPubHex);
                    string ackMac;
                    // The string after that is the PIN response. On success it yields the session
                    // cipher and the MAC that goes into the accept.
                    bool pinOk = TryAuthorizePin(ch, requesterId, ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes), out cipher, out ackMac);
                    // Recorded before replying, so the lockout check below already counts this
                    // failure.
                    RecordPinAuthResult(rateKey, pinOk);
                    if (!pinOk)
                    {
                        // Same pause and answers as the relay path.
                        Thread.Sleep(1500);
                        // If this failure pushed the key into lockout, the client is told
                        // RATE_LIMITED rather than BAD_PIN.
                        reply(IsPinAuthLockedOut(rateKey) ? "CONN_REJ:RATE_LIMITED" : "CONN_REJ:BAD_PIN");
                        return;
                    }
                    acceptPrefix = "CONN_ACC_E2E:" + myId + ":" + ackMac + ":";
                }
                else if (mode == "PROMPT2")
                {
                    // Three more strings follow: the client's public key hex, an operator token
                    // and its signature. The signature is checked for channel "TCP" before any
                    // prompt is shown.
                    string clientPubHex = ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes);
                    string operatorToken = ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes);
                    string operatorSignature = ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes);
                    if (!SessionCrypto.VerifyOperatorHandshake("TCP", myId, requesterId, clientPubHex, operatorToken, operatorSignature)) return;
                    // Blocks this thread until the prompt ends. A null result (refused or failed)
                    // closes the socket; Item2 and Item3 go into the accept text.
                    var prompt = RunConnectionPromptAsync(requesterId, clientPubHex, reply).GetAwaiter().GetResult();
                    if (prompt == null) return;
                    cipher = prompt.Item1;
                    acceptPrefix = "CONN_ACC_PROMPT:" + myId + ":" + prompt.Item2 + ":" + prompt.Item3 + ":";
                }
                else
                {
                    // Any other mode closes the socket without a reply.
                    return;
                }

                if (acceptPrefix != null)
                {
                    string token = SecurityHelper.GenerateRandomHex(16);
                    lock (writeLock)
                    {
                        // Claimed under the write lock, so nothing reaches the socket before the accept.
                        string payload = ClaimSessionAndEncryptAccept(token, requesterId, mode == "PIN", cipher, client, writer, writeLock, streamCts, "LAN");
                        // Set right after the claim, so if the write below throws, finally still
                        // resets the session.
                        claimed = true;
                        writer.Write(acceptPrefix + payload);
                        writer.Flush();
                    }
                }

                // The screen stream starts only after the accept or RESUME_OK has been flushed.
                Forget(Task.Run(() => StreamScreenTcp(client, writer, writeLock, cipher, streamCts.Token)));
                // No timeout from here on, since a session can sit idle between packets.
                client.ReceiveTimeout = 0;
                while (true)
                {
                    byte[] packet = SessionCipher.ReadFramedPacket(stream, SessionCipher.MaxFramedPacketBytes);
                    byte innerTag;
                    byte[] plain;
                    // A null frame or a packet that fails to decrypt ends the session.
                    if (packet == null || !cipher.TryDecrypt(packet, out innerTag, out plain)) break;
                    HandleSessionPacket(innerTag, plain, null, writer, writeLock, cipher);
                }
            }
            catch
            {
            }
            finally
            {
                // The status update waits until the lock is released and the socket is closed.
                bool reset = false;
                if (claimed)
                {
                    lock (sessionLock)
                    {
                        // Only this socket's own session ends here; a session that replaced it stays.
                        if (activeTcpSessionClient == client)
                        {
                            ResetSessionStateUnlocked();
                            reset = true;
                        }
                    }
                }
                else if (cipher != null)
                {
                    // A cipher from a handshake that never claimed a session belongs to no one
                    // else, so it is disposed here.
                    cipher.Dispose();
                }
                try { client.Close(); } catch { }
                if (reset) UpdateHostStatus("Stato: Pronto", Color.Green);
            }
        }

        /// <summary>
        /// Il client della sessione relay attiva risponde a RESUME_CHAL:nonce con token|nonce
        /// cifrato dalle chiavi della sessione (Base64); se torna, la sessione passa su questo
        /// socket con le stesse chiavi e lo stream relay si ferma.
        /// </summary>
        private SessionCipher ResumeRelaySessionOverTcp(string requesterId, TcpClient client, BinaryReader reader, BinaryWriter writer, object writeLock,
            CancellationTokenSource streamCts, Action<string> reply)
        {
            // The relay session's cipher and token are taken as a snapshot under the lock, then
            // used outside it for the challenge round trip.
            SessionCipher relayCipher;
            string relayToken;
            lock (sessionLock)
            {
                // Resume needs all of these: the host is hosting, no LAN socket is attached yet, a
                // relay session cipher exists, and the requester is that session's client.
                if (!isHosting || activeTcpSessionClient != null || activeSessionCipher == null || connectedClientId != requesterId) return null;
                relayCipher = activeSessionCipher;
                relayToken = activeSessionToken;
            }
            string nonce = SecurityHelper.GenerateRandomHex(16);
            reply("RESUME_CHAL:" + nonce);
            // The proof is Base64 of a packet encrypted with the relay cipher. Bad Base64 throws,
            // and the caller's catch then closes the socket.
            byte[] proof = Convert.FromBase64String(ReadBoundedHandshakeString(reader, MaxHandshakeStringBytes));
            byte innerTag;
            byte[] plain;
            // The plaintext must equal token|nonce, compared in constant time. A fresh nonce means
            // a proof captured earlier does not match.
            if (!relayCipher.TryDecrypt(proof, out innerTag, out plain)
                || !SecurityHelper.ConstantTimeEquals(Encoding.UTF8.GetString(plain), relayToken + "|" + nonce)) return null;
            lock (sessionLock)
            {
                // Checks again after the unlocked round trip. If the session's cipher changed, or
                // another socket claimed the session meanwhile, the resume is abandoned.
                if (!ReferenceEquals(activeSessionCipher, relayCipher) || activeTcpSessionClient != null) return null;
                // Keeps the relay token, cipher and PIN flag, but binds the session to this socket
                // and writer.
                ClaimOrReplaceActiveSession(relayToken, requesterId, relayCipher, activeSessionPinAuthorized, client, writer, writeLock, streamCts);
            }
            // Sent only after the claim, so the client switches over once this socket already owns
            // the session.
            reply("RESUME_OK");
            UpdateHostStatus("Stato: Sessione attiva (LAN - " + FormatId(requesterId) + ")", Color.OrangeRed);
            return relayCipher;
        }
    }
}
