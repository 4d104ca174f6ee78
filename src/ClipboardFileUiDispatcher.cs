using System;

namespace BelreNor
{
    /// <summary>Esegue sul thread degli appunti il lavoro che lo richiede.</summary>
    internal static class ClipboardFileUiDispatcher
    {
        public static void Post(Action work)
        {
            throw new NotImplementedException();
        }
    }
}
