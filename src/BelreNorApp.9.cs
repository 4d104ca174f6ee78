using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>PID dell'agente che batte (record di battito recente di un altro processo), 0 se nessuno.</summary>
        private int ReadAgentHeartbeatPid()
        {
            int pid;
            string visibleId, pin, clientId;
            if (!BelreNorServiceManager.TryReadAgentHeartbeat(out pid, out visibleId, out pin, out clientId)) return 0;
            return pid == Process.GetCurrentProcess().Id ? 0 : pid;
        }

        /// <summary>Chiude davvero le finestre di questo processo, come il segnale di uscita del tray.</summary>
        internal static void CloseWindowsAfterElevationHandoff()
        {
            foreach (BelreNorApp window in Application.OpenForms.OfType<BelreNorApp>().ToList())
            {
                try { window.BeginInvoke(new MethodInvoker(window.ForceExitFromTraySignal)); } catch { }
            }
        }
    }
}
