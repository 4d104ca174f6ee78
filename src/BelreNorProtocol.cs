namespace BelreNor
{
    /// <summary>Costanti del protocollo di sessione condivise dai trasporti.</summary>
    internal static class BelreNorProtocol
    {
        /// <summary>Tag interno dei pacchetti video (lo stesso che MqttClient usa per i frame).</summary>
        public const byte VideoFrameTag = 2;
        /// <summary>Pubblicazioni in attesa oltre le quali un batch fallito aspetta che la coda si svuoti.</summary>
        public const int OutboundQueueBackpressureSkip = 2;
        /// <summary>Attese di 4 ms al massimo prima di ritentare un batch.</summary>
        public const int RelayBackpressureWaitIterations = 50;
        /// <summary>Tentativi di ripubblicazione di un batch prima di saltarlo.</summary>
        public const int RelayPublishRetryMax = 3;
    }
}
