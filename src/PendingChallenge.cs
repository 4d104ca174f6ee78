using System;

namespace BelreNor
{
    /// <summary>Sfida PIN in attesa: chiavi e nonce di un client finché non scade.</summary>
    internal sealed class PendingChallenge
    {
        public string Nonce;
        public string ClientPubHex;
        public string HostPubHex;
        public byte[] SharedSecret;
        public DateTime ExpiresUtc;
    }
}
