using System;
using System.Threading;
using System.Windows.Forms;

namespace BelreNor
{
    /// <summary>Esegue sul thread degli appunti il lavoro che lo richiede.</summary>
    internal static class ClipboardFileUiDispatcher
    {
        private static readonly object startLock = new object();
        private static Control pump;

        /// <summary>
        /// Accoda il lavoro a un thread STA con il suo ciclo di messaggi, avviato alla prima
        /// chiamata e vivo quanto il processo; le eccezioni del lavoro si fermano lì.
        /// </summary>
        public static void Post(Action work)
        {
            lock (startLock)
            {
                if (pump == null)
                {
                    var ready = new ManualResetEvent(false);
                    var thread = new Thread(() =>
                    {
                        var control = new Control();
                        // The handle makes BeginInvoke usable; the loop then serves it.
                        IntPtr handle = control.Handle;
                        pump = control;
                        ready.Set();
                        Application.Run();
                    }) { IsBackground = true, Name = "BelreNorClipboardSTA" };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
            }
            pump.BeginInvoke(new MethodInvoker(() =>
            {
                try { work(); }
                catch { }
            }));
        }
    }
}
