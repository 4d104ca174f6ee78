using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace BelreNor.Tests
{
    /// <summary>A LAN client on 127.0.0.1:8999 made from the program's own classes.</summary>
    internal sealed class LanClient : IDisposable
    {
        public readonly TcpClient Tcp;
        public readonly BinaryReader Reader;
        public readonly BinaryWriter Writer;
        public SessionCipher Cipher;
        public string[] Accept;

        public LanClient()
        {
            Tcp = new TcpClient();
            // Retries every 100 ms for up to 10 seconds because the agent may not be listening
            // yet, and rethrows the last SocketException after that.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try { Tcp.Connect("127.0.0.1", 8999); break; }
                catch (SocketException) { if (DateTime.UtcNow > end) throw; System.Threading.Thread.Sleep(100); }
            }
            // A 10-second receive timeout makes a silent host fail the read instead of hanging the
            // test.
            Tcp.ReceiveTimeout = 10000;
            Reader = new BinaryReader(Tcp.GetStream(), Encoding.UTF8);
            Writer = new BinaryWriter(Tcp.GetStream(), Encoding.UTF8);
        }

        public void Send(params string[] strings)
        {
            // Writes each string length-prefixed; the single Flush sends them together.
            foreach (string s in strings) Writer.Write(s);
            Writer.Flush();
        }

        public string ConnectWithPin(string clientId, string hostId, string pin)
        {
            using (var keys = new EcdhKeyPair())
            {
                Send("PIN", clientId, keys.PublicHex);
                // A challenge has the form PIN_CHAL with the nonce in field 2 and the host public
                // key in field 3; any other answer, such as CONN_REJ:BAD_PIN, is returned whole.
                string[] chal = Reader.ReadString().Split(':');
                if (chal[0] != "PIN_CHAL") return string.Join(":", chal);
                Send(SessionCrypto.ComputeClientPinMac(pin, hostId, clientId, chal[2], keys.PublicHex, chal[3]));
                string[] reply = Reader.ReadString().Split(':');
                if (reply[0] != "CONN_ACC_E2E") return string.Join(":", reply);
                // The session keys come from the ECDH secret together with the nonce, both public
                // keys and the PIN, and false marks the client side.
                Cipher = SessionCipher.Create(false, keys.DeriveSharedSecret(chal[3]), chal[2], keys.PublicHex, chal[3], pin);
                byte tag; byte[] plain;
                // reply[3] is the base64 accept payload sealed with the new cipher; its
                // colon-separated fields go into Accept, and field 3 is the session token.
                Cipher.TryDecrypt(Convert.FromBase64String(reply[3]), out tag, out plain);
                Accept = Encoding.UTF8.GetString(plain).Split(':');
                return reply[0];
            }
        }

        public void SendSession(string command)
        {
            SessionCipher.WriteFramedPacket(Tcp.GetStream(), Cipher.EncryptString(1, command));
        }

        /// <summary>The next framed packet as tag and text, frames skipped unless asked for; null when the host closed the socket.</summary>
        public string NextSession(bool frames = false)
        {
            byte tag;
            byte[] plain;
            while ((plain = NextPacket(out tag)) != null)
                if (frames || tag != BelreNorProtocol.VideoFrameTag) return tag + ":" + Encoding.UTF8.GetString(plain);
            return null;
        }

        public byte[] NextPacket(out byte tag)
        {
            tag = 0;
            byte[] packet = SessionCipher.ReadFramedPacket(Tcp.GetStream(), SessionCipher.MaxFramedPacketBytes), plain;
            // A packet that does not decrypt also yields null, just like a closed socket.
            return packet != null && Cipher.TryDecrypt(packet, out tag, out plain) ? plain : null;
        }

        public void Dispose()
        {
            Tcp.Close();
        }
    }
}
