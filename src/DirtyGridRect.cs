namespace BelreNor
{
    /// <summary>Rettangolo di celle modificate della griglia: celle (Col, Row, span) e pixel (X, Y, W, H).</summary>
    internal struct DirtyGridRect
    {
        public int Col, Row, ColSpan, RowSpan;
        public int X, Y, W, H;
    }
}
