/*
 * Captures the host screen and sends only the changed regions, over the MQTT relay or the LAN
 * socket. StreamScreenMqtt and StreamScreenTcp each give RunScreenPumpAsync three things: a
 * liveness check, a cap on encrypted batch size, and a send delegate that returns elapsed
 * milliseconds. The pump hashes the screen in a grid of cells, merges changed cells into
 * rectangles with MergeDirtyMaskToRects, encodes them as JPEG batches, and feeds the send time
 * back into the JPEG quality. When the screen goes still, cells sent at low quality are sent again
 * sharper. Session fields such as the capture origin, forceFullFrameRefresh and hostSentFrameSeq
 * are shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>Qualità dei JPEG inviati di nuovo, più nitidi, quando lo schermo è fermo.</summary>
        private const long SharpJpegQuality = 88;
        /// <summary>
        /// The starting quality; from here AdjustAdaptiveJpegQuality moves it frame by frame, using
        /// the send time.
        /// </summary>
        private const long InitialJpegQuality = 70;
        /// <summary>
        /// The cap on unacknowledged frames, applied only when the client sends frame acks.
        /// </summary>
        private const int MaxFramesInFlight = 3;
        /// <summary>
        /// The pause after every loop pass, idle or not, which keeps the rate to at most about 25
        /// passes per second.
        /// </summary>
        private const int FrameIntervalMs = 40;
        /// <summary>
        /// The size cap for a single JPEG, passed to the batch encoder.
        /// </summary>
        private const int MaxSingleJpegBytes = 192 * 1024;
        /// <summary>
        /// The largest encrypted batch per send: 256 KiB over the relay, 1 MiB over LAN.
        /// </summary>
        private const int RelayMaxEncryptedBytes = 256 * 1024;
        private const int TcpMaxEncryptedBytes = 1024 * 1024;

        /// <summary>Schermo inviato al client: origine in sessionOriginX/Y, dimensioni (le predefinite se non valide).</summary>
        private void GetHostScreenBounds(out int width, out int height)
        {
            // These defaults are returned if the screen query throws or gives unusable sizes; the
            // origin fields are then left as they were.
            width = 1920;
            height = 1080;
            try
            {
                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                if (!IsValidRemoteDimensions(bounds.Width, bounds.Height)) return;
                sessionOriginX = bounds.X;
                sessionOriginY = bounds.Y;
                width = bounds.Width;
                height = bounds.Height;
            }
            catch { }
        }

        /// <summary>
        /// Unisce le celle modificate in rettangoli: da ogni cella libera si allarga a destra, poi
        /// in basso finché l'intera riga è modificata, entro gli span massimi. L'ultima riga e
        /// colonna assorbono il resto della divisione, come in GetMergedDirtyRects.
        /// </summary>
        internal static List<DirtyGridRect> MergeDirtyMaskToRects(bool[] mask, int width, int height, int maxSpanCols, int maxSpanRows)
        {
            var rects = new List<DirtyGridRect>();
            // Cell sizes come from integer division. For example, 1921 pixels over 16 columns
            // gives cells 120 wide, and the remainder goes to the last column.
            int cellW = width / DiffGridCols, cellH = height / DiffGridRows;
            // Marks cells already inside a rectangle, so each dirty cell lands in exactly one
            // rectangle.
            bool[] taken = new bool[mask.Length];
            for (int row = 0; row < DiffGridRows; row++)
            {
                for (int col = 0; col < DiffGridCols; col++)
                {
                    int idx = row * DiffGridCols + col;
                    if (!mask[idx] || taken[idx]) continue;
                    // Grows right while the next cell is dirty, not yet taken, inside the grid and
                    // under maxSpanCols.
                    int spanCols = 1;
                    while (col + spanCols < DiffGridCols && spanCols < maxSpanCols && mask[idx + spanCols] && !taken[idx + spanCols]) spanCols++;
                    // Grows down only while the whole run of spanCols cells in the next row is
                    // dirty and free, so the result stays a solid rectangle.
                    int spanRows = 1;
                    while (row + spanRows < DiffGridRows && spanRows < maxSpanRows && IsFreeDirtyRun(mask, taken, (row + spanRows) * DiffGridCols + col, spanCols)) spanRows++;
                    for (int r = 0; r < spanRows; r++)
                        for (int c = 0; c < spanCols; c++)
                            taken[idx + r * DiffGridCols + c] = true;
                    // Converts to pixels, with the last column or row running to the full edge.
                    // With 16 columns, width 1921 and cellW 120, a span of 3 from column 13 gives
                    // X 1560 and W 361.
                    int x = col * cellW, y = row * cellH;
                    rects.Add(new DirtyGridRect
                    {
                        Col = col, Row = row, ColSpan = spanCols, RowSpan = spanRows,
                        X = x, Y = y,
                        W = (col + spanCols == DiffGridCols ? width : (col + spanCols) * cellW) - x,
                        H = (row + spanRows == DiffGridRows ? height : (row + spanRows) * cellH) - y,
                    });
                }
            }
            return rects;
        }

        /// <summary>
        /// True only when all count cells from start are dirty and not yet taken. The caller's runs
        /// never cross a row end.
        /// </summary>
        private static bool IsFreeDirtyRun(bool[] mask, bool[] taken, int start, int count)
        {
            for (int i = start; i < start + count; i++)
                if (!mask[i] || taken[i]) return false;
            return true;
        }

        /// <summary>
        /// Stream dello schermo via relay finché la sessione resta sul relay, su un client MQTT
        /// dedicato (quello principale se non si connette); poi torna pronto se la sessione non è
        /// passata in LAN.
        /// </summary>
        private async Task StreamScreenMqtt(string requesterId, string token, SessionCipher cipher)
        {
            // Frames are published on the requesting client's room topic.
            string topic = "belrenor/room/" + requesterId + "/client";
            MqttClient streamClient = null;
            try
            {
                MqttClient main = mqttClient;
                // A second MQTT connection with its own random suffix, so video does not share the
                // main client's connection.
                streamClient = new MqttClient("rds-" + myId + "-" + SecurityHelper.GenerateRandomHex(2)) { LowSendBufferMode = true };
                // Messages arriving on this connection go to the same HandleMessage as the main
                // client.
                streamClient.SetExclusiveMessageHandler(HandleMessage);
                try
                {
                    // Prefers the broker host the main client is connected to. On failure the
                    // stream client is dropped, and sends fall back to mqttClient.
                    await streamClient.ConnectWithPreferredHostAsync(main != null ? main.ConnectedHost : null).ConfigureAwait(false);
                    // Published so it can be found from outside; finally clears it only if it
                    // still points at this client.
                    activeMqttStreamClient = streamClient;
                }
                catch
                {
                    streamClient.Dispose();
                    streamClient = null;
                }
                await RunScreenPumpAsync(() => IsMqttSessionStillActive(token), RelayMaxEncryptedBytes, (batches, frameSeq) =>
                {
                    // mqttClient is read on every send, so the fallback uses whatever main client
                    // is current.
                    MqttClient sender = streamClient ?? mqttClient;
                    // With no client at all the frame is dropped, and 0 ms is reported to the
                    // quality logic.
                    if (sender == null) return Task.FromResult(0L);
                    // Clients that do not ack frames get the plain batch path instead of encrypted
                    // frame batches.
                    if (!hostClientSupportsFrameAck)
                        return PublishPlainBatchesAndMeasureMsAsync(sender, topic, cipher, batches, frameSeq);
                    return MeasureMsAsync(sender.PublishEncryptedFrameBatchesAsync(topic, cipher, batches, frameSeq));
                }).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                if (streamClient != null)
                {
                    if (ReferenceEquals(activeMqttStreamClient, streamClient)) activeMqttStreamClient = null;
                    streamClient.Dispose();
                }
                // Runs after any outcome, including exceptions, so the relay session returns to
                // ready unless it was upgraded.
                ResetMqttSessionToReadyIfNotUpgraded(token);
            }
        }

        /// <summary>Stream dello schermo sul socket di una sessione LAN, finché il socket resta quello della sessione.</summary>
        private async Task StreamScreenTcp(TcpClient client, BinaryWriter writer, object writeLock, SessionCipher cipher, CancellationToken ct)
        {
            // Live while the token is not cancelled and this socket still owns the session. The
            // owner is read under sessionLock because the resume and reset paths change it.
            Func<bool> active = () =>
            {
                lock (sessionLock) return !ct.IsCancellationRequested && activeTcpSessionClient == client;
            };
            try
            {
                // The writes run on the thread pool under writeLock, so a frame's batches and its
                // FRM_SYN sit together on the socket. The measured time includes waiting for the
                // lock.
                await RunScreenPumpAsync(active, TcpMaxEncryptedBytes, (batches, frameSeq) => MeasureMsAsync(Task.Run(() =>
                {
                    lock (writeLock)
                    {
                        foreach (byte[] batch in batches)
                            SessionCipher.WriteFramedPacket(writer.BaseStream, cipher.Encrypt(BelreNorProtocol.VideoFrameTag, batch, 0, batch.Length));
                        // Clients that ack frames also get the frame number, as text with tag 1,
                        // after the batches.
                        if (hostClientSupportsFrameAck)
                            SessionCipher.WriteFramedPacket(writer.BaseStream, cipher.EncryptString(1, "FRM_SYN|" + frameSeq));
                        writer.Flush();
                    }
                }))).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Times from this call until the send task finishes; the task is already running when it
        /// arrives here.
        /// </summary>
        private static async Task<long> MeasureMsAsync(Task send)
        {
            Stopwatch sw = Stopwatch.StartNew();
            await send.ConfigureAwait(false);
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Il ciclo comune ai due trasporti: cattura, celle modificate (tutto lo schermo oltre
        /// FullFrameCellThreshold o al primo frame), JPEG in batch DIF2, invio, qualità adattiva;
        /// a schermo fermo rimanda più nitide le celle inviate a bassa qualità. Con gli ack dei
        /// frame non più di MaxFramesInFlight frame senza conferma.
        /// </summary>
        private async Task RunScreenPumpAsync(Func<bool> isActive, int maxEncryptedBytes, Func<List<byte[]>, int, Task<long>> send)
        {
            // Cell hashes from the previous capture, compared by GetMergedDirtyRects to find
            // changed cells.
            var prevHashes = new ulong[DiffGridCellCount];
            // Cells whose latest send was below SharpJpegQuality, still waiting for a sharp
            // resend.
            var needsSharpen = new bool[DiffGridCellCount];
            // An all-true mask. With the full grid as the span limit, it merges into one rectangle
            // covering the screen.
            var allCells = new bool[DiffGridCellCount];
            for (int i = 0; i < allCells.Length; i++) allCells[i] = true;
            bool hasPendingSharpen = false;
            // A pixel buffer reused across frames; GetMergedDirtyRects can replace it through ref.
            int[] reusablePixels = null;
            long quality = InitialJpegQuality;
            using (var grabber = new ScreenGrabber())
            {
                while (isActive())
                {
                    // Waits for room in the ack window before capturing, so the capture is as
                    // fresh as possible when sent.
                    await WaitForHostFrameAckWindowAsync(MaxFramesInFlight, FrameCreditTimeoutMs, isActive).ConfigureAwait(false);
                    Bitmap bmp = grabber.Capture(sessionOriginX, sessionOriginY, sessionScreenWidth, sessionScreenHeight);
                    if (forceFullFrameRefresh)
                    {
                        forceFullFrameRefresh = false;
                        // Zeroing the hashes makes the next comparison start over, as on the first
                        // frame.
                        Array.Clear(prevHashes, 0, prevHashes.Length);
                    }
                    int dirtyCount;
                    List<DirtyGridRect> rects;
                    GetMergedDirtyRects(bmp, prevHashes, ref reusablePixels, DiffGridCols, DiffGridRows, out dirtyCount, out rects);
                    long frameQuality = quality;
                    // Past the threshold, the whole screen goes out as one rectangle rather than
                    // many pieces.
                    if (dirtyCount > FullFrameCellThreshold)
                        rects = MergeDirtyMaskToRects(allCells, bmp.Width, bmp.Height, DiffGridCols, DiffGridRows);
                    else if (dirtyCount == 0 && hasPendingSharpen)
                    {
                        rects = MergeDirtyMaskToRects(needsSharpen, bmp.Width, bmp.Height, DiffGridCols, DiffGridRows);
                        frameQuality = SharpJpegQuality;
                    }
                    // With nothing changed and nothing to sharpen, no frame is sent and no
                    // sequence number is used.
                    if (rects.Count > 0)
                    {
                        List<byte[]> batches = EncodeMergedDiffPlainBatches(rects, bmp, frameQuality, MaxSingleJpegBytes, maxEncryptedBytes);
                        // Incremented atomically because hostSentFrameSeq is a shared field, also
                        // used for frame acks.
                        int frameSeq = Interlocked.Increment(ref hostSentFrameSeq);
                        long elapsedMs = await send(batches, frameSeq).ConfigureAwait(false);
                        // Marks these cells for sharpening if they went out below 88, and clears
                        // them otherwise.
                        UpdateSharpenMaskForRects(needsSharpen, rects, frameQuality < SharpJpegQuality, ref hasPendingSharpen);
                        // Only frames sent at the current adaptive quality adjust it; sharpen
                        // resends leave it alone.
                        if (frameQuality == quality) quality = AdjustAdaptiveJpegQuality(quality, elapsedMs);
                    }
                    await Task.Delay(FrameIntervalMs).ConfigureAwait(false);
                }
            }
        }
    }
}
