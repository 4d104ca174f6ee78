using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BelreNor
{
    /// <summary>
    /// Cattura dello schermo dell'host in una bitmap 32 bpp riutilizzata fra i frame (System.Drawing,
    /// uguale su Windows e sotto X11).
    /// </summary>
    internal sealed class ScreenGrabber : IDisposable
    {
        private Bitmap frame;

        /// <summary>Una prima cattura carica subito lo stack grafico, così il primo frame di una sessione non attende.</summary>
        public ScreenGrabber()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            Capture(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        public Bitmap Capture(int x, int y, int width, int height)
        {
            if (frame == null || frame.Width != width || frame.Height != height)
            {
                if (frame != null) frame.Dispose();
                frame = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            }
            using (Graphics g = Graphics.FromImage(frame))
                g.CopyFromScreen(x, y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
            return frame;
        }

        public void Dispose()
        {
            if (frame != null) frame.Dispose();
            frame = null;
        }
    }
}
