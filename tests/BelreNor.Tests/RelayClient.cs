/*
 * Plays a remote operator over the MQTT broker: it publishes plain or encrypted strings to a
 * host's room topic and collects everything arriving on its own client topic in a blocking inbox.
 * ConnectWithPin runs the challenge exchange, checks the host's acknowledgement MAC and builds
 * Cipher. Token, SendSession and the packet readers depend on that, so they are used only after a
 * successful ConnectWithPin.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace BelreNor.Tests
{
    /// <summary>A relay client made from the program's own classes, as a remote operator's would be.</summary>
    internal sealed class RelayClient : IDisposable
    {
        static int counter;
        /// <summary>
        /// For example, the first instance with a tick remainder of 123 gets 500000000 + 7919 + 123
        /// = 500008042; counter steps of 7919 are larger than the remainder's whole spread, so
        /// instances in one process get different ids.
        /// </summary>
        public readonly string Id = (500000000 + Interlocked.Increment(ref counter) * 7919 + Environment.TickCount % 1000).ToString();
        public readonly EcdhKeyPair Keys = new EcdhKeyPair();
        public readonly MqttClient Mqtt;
        public SessionCipher Cipher;
        public string[] Accept;
        /// <summary>
        /// The MQTT receive handler fills the inbox and NextRaw drains it, so messages that arrive
        /// before anyone reads are kept.
        /// </summary>
        readonly BlockingCollection<byte[]> inbox = new BlockingCollection<byte[]>();

        public RelayClient()
        {
            Mqtt = new MqttClient("test-" + Id);
            Mqtt.MessageReceived += (topic, payload) => inbox.Add(payload);
            // The constructor waits for the connection and the subscription, so no reply published
            // to the client topic is missed.
            Mqtt.ConnectWithFailoverAsync().Wait();
            Mqtt.SubscribeAsync("belrenor/room/" + Id + "/client").Wait();
        }

        /// <summary>
        /// Valid only once ConnectWithPin has filled Accept.
        /// </summary>
        public string Token { get { return Accept[3]; } }

        public void Send(string hostId, string text)
        {
            // Sends plain text, which the handshake uses before any cipher exists.
            Mqtt.PublishAsync("belrenor/room/" + hostId + "/host", Encoding.UTF8.GetBytes(text)).Wait();
        }

        /// <summary>A session command, encrypted and carrying the session token.</summary>
        public void SendSession(string hostId, string command)
        {
            // The token prefix ties the command to this session, and tag 1 marks it as text.
            Mqtt.PublishEncryptedStringAsync("belrenor/room/" + hostId + "/host", Cipher, 1, Token + "|" + command).Wait();
        }

        public byte[] NextRaw(int timeoutMs)
        {
            byte[] payload;
            return inbox.TryTake(out payload, timeoutMs) ? payload : null;
        }

        public string NextText(int timeoutMs)
        {
            byte[] payload = NextRaw(timeoutMs);
            return payload == null ? null : Encoding.UTF8.GetString(payload);
        }

        /// <summary>The next text packet (tag 1) the client's cipher opens, as tag and text; frames are skipped.</summary>
        public string NextSession(int timeoutMs, SessionCipher cipher = null)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            byte tag;
            byte[] plain;
            // The remaining time is recomputed on each pass, so the whole call stays within
            // timeoutMs.
            while ((plain = NextPacket((int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds), out tag, cipher)) != null)
                if (tag != BelreNorProtocol.VideoFrameTag) return tag + ":" + Encoding.UTF8.GetString(plain);
            return null;
        }

        public byte[] NextPacket(int timeoutMs, out byte tag, SessionCipher cipher = null)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            tag = 0;
            while (DateTime.UtcNow < end)
            {
                // Polls in 100 ms slices; a payload the cipher cannot open, such as a plain
                // handshake string, is dropped and the wait goes on.
                byte[] payload = NextRaw(100), plain;
                // When cipher is given, it is used instead of the client's own Cipher.
                if (payload != null && (cipher ?? Cipher).TryDecrypt(payload, out tag, out plain)) return plain;
            }
            return null;
        }

        /// <summary>Challenge, PIN MAC and answer; on CONN_ACC_E2E checks the ack MAC and opens the payload.</summary>
        public string ConnectWithPin(string hostId, string pin)
        {
            Send(hostId, "CHAL_REQ:" + Id + ":" + Keys.PublicHex);
            // A challenge has the form PIN_CHAL with the nonce in field 2 and the host public key
            // in field 3; any other answer is returned as it is.
            string[] chal = NextText(5000).Split(':');
            if (chal[0] != "PIN_CHAL") return string.Join(":", chal);
            string nonce = chal[2], hostPub = chal[3];
            Send(hostId, "CONN_REQ:" + Id + ":PIN:" + SessionCrypto.ComputeClientPinMac(pin, hostId, Id, nonce, Keys.PublicHex, hostPub));
            string reply = NextText(8000);
            string[] parts = reply.Split(':');
            if (parts[0] != "CONN_ACC_E2E") return reply;
            // The host must prove it knows the PIN too; on a mismatch BAD_ACK is returned before
            // any key is derived.
            if (parts[2] != SessionCrypto.ComputeHostPinAckMac(pin, hostId, Id, nonce, Keys.PublicHex, hostPub)) return "BAD_ACK";
            Cipher = SessionCipher.Create(false, Keys.DeriveSharedSecret(hostPub), nonce, Keys.PublicHex, hostPub, pin);
            OpenAccept(parts[3]);
            return parts[0];
        }

        public void OpenAccept(string base64Payload)
        {
            byte tag; byte[] plain;
            // If the accept payload cannot be opened the method throws, because every later call
            // depends on Accept.
            if (!Cipher.TryDecrypt(Convert.FromBase64String(base64Payload), out tag, out plain)) throw new InvalidOperationException("accept payload");
            Accept = Encoding.UTF8.GetString(plain).Split(':');
        }

        public void Dispose()
        {
            Mqtt.Dispose();
            Keys.Dispose();
        }
    }
}
