using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelreNor
{
    /// <summary>
    /// Cifratura dei pacchetti di una sessione: AES-256-CBC seguito da HMAC-SHA256
    /// (encrypt-then-MAC), con chiavi distinte per ciascuna direzione. Un pacchetto è
    /// IV (16) || cifrato(innerTag || dati) || tag (32).
    /// </summary>
    public sealed class SessionCipher : IDisposable
    {
        private const int IvBytes = 16;
        private const int TagBytes = 32;
        /// <summary>Limite predefinito di un pacchetto letto da un flusso TCP.</summary>
        public const int MaxFramedPacketBytes = 4 * 1024 * 1024;

        private readonly object sync = new object();
        private byte[] sendEncKey, sendMacKey, recvEncKey, recvMacKey;
        private readonly Aes aes;

        private SessionCipher(byte[] sendEnc, byte[] sendMac, byte[] recvEnc, byte[] recvMac)
        {
            sendEncKey = sendEnc; sendMacKey = sendMac; recvEncKey = recvEnc; recvMacKey = recvMac;
            aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
        }

        /// <summary>
        /// Deriva le quattro chiavi dal segreto ECDH legato a nonce, chiavi pubbliche e PIN; l'host
        /// cifra con le chiavi host→client e il client con quelle client→host.
        /// </summary>
        public static SessionCipher Create(bool isHost, byte[] sharedSecret, string nonce, string clientPubHex, string hostPubHex, string pin)
        {
            if (sharedSecret == null || sharedSecret.Length == 0) throw new ArgumentException("sharedSecret");
            string context = "BelreNor-session|" + nonce + "|" + clientPubHex + "|" + hostPubHex + "|" + (pin ?? "");
            byte[] prk;
            using (var extract = new HMACSHA256(sharedSecret))
                prk = extract.ComputeHash(Encoding.UTF8.GetBytes(context));
            try
            {
                byte[] h2cEnc = Expand(prk, "h2c-enc"), h2cMac = Expand(prk, "h2c-mac");
                byte[] c2hEnc = Expand(prk, "c2h-enc"), c2hMac = Expand(prk, "c2h-mac");
                return isHost
                    ? new SessionCipher(h2cEnc, h2cMac, c2hEnc, c2hMac)
                    : new SessionCipher(c2hEnc, c2hMac, h2cEnc, h2cMac);
            }
            finally
            {
                Array.Clear(prk, 0, prk.Length);
            }
        }

        private static byte[] Expand(byte[] prk, string label)
        {
            using (var hmac = new HMACSHA256(prk))
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(label));
        }

        public byte[] EncryptString(byte innerTag, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
            return Encrypt(innerTag, plain, 0, plain.Length);
        }

        public byte[] Encrypt(byte innerTag, byte[] plain, int offset, int count)
        {
            byte[] inner = new byte[1 + count];
            inner[0] = innerTag;
            if (count > 0) Buffer.BlockCopy(plain, offset, inner, 1, count);
            byte[] iv = new byte[IvBytes];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(iv);
            lock (sync)
            {
                if (sendEncKey == null) throw new ObjectDisposedException("SessionCipher");
                byte[] encrypted;
                using (ICryptoTransform enc = aes.CreateEncryptor(sendEncKey, iv))
                    encrypted = enc.TransformFinalBlock(inner, 0, inner.Length);
                byte[] packet = new byte[IvBytes + encrypted.Length + TagBytes];
                Buffer.BlockCopy(iv, 0, packet, 0, IvBytes);
                Buffer.BlockCopy(encrypted, 0, packet, IvBytes, encrypted.Length);
                using (var hmac = new HMACSHA256(sendMacKey))
                {
                    byte[] tag = hmac.ComputeHash(packet, 0, IvBytes + encrypted.Length);
                    Buffer.BlockCopy(tag, 0, packet, IvBytes + encrypted.Length, TagBytes);
                }
                Array.Clear(inner, 0, inner.Length);
                return packet;
            }
        }

        /// <summary>
        /// Verifica il tag e decifra un pacchetto del peer; false se il pacchetto è troncato,
        /// alterato o cifrato con altre chiavi.
        /// </summary>
        public bool TryDecrypt(byte[] packet, out byte innerTag, out byte[] plain)
        {
            innerTag = 0;
            plain = null;
            if (packet == null || packet.Length < IvBytes + 16 + TagBytes) return false;
            int cipherLen = packet.Length - IvBytes - TagBytes;
            if (cipherLen % 16 != 0) return false;
            lock (sync)
            {
                if (recvEncKey == null) return false;
                using (var hmac = new HMACSHA256(recvMacKey))
                {
                    byte[] tag = hmac.ComputeHash(packet, 0, IvBytes + cipherLen);
                    if (!SessionCrypto.ConstantTimeBytesEquals(tag, 0, packet, IvBytes + cipherLen, TagBytes)) return false;
                }
                byte[] iv = new byte[IvBytes];
                Buffer.BlockCopy(packet, 0, iv, 0, IvBytes);
                byte[] inner;
                try
                {
                    using (ICryptoTransform dec = aes.CreateDecryptor(recvEncKey, iv))
                        inner = dec.TransformFinalBlock(packet, IvBytes, cipherLen);
                }
                catch (CryptographicException)
                {
                    return false;
                }
                if (inner.Length < 1) return false;
                innerTag = inner[0];
                plain = new byte[inner.Length - 1];
                Buffer.BlockCopy(inner, 1, plain, 0, plain.Length);
                Array.Clear(inner, 0, inner.Length);
                return true;
            }
        }

        /// <summary>Scrive il pacchetto preceduto dalla sua lunghezza (4 byte big-endian).</summary>
        public static void WriteFramedPacket(Stream stream, byte[] packet)
        {
            int len = packet.Length;
            byte[] frame = new byte[4 + len];
            frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
            Buffer.BlockCopy(packet, 0, frame, 4, len);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Legge un pacchetto scritto da <see cref="WriteFramedPacket"/>; null a fine flusso,
        /// InvalidDataException se la lunghezza dichiarata supera maxBytes.
        /// </summary>
        public static byte[] ReadFramedPacket(Stream stream, int maxBytes)
        {
            byte[] header = new byte[4];
            if (!ReadExact(stream, header, 4)) return null;
            int len = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            if (len < 0 || len > maxBytes) throw new InvalidDataException("Pacchetto eccede il limite consentito.");
            byte[] packet = new byte[len];
            if (!ReadExact(stream, packet, len)) throw new EndOfStreamException();
            return packet;
        }

        private static bool ReadExact(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    if (total == 0) return false;
                    throw new EndOfStreamException();
                }
                total += read;
            }
            return true;
        }

        public void Dispose()
        {
            lock (sync)
            {
                foreach (byte[] key in new[] { sendEncKey, sendMacKey, recvEncKey, recvMacKey })
                    if (key != null) Array.Clear(key, 0, key.Length);
                sendEncKey = sendMacKey = recvEncKey = recvMacKey = null;
                aes.Dispose();
            }
        }
    }
}
