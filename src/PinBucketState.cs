using System;

namespace BelreNor
{
    /// <summary>Tentativi PIN falliti di una chiave e blocco che ne deriva.</summary>
    internal sealed class PinBucketState
    {
        public int Failures;
        public DateTime LockedUntilUtc;
    }
}
