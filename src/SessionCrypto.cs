using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace BelreNor
{
    /// <summary>
    /// MAC del PIN, codice di verifica del prompt e utilità di confronto per l'handshake di
    /// sessione. Host e client calcolano gli stessi valori dagli stessi campi.
    /// </summary>
    internal static class SessionCrypto
    {
        // Prima metà del seme di trasporto; la seconda è BelreNorApp.TransportSeedB.
        private static readonly byte[] TransportSeedA =
        {
            0xe6, 0x8d, 0xb7, 0x06, 0xdb, 0xac, 0xd9, 0xf5, 0x0c, 0x0a, 0xef, 0xa4, 0x6c, 0x0b, 0xbb, 0x8c,
            0x62, 0x8e, 0xc9, 0x03, 0xb6, 0xf2, 0xd6, 0xd3, 0x14, 0xfb, 0xe3, 0x81, 0xfd, 0x7d, 0xca, 0x8d,
        };

        public static byte[] CopyTransportSeedA()
        {
            return (byte[])TransportSeedA.Clone();
        }

        public static string ComputeClientPinMac(string pin, string hostId, string requesterId, string nonce, string clientPubHex, string hostPubHex)
        {
            return ComputePinMac("BelreNor-PIN-CLIENT", pin, hostId, requesterId, nonce, clientPubHex, hostPubHex);
        }

        public static string ComputeHostPinAckMac(string pin, string hostId, string requesterId, string nonce, string clientPubHex, string hostPubHex)
        {
            return ComputePinMac("BelreNor-PIN-HOSTACK", pin, hostId, requesterId, nonce, clientPubHex, hostPubHex);
        }

        // The label makes the client MAC and the host ack two different values over the same fields.
        private static string ComputePinMac(string label, string pin, string hostId, string requesterId, string nonce, string clientPubHex, string hostPubHex)
        {
            string fields = label + "|" + hostId + "|" + requesterId + "|" + nonce + "|" + clientPubHex + "|" + hostPubHex;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(pin ?? "")))
                return ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(fields)));
        }

        /// <summary>Codice di sei cifre mostrato da entrambi i lati, ricavato dalle due chiavi pubbliche.</summary>
        public static string ComputePromptSasCode(string clientPubHex, string hostPubHex)
        {
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("BelreNor-SAS|" + clientPubHex + "|" + hostPubHex));
            uint value = ((uint)hash[0] << 24 | (uint)hash[1] << 16 | (uint)hash[2] << 8 | hash[3]) % 1000000u;
            return value.ToString("000 000");
        }

        public static bool ConstantTimeBytesEquals(byte[] a, int aOff, byte[] b, int bOff, int count)
        {
            if (a == null || b == null || count < 0) return false;
            if (aOff < 0 || bOff < 0 || aOff + count > a.Length || bOff + count > b.Length) return false;
            int diff = 0;
            for (int i = 0; i < count; i++) diff |= a[aOff + i] ^ b[bOff + i];
            return diff == 0;
        }

        /// <summary>Null quando il testo non è esadecimale a coppie.</summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null || hex.Length % 2 != 0) return null;
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                int hi = HexValue(hex[2 * i]), lo = HexValue(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                result[i] = (byte)((hi << 4) | lo);
            }
            return result;
        }

        internal static string ToHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // Chiave pubblica P-256 (X || Y) del servizio di accesso che firma gli operatori.
        private const string SignInServicePublicKeyHex =
            "027d25de2ff9d96db8a0205d929b03201ad5bd3c8d69dc380732edcec63a9e4b" +
            "89459181bc26750de6e564f40eedb6a638c5f11c020095116dcb5491784eb8a1";

        /// <summary>Testo firmato dal servizio di accesso per una richiesta con prompt.</summary>
        internal static byte[] OperatorHandshakeDigest(string channel, string hostId, string requesterId, string clientPubHex, string operatorToken)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("BelreNor-OPERATOR|" + channel + "|" + hostId + "|" + requesterId + "|" + clientPubHex + "|" + operatorToken));
        }

        /// <summary>
        /// Vero solo se operatorSignature (r || s in esadecimale, 64 byte) è la firma ECDSA del
        /// servizio di accesso sui campi dell'handshake di questo canale.
        /// </summary>
        public static bool VerifyOperatorHandshake(string channel, string hostId, string requesterId, string clientPubHex, string operatorToken, string operatorSignature)
        {
            byte[] signature = HexToBytes(operatorSignature);
            if (string.IsNullOrEmpty(operatorToken) || signature == null || signature.Length != 64) return false;
            try
            {
                byte[] key = HexToBytes(SignInServicePublicKeyHex);
                var q = EcdhKeyPair.Domain.Curve.ValidatePoint(new BigInteger(1, key, 0, 32), new BigInteger(1, key, 32, 32));
                var verifier = new ECDsaSigner();
                verifier.Init(false, new ECPublicKeyParameters(q, EcdhKeyPair.Domain));
                return verifier.VerifySignature(OperatorHandshakeDigest(channel, hostId, requesterId, clientPubHex, operatorToken),
                    new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
            }
            catch
            {
                return false;
            }
        }
    }
}
