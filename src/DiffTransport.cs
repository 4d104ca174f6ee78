namespace BelreNor
{
    /// <summary>Parametri di fluidità dello streaming differenziale.</summary>
    internal static class DiffTransport
    {
        public static void IncreaseScreenFluency()
        {
        }
    }
}
