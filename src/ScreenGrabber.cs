using System;

namespace BelreNor
{
    /// <summary>Cattura dello schermo dell'host.</summary>
    internal sealed class ScreenGrabber
    {
        public ScreenGrabber()
        {
        }
    }
}
