/*
 * Checks clipboard sharing between a host agent and a connected client, over both the LAN link and
 * the relay. Text is sent both ways, and text from the client must not come back as an echo. Host
 * files are offered as a manifest and one entry is pulled from an offset as tag 4 chunks that the
 * client acks. Client files are pushed to the host out of order, with back pressure near 1 MiB, a
 * check on the session token, and a second reader going through the user-session helper. Clipboard
 * calls go through the program's own clipboard thread. Each test starts an agent with PIN 2468,
 * then stops it and clears the clipboard in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BelreNor.Tests
{
    public class ClipboardTests
    {
        /// <summary>
        /// 96 KiB per chunk. The offsets seq * ChunkSize and the back-pressure arithmetic below
        /// depend on this size.
        /// </summary>
        const int ChunkSize = 96 * 1024;

        /// <summary>Work on the program's clipboard thread, as a user copying on the host.</summary>
        static void OnClipboard(Action work)
        {
            // RunOnClipboardThread returns false when the work could not run there, and the test
            // fails.
            Assert.True((bool)Priv.Call(typeof(BelreNorApp), "RunOnClipboardThread", work));
        }

        static void StopAndClearClipboard(BelreNorApp host)
        {
            // Stops the host first and then clears the clipboard, so the next test starts with an
            // empty clipboard.
            TestHost.Stop(host);
            OnClipboard(Clipboard.Clear);
        }

        static string NextClip(LanClient client)
        {
            string text;
            // The leading "1:" is the packet tag for text. Session messages that are not clipboard
            // messages are skipped.
            while (!(text = client.NextSession()).StartsWith("1:CLIP_")) { }
            return text;
        }

        static byte[] ReadAll(Stream stream)
        {
            var copy = new MemoryStream();
            // Reads until the stream reports its end; for the virtual streams below, that means
            // after the remote end of data.
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void TextGoesBothWaysAndTheClientsTextIsNotEchoed()
        {
            var host = TestHost.StartAgent("2468");
            try
            {
                using (var client = new LanClient())
                {
                    // CONN_ACC_E2E is the accepted reply for a correct PIN.
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin("lan-clip", Priv.Get<string>(host, "myId"), "2468"));
                    string fromClient = "dal client àè " + Guid.NewGuid();
                    // Text travels compressed and base64-encoded after CLIP_TEXT|.
                    client.SendSession("CLIP_TEXT|" + BinaryTransferCodec.CompressUtf8ToBase64(fromClient));
                    string onHost = null;
                    // The host applies the text asynchronously, so the clipboard is polled for up
                    // to 5 s.
                    Assert.True(Priv.WaitUntil(() => { OnClipboard(() => onHost = Clipboard.GetText()); return onHost == fromClient; }, 5000));
                    // Two polls pass: an echo would be the next clipboard message.
                    Thread.Sleep(2500);
                    // A CRLF and non-ASCII text check that line endings and UTF-8 survive the
                    // trip.
                    string fromHost = "copiato sull'host\r\n" + Guid.NewGuid();
                    OnClipboard(() => Clipboard.SetText(fromHost));
                    string sent = NextClip(client);
                    Assert.StartsWith("1:CLIP_TEXT|", sent);
                    // Substring(12) removes "1:CLIP_TEXT|" (2 + 10 characters). Decompression is
                    // capped at 1 MiB.
                    Assert.Equal(fromHost, BinaryTransferCodec.DecompressBase64ToUtf8(sent.Substring(12), 1 << 20));
                }
            }
            finally
            {
                StopAndClearClipboard(host);
            }
        }

        [Fact]
        public void HostFilesAreOfferedAndAnEntryPulledFromAnOffsetEqualsTheSource()
        {
            // A unique folder, so parallel or repeated runs do not collide.
            string dir = Path.Combine(Path.GetTempPath(), "belrenor-clip-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(dir, "cartella");
            Directory.CreateDirectory(folder);
            // 300 KiB from a fixed seed, so the data is the same on every run.
            var data = new byte[300 * 1024];
            new Random(5).NextBytes(data);
            // The first chunk deflates, the others do not.
            Array.Clear(data, 0, ChunkSize);
            File.WriteAllBytes(Path.Combine(folder, "dati.bin"), data);
            var host = TestHost.StartAgent("2468");
            try
            {
                using (var client = new LanClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin("lan-clip", Priv.Get<string>(host, "myId"), "2468"));
                    // Copying the folder (not the file) checks that the offer walks into it.
                    OnClipboard(() => Clipboard.SetFileDropList(new StringCollection { folder }));
                    string sent = NextClip(client);
                    Assert.StartsWith("1:CLIP_FILES|", sent);
                    // Substring(13) removes "1:CLIP_FILES|" (2 + 11 characters).
                    ClipBatchManifest offer = ClipboardFileSync.ParseManifest(sent.Substring(13));
                    // The folder is entry 0 and the file is entry 1, with paths relative to the
                    // copied folder.
                    Assert.Equal(new[] { "cartella", Path.Combine("cartella", "dati.bin") }, offer.Entries.Select(e => e.RelativePath));
                    // The total counts file bytes only: 307,200 here.
                    Assert.Equal(data.Length, offer.TotalFileBytes);

                    // The client's side is the program's own incoming stream, acking as it reads.
                    var pulled = new VirtualClipIncomingStream(7, "dati.bin", data.Length - 1000,
                        seq => client.SendSession("CLIP_ACK|7|" + seq), () => client.SendSession("CLIP_WAIT|7"), () => client.SendSession("CLIP_CANCEL|7"));
                    // Fields are offer, stream 7, entry 1 (the file) and byte offset 1000. These
                    // match the 306,200 bytes given to the incoming stream.
                    client.SendSession("CLIP_GET|" + offer.OfferId + "|7|1|1000");
                    // Packets are read on another task because ReadAll below blocks the test
                    // thread until the stream ends.
                    Task<string> pump = Task.Run(() =>
                    {
                        while (true)
                        {
                            byte tag;
                            byte[] plain = client.NextPacket(out tag);
                            string text = tag == 1 ? Encoding.UTF8.GetString(plain) : "";
                            // Tag 4 layout as read here: bit 0x80 of byte 0 marks compression,
                            // bytes 5–8 are the big-endian sequence, and data starts at byte 9.
                            if (tag == 4) pulled.FeedIncomingChunk((plain[5] << 24) | (plain[6] << 16) | (plain[7] << 8) | plain[8], plain, 9, plain.Length - 9, (plain[0] & 0x80) != 0);
                            // Only CLIP_END marks the end of data, which lets ReadAll return.
                            if (text.StartsWith("CLIP_END|")) pulled.MarkRemoteEof();
                            if (text.StartsWith("CLIP_END|") || text.StartsWith("CLIP_ERR|")) return text;
                        }
                    });
                    // The pulled bytes must equal the source from offset 1000 to the end.
                    Assert.Equal(data.Skip(1000), ReadAll(pulled));
                    Assert.Equal("CLIP_END|7", pump.Result);

                    // An unknown offer id is refused with CLIP_ERR for that stream (8).
                    client.SendSession("CLIP_GET|vecchia|8|1|0");
                    Assert.StartsWith("1:CLIP_ERR|8|", NextClip(client));

                    // Without acks the sender would wait 17 s; a cancel stops it at once.
                    client.SendSession("CLIP_GET|" + offer.OfferId + "|9|1|0");
                    byte first;
                    // Waits for the first tag 4 chunk, so the cancel hits a transfer that is
                    // already sending.
                    while (client.NextPacket(out first) != null && first != 4) { }
                    client.SendSession("CLIP_CANCEL|9");
                    // The send must leave the host's active table within 3 s, well under the 17 s
                    // an ack wait would take.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<Dictionary<int, OutgoingVirtualStreamState>>(host, "activeHostVStreamSends").Count == 0, 3000));
                }
            }
            finally
            {
                StopAndClearClipboard(host);
                // Recursive delete removes the folder and the file inside it.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ClientFilesStreamOutOfOrderWithBackPressureAndThroughTheUserHelper()
        {
            // 16 chunks of 98,304 bytes = 1,572,864 bytes, enough to pass the 1 MiB limit.
            var data = new byte[16 * ChunkSize];
            new Random(7).NextBytes(data);
            byte[] small = Encoding.UTF8.GetBytes("un piccolo file del client");
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            // Kept outside the try so the test can check after cleanup that the helper has exited.
            Process helper = null;
            try
            {
                using (var client = new RelayClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin(hostId, "2468"));
                    // Sends tag 4 chunks the way the program's client side packs them,
                    // uncompressed (false), encrypted with the session cipher.
                    Action<string, int, int, byte[], int, int> chunk = (token, id, seq, bytes, offset, count) =>
                    {
                        byte[] plain = ClipboardFileSync.PackChunkWirePayload(token, id, seq, bytes, offset, count, false);
                        client.Mqtt.PublishEncryptedAsync("belrenor/room/" + hostId + "/host", client.Cipher, 4, plain, 0, plain.Length).Wait();
                    };
                    // Skips other messages until one starts with prefix. Each read waits up to 5
                    // s.
                    Func<string, string> next = prefix =>
                    {
                        string text;
                        while (!(text = client.NextSession(5000)).StartsWith(prefix)) { }
                        return text;
                    };
                    // The offer lists two entries, separated by \x01, with fields separated by
                    // \x02, and a total of data plus small bytes.
                    client.SendSession(hostId, "CLIP_FILES|offerta-1|2|" + (data.Length + small.Length) + "|2 elementi|dati.bin\x02" + "0\x02" + data.Length
                        + "\x02" + "0\x01piccolo.txt\x02" + "0\x02" + small.Length + "\x02" + "0");
                    // The host stores the manifest asynchronously, so the test waits for it before
                    // opening a stream.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<ClipBatchManifest>(host, "activeHostVirtualRemoteManifest") != null, 5000));

                    // What a paste on the host opens: the agent's registered opener.
                    var pasted = (Stream)Priv.Call(host, "OpenHostIncomingVirtualStreamFromClient", client.Id, 0, 0L);
                    // Opening the paste stream makes the host ask for entry 0 from offset 0.
                    string[] get = next("1:CLIP_GET|").Split('|');
                    Assert.Equal(new[] { "offerta-1", "0", "0" }, new[] { get[1], get[3], get[4] });
                    // The stream id is chosen by the host and must be used on every chunk.
                    int stream = int.Parse(get[2]);
                    // Chunk 1 is sent before chunk 0 to check that the host puts them back in
                    // order.
                    foreach (int seq in new[] { 1, 0, 2, 3, 4, 5, 6, 7, 8, 9, 10 })
                        chunk(client.Token, stream, seq, data, seq * ChunkSize, ChunkSize);
                    // Eleven unread chunks pass 1 MiB: acks up to 9, then a wait holding back the ack of 10.
                    var replies = new List<string>();
                    while (replies.LastOrDefault() != "1:CLIP_WAIT|" + stream) replies.Add(client.NextSession(5000));
                    // Worked numbers: ten unread chunks are 983,040 bytes, under 1,048,576; the
                    // eleventh makes 1,081,344, so its ack is held and CLIP_WAIT follows ack 9.
                    Assert.Equal("1:CLIP_ACK|" + stream + "|9", replies[replies.Count - 2]);
                    // The first reply acks chunk 1, the first one to arrive.
                    Assert.Equal("1:CLIP_ACK|" + stream + "|1", replies[0]);
                    // A chunk without the session token is dropped.
                    chunk("0123456789abcdef0123456789abcdef", stream, 11, new byte[ChunkSize], 0, ChunkSize);
                    // The whole file is read into this buffer in two parts, at 0 and at 600,000.
                    var received = new byte[data.Length];
                    // The first read returns exactly 600,000 bytes, since 983,040 contiguous bytes
                    // are buffered.
                    Assert.Equal(600000, pasted.Read(received, 0, 600000));
                    // After the read, 481,344 bytes are unread, under 1 MiB, so the held ack of
                    // chunk 10 is sent.
                    Assert.Equal("1:CLIP_ACK|" + stream + "|10", next("1:CLIP_"));
                    for (int seq = 11; seq < 16; seq++) chunk(client.Token, stream, seq, data, seq * ChunkSize, ChunkSize);
                    client.SendSession(hostId, "CLIP_END|" + stream);
                    // The rest of the stream lands after the first 600,000 bytes.
                    ReadAll(pasted).CopyTo(received, 600000);
                    // The real chunk 11 was sent after the untokened zero chunk, so a full match
                    // shows the zero chunk was dropped.
                    Assert.Equal(data, received);

                    // The offer also started the helper in the user session (no OLE here, so it
                    // offers nothing); what it pastes comes through its own connection to the agent.
                    FieldInfo helperField = typeof(DesktopHelper).GetField("clipHelperProcess", BindingFlags.NonPublic | BindingFlags.Static);
                    // The helper starts in the background after the offer, so the test polls up to
                    // 15 s for it.
                    Assert.True(Priv.WaitUntil(() => (helper = (Process)helperField.GetValue(null)) != null, 15000));
                    Assert.False(helper.HasExited);
                    // Connects with the third space-separated argument of the helper's command
                    // line, asking for entry 1 at offset 5.
                    using (Stream viaHelper = DesktopHelper.ConnectToAgentBridge(helper.StartInfo.Arguments.Split(' ')[2], client.Id, 1, 5))
                    {
                        get = next("1:CLIP_GET|").Split('|');
                        Assert.Equal(new[] { "1", "5" }, new[] { get[3], get[4] });
                        // The stream's first chunk is seq 0 even though it starts at byte 5 of the
                        // file.
                        chunk(client.Token, int.Parse(get[2]), 0, small, 5, small.Length - 5);
                        client.SendSession(hostId, "CLIP_END|" + get[2]);
                        // The helper's connection must yield the small file from byte 5 on.
                        Assert.Equal(small.Skip(5), ReadAll(viaHelper));
                    }
                }
            }
            finally
            {
                StopAndClearClipboard(host);
            }
            // The helper must exit within 5 s once its host has stopped.
            Assert.True(helper.WaitForExit(5000));
        }
    }
}
