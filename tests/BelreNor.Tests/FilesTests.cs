/*
 * Checks remote file access between a host agent and a client. Over the LAN client it lists
 * folders, drives and a missing folder. It downloads a file as tag 3 chunks, acks each in-order
 * chunk, and inflates compressed ones. Over the relay it uploads a file with chunks out of order,
 * then aborts a second upload and checks nothing is left behind. Chunk builds the uncompressed
 * upload payload by hand; the download loop parses the host's chunks, which carry no token. In
 * both directions FILE_ACK|-1 opens a transfer and FILE_ACK|-2 closes it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace BelreNor.Tests
{
    public class FilesTests
    {
        /// <summary>
        /// Makes a unique temp folder holding dati.bin with a fixed seed. Its path comes back
        /// through file, and the folder is returned for cleanup.
        /// </summary>
        static string MakeFolderWithFile(int bytes, out string file)
        {
            string dir = Path.Combine(Path.GetTempPath(), "belrenor-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "dati.bin");
            var data = new byte[bytes];
            new Random(3).NextBytes(data);
            // Half random, half zeros: some chunks deflate, some do not.
            Array.Clear(data, bytes / 2, bytes / 2);
            File.WriteAllBytes(file, data);
            return dir;
        }

        /// <summary>A tag 3 chunk: flag and token length, token, big-endian sequence, data.</summary>
        static byte[] Chunk(string token, int seq, byte[] data, int offset, int count)
        {
            byte[] tok = Encoding.ASCII.GetBytes(token);
            var plain = new byte[1 + tok.Length + 4 + count];
            // Byte 0 is the token length, and bit 0x80 is the compression flag, so a token under
            // 128 bytes gives an uncompressed chunk.
            plain[0] = (byte)tok.Length;
            Buffer.BlockCopy(tok, 0, plain, 1, tok.Length);
            int pos = 1 + tok.Length;
            // The sequence is written big-endian: seq 1 gives 00 00 00 01.
            plain[pos] = (byte)(seq >> 24); plain[pos + 1] = (byte)(seq >> 16); plain[pos + 2] = (byte)(seq >> 8); plain[pos + 3] = (byte)seq;
            Buffer.BlockCopy(data, offset, plain, pos + 4, count);
            return plain;
        }

        [Fact]
        public void ListingAndDownloadOverTcpGiveTheHostsFolderAndBytes()
        {
            string file;
            string dir = MakeFolderWithFile(400 * 1024, out file);
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new LanClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin("lan-files", hostId, "2468"));
                    // Announcing binary chunks and deflate lets the host send tag 3 chunks that
                    // may be compressed.
                    client.SendSession("CLIENT_CAPS|BIN_CHUNKS,DEFLATE");

                    client.SendSession("LIST_DIR|" + dir);
                    // Reply fields: tag and type, listed path, then the entries.
                    string[] listing = client.NextSession().Split('|');
                    Assert.Equal("1:DIR_LIST", listing[0]);
                    Assert.Equal(dir, listing[1]);
                    // Each entry holds a name, a 0 field and the size, separated by \x02: here
                    // 409,600 bytes.
                    Assert.StartsWith("dati.bin\x02" + "0\x02" + (400 * 1024) + "\x02", listing[2]);
                    // A folder that does not exist gives DIR_ERR instead of a listing.
                    client.SendSession("LIST_DIR|" + Path.Combine(dir, "manca"));
                    Assert.StartsWith("1:DIR_ERR|", client.NextSession());
                    // DRIVES is a special path that lists drives and not a folder.
                    client.SendSession("LIST_DIR|DRIVES");
                    Assert.StartsWith("1:DIR_LIST|DRIVES|", client.NextSession());

                    client.SendSession("FILE_GET|" + file);
                    // The host confirms the file it will send.
                    Assert.Equal("1:FILE_SEND|" + file, client.NextSession());
                    // A second request while one is running must be refused with "già in corso",
                    // which the loop accepts and skips.
                    client.SendSession("FILE_GET|" + file);
                    // FILE_ACK|-1 tells the host the client is ready for chunks.
                    client.SendSession("FILE_ACK|-1");
                    var received = new MemoryStream();
                    int next = 0;
                    while (true)
                    {
                        byte tag;
                        byte[] plain = client.NextPacket(out tag);
                        string text = tag == 1 ? Encoding.UTF8.GetString(plain) : null;
                        if (text != null && text.StartsWith("FILE_ERR|")) { Assert.Contains("già in corso", text); continue; }
                        if (text != null && text.StartsWith("FILE_END|")) break;
                        if (tag != 3) continue;
                        // Host chunks have no token: byte 0 is the flag, bytes 1–4 the sequence,
                        // data from byte 5.
                        int seq = (plain[1] << 24) | (plain[2] << 16) | (plain[3] << 8) | plain[4];
                        // Only the expected sequence is written; repeats and out-of-order chunks
                        // are ignored.
                        if (seq != next) continue;
                        // Compressed chunks are inflated with a 256 KiB cap; otherwise the packet
                        // itself is used.
                        byte[] raw = (plain[0] & 0x80) != 0 ? BinaryTransferCodec.DecompressChunkBounded(plain, 5, plain.Length - 5, 262144) : plain;
                        // Raw packets skip their 5-byte header; inflated data is written whole.
                        received.Write(raw, raw == plain ? 5 : 0, raw == plain ? plain.Length - 5 : raw.Length);
                        // Each chunk is acked once it is written, which moves the expected
                        // sequence on.
                        client.SendSession("FILE_ACK|" + next++);
                    }
                    // FILE_ACK|-2 tells the host the transfer is complete, which should clear its
                    // sending flag.
                    client.SendSession("FILE_ACK|-2");
                    Assert.Equal(File.ReadAllBytes(file), received.ToArray());
                    Assert.True(Priv.WaitUntil(() => Priv.Get<int>(host, "hostSendingFileFlag") == 0, 5000));
                }
            }
            finally
            {
                TestHost.Stop(host);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UploadOverTheRelayOutOfOrderEqualsTheSentFileAndAnAbortLeavesNothing()
        {
            string source;
            string dir = MakeFolderWithFile(150 * 1024, out source);
            byte[] data = File.ReadAllBytes(source);
            string target = Path.Combine(dir, "caricato.bin");
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new RelayClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin(hostId, "2468"));
                    string topic = "belrenor/room/" + hostId + "/host";
                    // 48 KiB per chunk.
                    const int size = 48 * 1024;
                    // Rounds up: 153,600 / 49,152 gives 4 chunks, the last of 6,144 bytes.
                    int chunks = (data.Length + size - 1) / size;

                    client.SendSession(hostId, "FILE_PUT|" + target);
                    Assert.Equal("1:FILE_ACK|-1", client.NextSession(5000));
                    // Chunk 1 before chunk 0, then the rest in order.
                    foreach (int seq in new[] { 1, 0, 2, 3 })
                    {
                        // The last chunk is shorter: for seq 3, 153,600 − 147,456 = 6,144 bytes.
                        int count = Math.Min(size, data.Length - seq * size);
                        byte[] chunk = Chunk(client.Token, seq, data, seq * size, count);
                        client.Mqtt.PublishEncryptedAsync(topic, client.Cipher, 3, chunk, 0, chunk.Length).Wait();
                    }
                    Assert.Equal(4, chunks);
                    // An expected sequence of 4 shows all four chunks were taken, including chunk
                    // 1 that came early.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<int>(host, "hostExpectedChunkSeq") == chunks, 5000));
                    client.SendSession(hostId, "FILE_PUT_END");
                    string reply;
                    while ((reply = client.NextSession(5000)) != null && reply != "1:FILE_ACK|-2") Assert.StartsWith("1:FILE_ACK|", reply);
                    Assert.Equal(data, File.ReadAllBytes(target));
                    // Only the target matches caricato.bin*, so no partial or temporary file
                    // remains beside it.
                    Assert.Single(Directory.GetFiles(dir, "caricato.bin*"));

                    string aborted = Path.Combine(dir, "annullato.bin");
                    client.SendSession(hostId, "FILE_PUT|" + aborted);
                    Assert.Equal("1:FILE_ACK|-1", client.NextSession(5000));
                    // Only the first chunk is sent before the abort.
                    byte[] first = Chunk(client.Token, 0, data, 0, size);
                    client.Mqtt.PublishEncryptedAsync(topic, client.Cipher, 3, first, 0, first.Length).Wait();
                    client.SendSession(hostId, "FILE_ABORT");
                    // The host drops its receive stream once the abort is handled.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<object>(host, "hostReceiveStream") == null, 5000));
                    // The aborted upload leaves no file under that name, complete or partial.
                    Assert.Empty(Directory.GetFiles(dir, "annullato.bin*"));
                }
            }
            finally
            {
                TestHost.Stop(host);
                Directory.Delete(dir, true);
            }
        }
    }
}
