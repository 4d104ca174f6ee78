using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelreNor
{
    /// <summary>
    /// Codifica per il trasferimento di file e appunti: comprime o spedisce crudo (scelta adattiva per blocco).
    /// Lo stato "consecutive incompressible" è per-stream ed è gestito da chi chiama.
    /// </summary>
    public static class BinaryTransferCodec
    {
        /// <summary>
        /// Value that marks a chunk as compressed on the wire. It is the top bit of a byte.
        /// </summary>
        public const byte BinaryChunkCompressedFlag = 128;
        /// <summary>Blocco raw per i trasferimenti binari di file/appunti (96 KiB).</summary>
        public const int FileTransferChunkBytes = 96 * 1024;
        /// <summary>Dimensione chunk raw legacy (48 KiB).</summary>
        public const int BinaryTransferChunkBytes = 48 * 1024;
        public const int BinaryTransferWindowSize = 8;

        /// <summary>Dopo 2 chunk consecutivi non comprimibili si spediscono 16 chunk raw
        /// senza ritentare la compressione.</summary>
        public struct DeflateBypassState
        {
            /// <summary>
            /// Count of consecutive eligible chunks whose deflate output did not save enough. It is
            /// reset to 0 on a success and when a skip run starts.
            /// </summary>
            public int ConsecutiveIncompressible;
            /// <summary>
            /// Number of eligible chunks still to send raw without trying deflate. While it is
            /// above 0, deflate is not attempted.
            /// </summary>
            public int SkipRemaining;
        }

        public struct PendingBinaryChunk
        {
            public byte[] WireBytes;
            public int RawLength;
            public bool IsCompressed;
        }

        /// <summary>
        /// Deflate-or-raw per chunk: tenta deflate solo se consentito e il blocco è di almeno 512 byte; il risultato
        /// compresso viene usato solo se risparmia almeno 1024 byte. Dopo 2 tentativi inefficaci consecutivi
        /// i successivi 16 chunk vengono spediti raw.
        ///
        /// Restituisce i byte da spedire; isCompressed indica se sono compressi.
        /// </summary>
        public static byte[] TryCompressChunkAdaptive(byte[] rawBuf, int rawCount, bool allowDeflate, ref DeflateBypassState state, out bool isCompressed)
        {
            // Empty input gives an empty array and is never compressed.
            isCompressed = false;
            if (rawCount <= 0)
            {
                return new byte[0];
            }

            // Chunks under 512 bytes, or sent with deflate disallowed, never touch the bypass
            // state. So only eligible chunks use up SkipRemaining.
            if (allowDeflate && rawCount >= 512)
            {
                if (state.SkipRemaining > 0)
                {
                    state.SkipRemaining--;
                }
                else
                {
                    // The initial capacity is only a guess at half the input. The stream grows if
                    // the output is larger.
                    using (MemoryStream ms = new MemoryStream(rawCount / 2 + 128))
                    {
                        // leaveOpen is true, so ms stays readable after ds is disposed. ds must be
                        // disposed first, because that flushes the final deflate block before
                        // ms.Length is read.
                        using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                        {
                            ds.Write(rawBuf, 0, rawCount);
                        }

                        // The compressed form must save at least 1024 bytes. For example, a 96 KiB
                        // chunk of 98304 bytes is sent compressed only if the output is at most
                        // 97280 bytes.
                        if (ms.Length + 1024L <= rawCount)
                        {
                            state.ConsecutiveIncompressible = 0;
                            isCompressed = true;
                            return ms.ToArray();
                        }

                        state.ConsecutiveIncompressible++;
                        // The second miss in a row starts a run of 16 raw chunks, and the counter
                        // restarts from zero.
                        if (state.ConsecutiveIncompressible >= 2)
                        {
                            state.SkipRemaining = 16;
                            state.ConsecutiveIncompressible = 0;
                        }
                    }
                }
            }

            // When rawBuf is exactly full, the same array instance is returned rather than a copy.
            if (rawBuf.Length == rawCount)
            {
                return rawBuf;
            }

            // Otherwise the result is trimmed to rawCount, so the returned length always equals
            // the bytes to send.
            byte[] clipped = new byte[rawCount];
            Buffer.BlockCopy(rawBuf, 0, clipped, 0, rawCount);
            return clipped;
        }

        /// <summary>Decomprime un blocco deflate con un limite massimo sulla dimensione dell'output.</summary>
        public static byte[] DecompressChunkBounded(byte[] src, int offset, int count, int maxDecompressedBytes)
        {
            // A zero or negative count yields an empty array without reading src.
            if (count <= 0)
            {
                return new byte[0];
            }

            using (MemoryStream msIn = new MemoryStream(src, offset, count))
            using (DeflateStream ds = new DeflateStream(msIn, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream(Math.Min(maxDecompressedBytes, Math.Max(4096, count * 2))))
            {
                byte[] tmp = new byte[16384];
                int total = 0;
                int r;
                while ((r = ds.Read(tmp, 0, tmp.Length)) > 0)
                {
                    total += r;
                    // The limit is checked before writing, so the output never exceeds
                    // maxDecompressedBytes. A larger block throws instead of being truncated.
                    if (total > maxDecompressedBytes)
                    {
                        throw new InvalidDataException("Blocco compresso eccede il limite consentito.");
                    }

                    outMs.Write(tmp, 0, r);
                }

                return outMs.ToArray();
            }
        }

        public static string CompressUtf8ToBase64(string text)
        {
            // Null text is encoded the same as an empty string.
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            using (MemoryStream ms = new MemoryStream(raw.Length / 2 + 64))
            {
                using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                {
                    ds.Write(raw, 0, raw.Length);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string DecompressBase64ToUtf8(string b64, int maxOutputBytes)
        {
            // Null input becomes an empty byte array, which decompresses to an empty string.
            byte[] compressed = Convert.FromBase64String(b64 ?? "");
            byte[] raw = DecompressChunkBounded(compressed, 0, compressed.Length, maxOutputBytes);
            return Encoding.UTF8.GetString(raw);
        }
    }
}
