namespace BelreNor
{
    /// <summary>Rettangolo modificato con il suo JPEG già codificato.</summary>
    internal sealed class EncodedDirtyRect
    {
        public DirtyGridRect Rect;
        public byte[] JpegBytes;
    }
}
