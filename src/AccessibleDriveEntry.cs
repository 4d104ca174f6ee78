namespace BelreNor
{
    /// <summary>Unità elencata al client: radice, codice del tipo e percorso UNC per le unità di rete.</summary>
    internal sealed class AccessibleDriveEntry
    {
        public string RootPath;
        public string KindCode;
        public string UncPath;
    }
}
