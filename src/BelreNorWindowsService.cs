using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace BelreNor
{
    /// <summary>Servizio Windows che tiene in vita l'agente nella sessione utente attiva.</summary>
    public class BelreNorWindowsService : ServiceBase
    {
        /// <summary>Comando personalizzato che invia Ctrl+Alt+Canc (TriggerCtrlAltDelViaService).</summary>
        private const int CtrlAltDelCommand = 128;
        private const uint MaximumAllowed = 0x02000000;
        private const int TokenSessionId = 12;
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private readonly object agentLock = new object();
        private Process agentProcess;
        private uint agentSessionId;

        [DllImport("sas.dll")]
        private static extern void SendSAS(bool asUser);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

        public BelreNorWindowsService()
        {
            ServiceName = BelreNorServiceManager.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            stopRequested.Reset();
            // A foreground thread, so a session-scoped service that removes itself finishes the
            // removal even after the service manager has stopped it.
            new Thread(KeepAgentLoop) { Name = "BelreNorAgentKeeper" }.Start();
        }

        protected override void OnStop()
        {
            stopRequested.Set();
            lock (agentLock) StopAgentUnlocked();
        }

        protected override void OnCustomCommand(int command)
        {
            // SendSAS needs the SoftwareSASGeneration policy (EnsureSoftwareSasPolicy); where sas.dll
            // is missing nothing happens.
            if (command != CtrlAltDelCommand) return;
            try { SendSAS(false); } catch { }
        }

        /// <summary>
        /// Ogni 2 secondi: rimuove l'installazione di sessione se il suo proprietario non c'è più;
        /// altrimenti tiene l'agente nella sessione attiva, riavviandolo se è morto o se la sessione
        /// è cambiata.
        /// </summary>
        private void KeepAgentLoop()
        {
            do
            {
                try
                {
                    if (BelreNorServiceManager.IsSessionOwnerGone())
                    {
                        BelreNorServiceManager.StopSessionScopedServiceIfOwned();
                        // Without a service manager (Mono) nothing has stopped the service yet.
                        if (!stopRequested.WaitOne(0)) Stop();
                        continue;
                    }
                    lock (agentLock)
                    {
                        uint session = ActiveSessionId();
                        if (stopRequested.WaitOne(0)) break;
                        if (agentProcess != null && (agentProcess.HasExited || session != agentSessionId)) StopAgentUnlocked();
                        if (agentProcess == null)
                        {
                            agentProcess = StartAgentInSession(session);
                            agentSessionId = session;
                        }
                    }
                }
                catch { }
            }
            while (!stopRequested.WaitOne(2000));
        }

        /// <summary>Chiede all'agente di chiudersi con l'evento d'arresto; dopo 5 secondi lo termina.</summary>
        private void StopAgentUnlocked()
        {
            if (agentProcess == null) return;
            try
            {
                if (!agentProcess.HasExited)
                {
                    BelreNorServiceManager.SignalAgentShutdownEvent();
                    if (!agentProcess.WaitForExit(5000)) agentProcess.Kill();
                }
            }
            catch { }
            agentProcess.Dispose();
            agentProcess = null;
        }

        private static uint ActiveSessionId()
        {
            try { return WTSGetActiveConsoleSessionId(); }
            catch { return 0; }
        }

        /// <summary>
        /// Avvia l'agente (--agent) nella sessione indicata con il token del servizio (SYSTEM), così
        /// scrive la cartella comune e raggiunge anche il desktop di Winlogon; dove le API di
        /// Windows mancano lo avvia come semplice processo figlio. Null se l'avvio non riesce.
        /// </summary>
        private static Process StartAgentInSession(uint session)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            IntPtr token = IntPtr.Zero;
            try
            {
                using (WindowsIdentity self = WindowsIdentity.GetCurrent())
                {
                    // Identification level (1), primary token (1).
                    if (!DuplicateTokenEx(self.Token, MaximumAllowed, IntPtr.Zero, 1, 1, out token)) return null;
                }
                if (!SetTokenInformation(token, TokenSessionId, ref session, 4)) return null;
                return DesktopHelper.StartWithToken(token, exe, "--agent");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return Process.Start(new ProcessStartInfo(exe, "--agent") { UseShellExecute = false });
            }
            catch
            {
                return null;
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
