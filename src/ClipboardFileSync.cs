using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BelreNor
{
    /// <summary>Trasferimento a blocchi dei file degli appunti virtuali.</summary>
    internal static class ClipboardFileSync
    {
        /// <summary>
        /// Manda una voce da startOffset a blocchi di FileTransferChunkBytes (deflate quando
        /// conviene), con al più BinaryTransferWindowSize blocchi senza CLIP_ACK, poi CLIP_END;
        /// CLIP_ERR se fallisce, nulla se annullata. Dopo 3,5 s senza notizie rimanda il primo
        /// blocco non confermato; al quinto silenzio di fila (né CLIP_ACK né CLIP_WAIT) rinuncia.
        /// </summary>
        public static async Task StreamSingleEntryPipelinedAsync(ClipManifestEntry entry, long startOffset, OutgoingVirtualStreamState state,
            Action<Action> postToUi, Func<string, Task<bool>> sendCommand, Func<int, int, byte[], int, bool, Task> sendChunk, Action<long> progress)
        {
            int id = state.StreamId;
            try
            {
                using (var fs = new FileStream(entry.SourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Position = startOffset;
                    var pending = new Dictionary<int, BinaryTransferCodec.PendingBinaryChunk>();
                    var bypass = new BinaryTransferCodec.DeflateBypassState();
                    byte[] buffer = new byte[BinaryTransferCodec.FileTransferChunkBytes];
                    int sendBase = 0, nextSeq = 0, silences = 0;
                    long confirmed = startOffset, lastAlive = state.LastReceiverAliveSwTicks;
                    bool eof = false;
                    while (!state.Cts.IsCancellationRequested && (!eof || pending.Count > 0))
                    {
                        while (!eof && nextSeq - sendBase < BinaryTransferCodec.BinaryTransferWindowSize)
                        {
                            int read = fs.Read(buffer, 0, buffer.Length);
                            if (read <= 0) { eof = true; break; }
                            bool compressed;
                            byte[] wire = BinaryTransferCodec.TryCompressChunkAdaptive(buffer, read, true, ref bypass, out compressed);
                            // The read buffer is reused, so a chunk kept for resending owns its bytes.
                            if (ReferenceEquals(wire, buffer)) wire = (byte[])buffer.Clone();
                            pending[nextSeq] = new BinaryTransferCodec.PendingBinaryChunk { WireBytes = wire, RawLength = read, IsCompressed = compressed };
                            await sendChunk(id, nextSeq++, wire, wire.Length, compressed).ConfigureAwait(false);
                        }
                        int acked = state.MaxContiguousSeqAck;
                        if (acked >= sendBase)
                        {
                            for (; sendBase <= acked && pending.ContainsKey(sendBase); sendBase++)
                            {
                                confirmed += pending[sendBase].RawLength;
                                pending.Remove(sendBase);
                            }
                            long done = confirmed;
                            if (progress != null) postToUi(() => progress(done));
                            continue;
                        }
                        // Acks, waits and a cancel all wake this wait; a wait only proves the receiver alive.
                        if (state.AckEvent.WaitOne(3500)) continue;
                        if (state.LastReceiverAliveSwTicks != lastAlive)
                        {
                            lastAlive = state.LastReceiverAliveSwTicks;
                            silences = 0;
                        }
                        if (++silences > 4) throw new TimeoutException("Nessuna risposta per il flusso " + id);
                        BinaryTransferCodec.PendingBinaryChunk first = pending[sendBase];
                        await sendChunk(id, sendBase, first.WireBytes, first.WireBytes.Length, first.IsCompressed).ConfigureAwait(false);
                    }
                }
                if (!state.Cts.IsCancellationRequested) await sendCommand("CLIP_END|" + id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!state.Cts.IsCancellationRequested) await sendCommand("CLIP_ERR|" + id + "|" + ex.Message).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Un blocco tag 4: flag deflate (bit 7) e lunghezza del token, il token (dal client via
        /// relay), flusso e sequenza a 32 bit big-endian, dati.
        /// </summary>
        public static byte[] PackChunkWirePayload(string token, int transferId, int seq, byte[] data, int offset, int count, bool isCompressed)
        {
            byte[] tok = Encoding.ASCII.GetBytes(token ?? "");
            var payload = new byte[1 + tok.Length + 8 + count];
            payload[0] = (byte)((isCompressed ? 0x80 : 0) | tok.Length);
            Buffer.BlockCopy(tok, 0, payload, 1, tok.Length);
            int pos = 1 + tok.Length;
            for (int i = 0; i < 4; i++)
            {
                payload[pos + i] = (byte)(transferId >> (24 - 8 * i));
                payload[pos + 4 + i] = (byte)(seq >> (24 - 8 * i));
            }
            Buffer.BlockCopy(data, offset, payload, pos + 8, count);
            return payload;
        }

        /// <summary>
        /// Il manifest come testo di CLIP_FILES: offerta|elementi|byte|etichetta|voci; voci separate
        /// da \x01, campi da \x02: percorso relativo, cartella (1/0), dimensione, data UTC in tick.
        /// </summary>
        public static string FormatManifest(ClipBatchManifest manifest)
        {
            return manifest.OfferId + "|" + manifest.TopLevelCount + "|" + manifest.TotalFileBytes + "|" + manifest.SummaryLabel + "|"
                + string.Join("\x01", manifest.Entries.Select(e => e.RelativePath + "\x02" + (e.IsDirectory ? "1" : "0") + "\x02" + e.ByteLength + "\x02" + e.LastWriteTicksUtc));
        }

        public static ClipBatchManifest ParseManifest(string text)
        {
            string[] parts = text.Split(new[] { '|' }, 5);
            var manifest = new ClipBatchManifest { OfferId = parts[0], TopLevelCount = int.Parse(parts[1]), TotalFileBytes = long.Parse(parts[2]), SummaryLabel = parts[3] };
            foreach (string item in parts[4].Split(new[] { '\x01' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = item.Split('\x02');
                manifest.Entries.Add(new ClipManifestEntry { RelativePath = f[0], IsDirectory = f[1] == "1", ByteLength = long.Parse(f[2]), LastWriteTicksUtc = long.Parse(f[3]) });
            }
            return manifest;
        }
    }
}
