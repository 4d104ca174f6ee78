using System;
using System.Security.Cryptography;
using System.Text;

namespace BelreNor
{
    /// <summary>Casualità crittografica e confronti a tempo costante condivisi dall'host.</summary>
    internal static class SecurityHelper
    {
        /// <summary>Restituisce byteCount byte casuali come esadecimale minuscolo (2 caratteri per byte).</summary>
        public static string GenerateRandomHex(int byteCount)
        {
            byte[] data = new byte[byteCount];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(data);
            var sb = new StringBuilder(byteCount * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Confronta due stringhe senza uscire al primo carattere diverso; null non è mai uguale a
        /// nulla e lunghezze diverse danno false.
        /// </summary>
        public static bool ConstantTimeEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            byte[] x = Encoding.UTF8.GetBytes(a);
            byte[] y = Encoding.UTF8.GetBytes(b);
            if (x.Length != y.Length) return false;
            return SessionCrypto.ConstantTimeBytesEquals(x, 0, y, 0, x.Length);
        }
    }
}
