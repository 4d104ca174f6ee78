using System.Runtime.InteropServices;

namespace BelreNor
{
    /// <summary>Fluidità dello streaming: risoluzione del timer di sistema.</summary>
    internal static class DiffTransport
    {
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uMilliseconds);

        /// <summary>Porta il timer di Windows a 1 ms, così le attese fra i frame non durano 15 ms; altrove non fa nulla.</summary>
        public static void IncreaseScreenFluency()
        {
            try { timeBeginPeriod(1); } catch { }
        }
    }
}
