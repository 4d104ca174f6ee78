/*
 * Checks the screen stream the agent sends. The first frame covers the whole grid, a small change
 * on screen sends only the cells it touches, and a change past the threshold sends the whole grid
 * again. The frame-ack window holds frames until credit arrives but gives up after its timeout.
 * Changes are made by showing solid-coloured windows on the host screen from a separate UI thread,
 * and frames are parsed as DIF2 batches of JPEG rects decoded to bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelreNor.Tests
{
    public class ScreenTests
    {
        /// <summary>One DIF2 batch: col, row, colSpan, rowSpan of each rect and its JPEG.</summary>
        static List<Tuple<int[], Bitmap>> ReadDif2(byte[] plain)
        {
            Assert.Equal("DIF2", System.Text.Encoding.ASCII.GetString(plain, 0, 4));
            var rects = new List<Tuple<int[], Bitmap>>();
            // The rect count is two big-endian bytes after the magic, so bytes 0x00, 0x03 give 3
            // rects, and the first rect header starts at offset 6.
            int count = (plain[4] << 8) | plain[5], pos = 6;
            for (int i = 0; i < count; i++)
            {
                // After its four one-byte cell fields, each rect has a 4-byte big-endian JPEG
                // length, and the next rect starts 8 + len bytes later.
                int len = (plain[pos + 4] << 24) | (plain[pos + 5] << 16) | (plain[pos + 6] << 8) | plain[pos + 7];
                var cell = new[] { plain[pos], plain[pos + 1], plain[pos + 2], (int)plain[pos + 3] };
                // The Bitmap decodes the JPEG straight out of the packet buffer through a
                // MemoryStream window.
                rects.Add(Tuple.Create(cell, new Bitmap(new MemoryStream(plain, pos + 8, len))));
                pos += 8 + len;
            }
            return rects;
        }

        /// <summary>Frames until one holds a rect at the given cell, or the time runs out.</summary>
        static Tuple<int[], Bitmap> WaitForRectAt(RelayClient client, int col, int row, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            byte tag;
            byte[] plain;
            // The remaining time is passed on each loop so the search stays within timeoutMs
            // overall, and packets that are not frames are skipped.
            while ((plain = client.NextPacket((int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds), out tag)) != null)
            {
                if (tag != BelreNorProtocol.VideoFrameTag) continue;
                foreach (var rect in ReadDif2(plain))
                    if (rect.Item1[0] == col && rect.Item1[1] == row) return rect;
            }
            return null;
        }

        /// <summary>Lets the host go still (its sharper resend included) and drops what was sent so far.</summary>
        static void Drain(RelayClient client)
        {
            byte tag;
            // Returns only after 600 ms go by with no packet that opens, so the frames read later
            // reflect only later screen changes.
            while (client.NextPacket(600, out tag) != null) { }
        }

        /// <summary>A borderless coloured window at a fixed place on the host screen.</summary>
        static Form ShowPatch(Rectangle bounds, Color color)
        {
            Form patch = null;
            var shown = new ManualResetEvent(false);
            // The form runs on its own STA thread with its own message loop, which keeps the test
            // thread free to read frames.
            var ui = new Thread(() =>
            {
                patch = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = bounds, BackColor = color, ShowInTaskbar = false };
                patch.Shown += (s, e) => shown.Set();
                Application.Run(patch);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits for Shown so the window is on screen before any frame is awaited.
            Assert.True(shown.WaitOne(5000));
            return patch;
        }

        static void Close(Form patch)
        {
            // Invoke runs Close on the form's UI thread, and closing the main form ends
            // Application.Run and with it that thread.
            patch.Invoke(new MethodInvoker(patch.Close));
        }

        [Fact]
        public void FramesCarryTheWholeScreenThenOnlyTheChangedCellsThenAFullFramePastTheThreshold()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new RelayClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin(hostId, "2468"));
                    int width = int.Parse(client.Accept[0]), height = int.Parse(client.Accept[1]);
                    var first = WaitForRectAt(client, 0, 0, 10000);
                    // The first frame is a single rect that spans all DiffGridCols by DiffGridRows
                    // cells, with an image the size of the full screen.
                    Assert.Equal(new[] { 0, 0, BelreNorApp.DiffGridCols, BelreNorApp.DiffGridRows }, first.Item1);
                    Assert.Equal(new Size(width, height), first.Item2.Size);

                    // A red square over the top-left 2 x 2 cells changes only those cells.
                    int cellW = width / BelreNorApp.DiffGridCols, cellH = height / BelreNorApp.DiffGridRows;
                    // Draining first ensures the next rect found at cell 0, 0 comes from the red
                    // patch.
                    Drain(client);
                    Form red = ShowPatch(new Rectangle(0, 0, cellW * 2, cellH * 2), Color.Red);
                    try
                    {
                        var changed = WaitForRectAt(client, 0, 0, 5000);
                        Assert.Equal(new[] { 0, 0, 2, 2 }, changed.Item1);
                        // The changed rect's image is two cells wide and two cells high, so the
                        // point at cellW, cellH is its centre and should be clearly red.
                        Color centre = changed.Item2.GetPixel(cellW, cellH);
                        Assert.True(centre.R > 200 && centre.G < 60 && centre.B < 60, centre.ToString());
                    }
                    finally
                    {
                        Close(red);
                    }

                    Drain(client);
                    // Covering the whole screen changes every cell, which is past the threshold,
                    // so a full-grid frame is expected again.
                    Form blue = ShowPatch(new Rectangle(0, 0, width, height), Color.Blue);
                    try
                    {
                        var full = WaitForRectAt(client, 0, 0, 5000);
                        Assert.Equal(new[] { 0, 0, BelreNorApp.DiffGridCols, BelreNorApp.DiffGridRows }, full.Item1);
                    }
                    finally
                    {
                        Close(blue);
                    }
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }

        [Fact]
        public void AckWindowHoldsFramesUntilAckedAndNeverStallsPastTheCreditTimeout()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new LanClient())
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin("lan-acks", hostId, "2468"));
                    // Advertising FRAME_ACK switches on the host's ack window, which the test
                    // confirms through hostClientSupportsFrameAck.
                    client.SendSession("CLIENT_CAPS|FRAME_ACK");
                    Assert.True(Priv.WaitUntil(() => Priv.Get<bool>(host, "hostClientSupportsFrameAck"), 5000));

                    // Ten frames out and none acknowledged: the wait gives up after the credit timeout.
                    int sent = Priv.Get<int>(host, "hostAckedFrameSeq") + 10;
                    // The sent sequence is set ten past the acked one, so ten frames count as
                    // unacknowledged.
                    Priv.Set(host, "hostSentFrameSeq", sent);
                    var sw = Stopwatch.StartNew();
                    ((System.Threading.Tasks.Task)Priv.Call(host, "WaitForHostFrameAckWindowAsync", 3, 800, (Func<bool>)(() => true))).Wait();
                    // Nothing acks, so the wait must give up on its own; the test allows 700 to
                    // 3000 ms.
                    Assert.InRange(sw.ElapsedMilliseconds, 700, 3000);
                    // On giving up, the host moves its acked sequence up to what was sent, so the
                    // next wait starts clear.
                    Assert.True(Priv.Get<int>(host, "hostAckedFrameSeq") >= sent);

                    // Out again: the client's FRAME_ACK opens the window at once.
                    sent += 10;
                    Priv.Set(host, "hostSentFrameSeq", sent);
                    sw.Restart();
                    // The wait starts before the ack is sent, so an early return can only come
                    // from the ack.
                    var wait = (System.Threading.Tasks.Task)Priv.Call(host, "WaitForHostFrameAckWindowAsync", 3, 5000, (Func<bool>)(() => true));
                    client.SendSession("FRAME_ACK|" + sent);
                    Assert.True(wait.Wait(3000));
                    // Finishing well under the 5000 passed to the wait shows that the ack, not a
                    // timeout, ended it.
                    Assert.True(sw.ElapsedMilliseconds < 3000);
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }
    }
}
