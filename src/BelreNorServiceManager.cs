using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace BelreNor
{
    public static class BelreNorServiceManager
    {
        public const string ServiceName = "BelreNorService";
        /// <summary>Mutex stabile (non versionato) dell'agente.</summary>
        public const string AgentStableMutexName = "Global\\BelreNorAgentMutex";
        public const string AgentShutdownEventName = "Global\\BelreNorAgentShutdownEvent";
        public const string AgentWakeEventName = "Global\\BelreNorAgentWakeEvent";
        public const string TrayExitEventName = "Global\\BelreNorTrayExitEvent";
        public const string LocalTrayExitEventName = "Local\\BelreNorTrayExitEvent";
        public const string GuiSingleInstanceMutexName = "Local\\BelreNorGuiSingleInstanceMutex";
        /// <summary>Mutex di qualsiasi processo BelreNor con finestra principale aperta (utente), nominale in Global\.</summary>
        public const string GuiWindowVisibleMutexName = "Global\\BelreNorGuiWindowVisibleMutex";
        public const string ShowWindowEventName = "Local\\BelreNorShowWindowEvent";
        private const string FirewallRuleProgramName = "BelreNor Remote Assistance";
        private const string FirewallRulePortName = "BelreNor LAN TCP 8999";
        private const string UninstallRegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelreNor";
        private const string RunStartupRegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunStartupValueName = "BelreNor";
        public const string ActiveSessionMutexName = "Global\\BelreNorActiveSessionMutex";
        private static Mutex secondaryVersionMutex;

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessTokenForCheck(
            IntPtr ProcessHandle,
            uint DesiredAccess,
            out IntPtr TokenHandle);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandleForCheck(IntPtr hObject);

        public static string AgentMutexName
        {
            get { return "Global\\BelreNorAgentMutex_2611241535"; }
        }

        public static string GetInstalledAppDisplayName()
        {
            return "BelreNor QS";
        }

        /// <summary>Crea il mutex anchor della visibilità GUI lato agente.</summary>
        public static Mutex CreateAgentAnchoredGuiVisibilityMutex()
        {
            try
            {
                MutexSecurity ms = new MutexSecurity();
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                // Authenticated users get Modify and Synchronize, so a GUI in any session can open
                // this agent-owned mutex and take ownership of it.
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                ms.AddAccessRule(new MutexAccessRule(system, MutexRights.FullControl, AccessControlType.Allow));
                ms.AddAccessRule(new MutexAccessRule(admins, MutexRights.FullControl, AccessControlType.Allow));
                ms.AddAccessRule(new MutexAccessRule(users, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
                bool created;
                return new Mutex(false, GuiWindowVisibleMutexName, out created, ms);
            }
            catch
            {
                return new Mutex(false, GuiWindowVisibleMutexName);
            }
        }

        /// <summary>In agente anchored mutex già creato: TRUE se almeno una GUI utente detiene il mutex di visibilità.</summary>
        public static bool IsGuiWindowVisibleOnMutex(Mutex anchoredMutex)
        {
            if (anchoredMutex == null) return false;
            bool acq = false;
            try
            {
                acq = anchoredMutex.WaitOne(0);
                return !acq;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex hands ownership to this thread. It has to be released like a
                // normal acquisition, and it means the previous GUI owner is gone.
                acq = true;
                return false;
            }
            catch { return false; }
            finally
            {
                // Ownership taken only to probe is given back at once, so that a GUI can still
                // acquire the mutex.
                if (acq)
                {
                    try { anchoredMutex.ReleaseMutex(); }
                    catch { }
                }
            }
        }

        /// <summary>GUI utente: restituisce il mutex di visibilità se riesce ad ottenerlo senza altro detentore, altrimenti null.</summary>
        public static Mutex TryAcquireGuiWindowVisibleForUser(out bool acquiredOwnership)
        {
            acquiredOwnership = false;
            Mutex anchor = null;
            try
            {
                anchor = Mutex.OpenExisting(GuiWindowVisibleMutexName, MutexRights.Synchronize | MutexRights.Modify);
                try { acquiredOwnership = anchor.WaitOne(0); }
                catch (AbandonedMutexException) { acquiredOwnership = true; }
                if (!acquiredOwnership)
                {
                    anchor.Dispose();
                    return null;
                }
                return anchor;
            }
            catch
            {
                if (anchor != null) { try { anchor.Dispose(); } catch { } }
                return null;
            }
        }

        /// <summary>
        /// This is auto-reset, so each Set delivers one show request to one waiting GUI instance.
        /// </summary>
        public static EventWaitHandle CreateOrOpenShowWindowEvent()
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        }

        public static void SignalShowWindowEvent()
        {
            try
            {
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowWindowEventName, EventWaitHandleRights.Modify))
                {
                    ev.Set();
                }
            }
            catch { }
        }

        /// <summary>
        /// Tray exit coordinata: evento in Global\ accessibile agli utenti autenticati, con ripiego sull'evento Local\.
        /// </summary>
        public static EventWaitHandle CreateOrOpenTrayExitEvent(bool resetInitial)
        {
            try
            {
                EventWaitHandleSecurity sec = new EventWaitHandleSecurity();
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                sec.AddAccessRule(new EventWaitHandleAccessRule(system, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new EventWaitHandleAccessRule(admins, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                // Authenticated users can set, wait on and read the permissions of the event, so a
                // non-elevated tray in another session can open it across sessions.
                sec.AddAccessRule(new EventWaitHandleAccessRule(users, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize | EventWaitHandleRights.ReadPermissions, AccessControlType.Allow));
                bool created;
                // A manual-reset event stays signalled until it is reset, so every tray that waits
                // on it sees the exit.
                EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, TrayExitEventName, out created, sec);
                if (resetInitial)
                {
                    try { ev.Reset(); }
                    catch { }
                }
                return ev;
            }
            catch
            {
                // If the secured Global event cannot be created (for example without the required
                // privilege), the caller falls back to the event in its own session namespace.
                return CreateOrOpenLocalTrayExitEvent(resetInitial);
            }
        }

        public static EventWaitHandle CreateOrOpenLocalTrayExitEvent(bool resetInitial)
        {
            EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, LocalTrayExitEventName);
            if (resetInitial)
            {
                try { ev.Reset(); }
                catch { }
            }
            return ev;
        }

        /// <summary>
        /// Segnala chiusura tray/GUI corrente su entrambi i canali:
        /// il Local (sessione GUI) ed il Global (sessione agente).
        /// </summary>
        public static void SignalTrayExitEvent()
        {
            try
            {
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(LocalTrayExitEventName, EventWaitHandleRights.Modify))
                {
                    ev.Set();
                }
            }
            catch { }
            try
            {
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(TrayExitEventName, EventWaitHandleRights.Modify))
                {
                    ev.Set();
                }
            }
            catch { }
        }

        public static void StopInstalledTrayProcessesInCurrentSession()
        {
            try
            {
                string exe = GetInstalledBinaryPathNoCreate();
                string dir = Path.GetDirectoryName(exe) ?? "";
                if (string.IsNullOrEmpty(dir)) return;
                Process current = Process.GetCurrentProcess();
                int selfPid = current.Id;
                int sessionId = current.SessionId;

                foreach (Process proc in Process.GetProcessesByName(RunStartupValueName))
                {
                    using (proc)
                    {
                        try
                        {
                            if (proc.Id == selfPid) continue;
                            // Only processes in the caller's session are considered, so trays of
                            // other logged-on users are not affected.
                            if (proc.SessionId != sessionId) continue;
                            if (proc.HasExited) continue;
                            string path = "";
                            try
                            {
                                if (proc.MainModule != null) path = proc.MainModule.FileName ?? "";
                            }
                            catch { }
                            if (string.IsNullOrEmpty(path)) continue;
                            // Only processes whose image is inside the installed service folder
                            // are killed. Other copies with the same process name are left
                            // running.
                            if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;

                            // Processes running as LocalSystem are skipped, so only the user's own
                            // tray copies from the installed folder are stopped.
                            if (IsProcessRunningAsLocalSystem(proc)) continue;

                            try { proc.Kill(); }
                            catch { }
                            try { proc.WaitForExit(2000); }
                            catch { }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any failure to open or read the token returns true. Callers then skip the process, so a
        /// process they cannot inspect is never killed.
        /// </summary>
        private static bool IsProcessRunningAsLocalSystem(Process proc)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                const uint TOKEN_QUERY = 0x0008;
                if (!OpenProcessTokenForCheck(proc.Handle, TOKEN_QUERY, out token) || token == IntPtr.Zero)
                {
                    return true;
                }
                using (WindowsIdentity id = new WindowsIdentity(token))
                {
                    return id.IsSystem;
                }
            }
            catch
            {
                return true;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    try { CloseHandleForCheck(token); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Forza la promozione della tray icon nella notification tray di Windows (icona sempre visibile,
        /// non spostata in overflow dietro la freccia "Mostra icone nascoste"). Windows mantiene le
        /// preferenze delle tray icon per utente sotto HKCU\Control Panel\NotifyIconSettings\{GUID},
        /// con campi: ExecutablePath (path completo dell'exe), InitialTooltip, IsPromoted (DWORD 0/1).
        /// Scriviamo IsPromoted=1 per qualsiasi icona riconosciuta come BelreNor.
        /// </summary>
        public static void PromoteTrayIconNextToClock()
        {
            try
            {
                string currentExe = "";
                try { currentExe = Process.GetCurrentProcess().MainModule.FileName ?? ""; }
                catch { }
                // Nome file dell'exe corrente, usato per riconoscere icone registrate da altre directory.
                string fallbackBin = !string.IsNullOrEmpty(currentExe) ? Path.GetFileName(currentExe) : "BelreNor.exe";

                // The root key is opened read-only just to list its subkeys. Each subkey is then
                // reopened writable on its own, so one failure skips only that entry.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", false))
                {
                    if (root == null) return;
                    string[] guids = root.GetSubKeyNames();
                    for (int i = 0; i < guids.Length; i++)
                    {
                        try
                        {
                            using (RegistryKey sub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings\" + guids[i], true))
                            {
                                if (sub == null) continue;
                                string existingPath = sub.GetValue("ExecutablePath") as string ?? "";
                                string existingTip = sub.GetValue("InitialTooltip") as string ?? "";

                                bool match = false;
                                // The first rule matches the exact current executable path. The
                                // second matches the installed layout or the same file name, but
                                // only when the tooltip is empty or starts with BelreNor. The third
                                // matches on tooltip alone.
                                if (!string.IsNullOrEmpty(currentExe) &&
                                    existingPath.EndsWith(currentExe, StringComparison.OrdinalIgnoreCase))
                                {
                                    match = true;
                                }
                                else if (!string.IsNullOrEmpty(existingPath) &&
                                         (existingPath.IndexOf(@"\BelreNor\service\BelreNor.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          existingPath.EndsWith(@"\" + fallbackBin, StringComparison.OrdinalIgnoreCase)) &&
                                         (string.IsNullOrEmpty(existingTip) ||
                                          existingTip.StartsWith(RunStartupValueName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    match = true;
                                }
                                else if (string.Equals(existingTip, "BelreNor QS", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(existingTip, RunStartupValueName, StringComparison.OrdinalIgnoreCase))
                                {
                                    match = true;
                                }

                                if (match)
                                {
                                    // Only IsPromoted is written. Entries that do not match are
                                    // left untouched.
                                    sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        public static EventWaitHandle CreateOrOpenAgentWakeEvent()
        {
            try
            {
                EventWaitHandleSecurity sec = new EventWaitHandleSecurity();
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                sec.AddAccessRule(new EventWaitHandleAccessRule(system, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new EventWaitHandleAccessRule(admins, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new EventWaitHandleAccessRule(users, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                bool created;
                // As an auto-reset event, each Set wakes a single waiter and then clears itself.
                return new EventWaitHandle(false, EventResetMode.AutoReset, AgentWakeEventName, out created, sec);
            }
            catch
            {
                return new EventWaitHandle(false, EventResetMode.AutoReset, AgentWakeEventName);
            }
        }

        public static void SignalAgentWakeEvent()
        {
            try
            {
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(AgentWakeEventName, EventWaitHandleRights.Modify))
                {
                    ev.Set();
                }
            }
            catch { }
        }

        public static EventWaitHandle CreateOrOpenAgentShutdownEvent(bool resetInitial)
        {
            try
            {
                // Unlike the other events, no rule is added for ordinary users here, so only
                // SYSTEM and Administrators can open it.
                EventWaitHandleSecurity sec = new EventWaitHandleSecurity();
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                sec.AddAccessRule(new EventWaitHandleAccessRule(system, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new EventWaitHandleAccessRule(admins, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                bool created;
                EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, AgentShutdownEventName, out created, sec);
                if (resetInitial)
                {
                    try { ev.Reset(); } catch { }
                }
                return FollowShutdownFlagOnMono(ev, resetInitial);
            }
            catch
            {
                EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, AgentShutdownEventName);
                if (resetInitial)
                {
                    try { ev.Reset(); } catch { }
                }
                return FollowShutdownFlagOnMono(ev, resetInitial);
            }
        }

        private static string GetAgentShutdownFlagPath()
        {
            return Path.Combine(HostConfig.GetSharedDirPath(), "agent_shutdown.flag");
        }

        /// <summary>
        /// Mono tiene gli eventi con nome dentro un solo processo: lì l'evento d'arresto segue un
        /// file di segnale nella cartella comune, scritto da SignalAgentShutdownEvent e cancellato
        /// come il Reset iniziale. Su Windows l'evento resta com'è.
        /// </summary>
        private static EventWaitHandle FollowShutdownFlagOnMono(EventWaitHandle ev, bool resetInitial)
        {
            if (Type.GetType("Mono.Runtime") == null) return ev;
            string flag = GetAgentShutdownFlagPath();
            if (resetInitial)
            {
                try { File.Delete(flag); } catch { }
            }
            // The thread ends when the event is disposed, because WaitOne then throws.
            new Thread(() =>
            {
                try { while (!ev.WaitOne(250)) if (File.Exists(flag)) ev.Set(); }
                catch { }
            }) { IsBackground = true }.Start();
            return ev;
        }

        public static void SignalAgentShutdownEvent()
        {
            try
            {
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(AgentShutdownEventName, EventWaitHandleRights.Modify))
                {
                    ev.Set();
                }
            }
            catch { }
            if (Type.GetType("Mono.Runtime") != null)
            {
                try
                {
                    HostConfig.EnsureSecuredSharedDirOnce();
                    File.WriteAllText(GetAgentShutdownFlagPath(), "");
                }
                catch { }
            }
        }

        private static string GetAgentStateFilePath()
        {
            return Path.Combine(HostConfig.GetSharedDirPath(), "agent_state.txt");
        }

        public static void WriteAgentState(string hostId, bool mqttOnline, bool hostingSession, bool hasServicePin)
        {
            try
            {
                HostConfig.EnsureSecuredSharedDirOnce();
                string path = GetAgentStateFilePath();
                HostConfig.ThrowIfReparsePoint(path);
                // The field order here must match what TryReadLiveAgentState parses. The hostId is
                // written as-is, so a value that contains '|' would shift the fields that follow
                // it.
                string buf = "2611241535" + "|" + DateTime.UtcNow.Ticks.ToString() + "|" + (mqttOnline ? "1" : "0") + "|" + (hostingSession ? "1" : "0") + "|" + (hostId ?? "") + "|" + (hasServicePin ? "1" : "0");
                // The writer keeps refreshing the UTC timestamp. Readers treat anything older than
                // 8 seconds as stale, so writes must come more often than that.
                File.WriteAllText(path, buf);
            }
            catch
            {
            }
        }

        private static string GetAgentHeartbeatFilePath()
        {
            return Path.Combine(HostConfig.GetSharedDirPath(), "agent_heartbeat.txt");
        }

        /// <summary>
        /// Record di battito dell'agente, una riga pid|utcTicks|idVisibile|pin|clientId, riscritta
        /// ogni pochi secondi da RunAgentHeartbeatFileLoopAsync.
        /// </summary>
        public static void WriteAgentHeartbeat(int pid, string visibleId, string pin, string clientId)
        {
            try
            {
                HostConfig.EnsureSecuredSharedDirOnce();
                string path = GetAgentHeartbeatFilePath();
                HostConfig.ThrowIfReparsePoint(path);
                File.WriteAllText(path, pid + "|" + DateTime.UtcNow.Ticks + "|" + (visibleId ?? "") + "|" + (pin ?? "") + "|" + (clientId ?? ""));
            }
            catch
            {
            }
        }

        /// <summary>Legge il record di battito; false se manca o è più vecchio di 8 secondi, come lo stato dell'agente.</summary>
        internal static bool TryReadAgentHeartbeat(out int pid, out string visibleId, out string pin, out string clientId)
        {
            pid = 0;
            visibleId = pin = clientId = "";
            try
            {
                string path = GetAgentHeartbeatFilePath();
                if (!File.Exists(path)) return false;
                string[] parts = File.ReadAllText(path).Trim().Split('|');
                long ticks;
                if (parts.Length < 5 || !int.TryParse(parts[0], out pid) || !long.TryParse(parts[1], out ticks)) return false;
                long ageMs = (DateTime.UtcNow.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
                if (ageMs < -5000 || ageMs > 8000) return false;
                visibleId = parts[2];
                pin = parts[3];
                clientId = parts[4];
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>PIN e client dell'ultimo battito, e se una finestra utente risulta aperta.</summary>
        public static void ReadLiveAgentState(out string pin, out string clientId, out bool userHadForm)
        {
            int pid;
            string visibleId;
            TryReadAgentHeartbeat(out pid, out visibleId, out pin, out clientId);
            userHadForm = IsGlobalMutexHeld(GuiWindowVisibleMutexName);
        }

        /// <summary>Vero se il battito è recente, viene da <paramref name="pid"/> e quel processo è ancora in vita.</summary>
        private static bool IsAgentBeating(int pid, out string clientId)
        {
            int beatPid;
            string visibleId, pin;
            if (!TryReadAgentHeartbeat(out beatPid, out visibleId, out pin, out clientId) || beatPid != pid) return false;
            try
            {
                using (Process.GetProcessById(pid)) return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attende che l'agente <paramref name="pid"/>, subentrato dopo l'elevazione, smetta di
        /// battere: allora la finestra torna a registrarsi sul broker. Falso subito se nessun agente
        /// è subentrato (pid 0), falso allo scadere se l'agente resta.
        /// </summary>
        public static bool WaitForMqttRestartAfterElevationPid(int pid, int timeoutMs, int intervalMs)
        {
            if (pid <= 0) return false;
            string clientId;
            for (int waited = 0; waited < timeoutMs; waited += intervalMs)
            {
                if (!IsAgentBeating(pid, out clientId)) return true;
                Thread.Sleep(intervalMs);
            }
            return false;
        }

        /// <summary>Installazione permanente: sveglia l'agente che batte, perché serva lui la sessione utente.</summary>
        public static void HandOffAgentToUserSessionIfPresent()
        {
            int pid;
            string visibleId, pin, clientId;
            if (TryReadAgentHeartbeat(out pid, out visibleId, out pin, out clientId)) SignalAgentWakeEvent();
        }

        /// <summary>
        /// Il passaggio è riuscito se l'agente <paramref name="pid"/> è in vita e serve un client:
        /// allora la finestra elevata si chiude. Altrimenti non fa nulla e la finestra resta.
        /// </summary>
        public static void ShutdownElevatedGuiAfterSuccessfulElevationHandoff(int pid)
        {
            string clientId;
            if (IsAgentBeating(pid, out clientId) && clientId.Length > 0) BelreNorApp.CloseWindowsAfterElevationHandoff();
        }

        /// <summary>
        /// The state file is a single line of pipe-separated fields:
        /// build|utcTicks|mqtt|hosting|hostId|pin. The sixth field is optional, so a five-field
        /// line is accepted and the pin flag is reported as false.
        /// </summary>
        public static bool TryReadLiveAgentState(out bool mqttOnline, out bool hostingSession, out string agentHostId, out bool agentHasPin)
        {
            string ignoredBuild;
            return TryReadLiveAgentState(out mqttOnline, out hostingSession, out agentHostId, out agentHasPin, out ignoredBuild);
        }

        public static bool TryReadLiveAgentState(out bool mqttOnline, out bool hostingSession, out string agentHostId, out bool agentHasPin, out string agentBuildVersion)
        {
            mqttOnline = false;
            hostingSession = false;
            agentHostId = "";
            agentHasPin = false;
            agentBuildVersion = "";
            try
            {
                string path = GetAgentStateFilePath();
                if (!File.Exists(path)) return false;
                string txt = File.ReadAllText(path).Trim();
                string[] parts = txt.Split('|');
                if (parts.Length < 5) return false;
                string fileBuild = (parts[0] ?? "").Trim();
                // The state is ignored unless an agent mutex is present (stable, current-build, or
                // the build named in the file). This stops a stale file left by a dead agent from
                // being reported as live.
                if (!IsBackgroundAgentRunningForBuild(fileBuild)) return false;
                long ticks;
                if (!long.TryParse(parts[1], out ticks)) return false;
                // Ticks are converted to milliseconds. For example, a file written 3 seconds ago
                // gives ageMs = 3000 and is accepted. One written 9 seconds ago gives 9000 and is
                // rejected. A timestamp up to 5 seconds in the future is tolerated.
                long ageMs = (DateTime.UtcNow.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
                if (ageMs < -5000 || ageMs > 8000) return false;
                agentBuildVersion = fileBuild;
                mqttOnline = parts[2] == "1";
                hostingSession = parts[3] == "1";
                agentHostId = parts[4];
                agentHasPin = parts.Length >= 6 && parts[5] == "1";
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static string GetSessionOwnerFilePath()
        {
            return Path.Combine(HostConfig.GetSharedDirPath(), "session_owner.pid");
        }

        public static bool IsServiceInstalled()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController sc in services)
                {
                    if (String.Equals(sc.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A session-scoped install writes the owner file, so an installed service without that
        /// file counts as permanent.
        /// </summary>
        public static bool IsPermanentUnattendedInstalled()
        {
            return IsServiceInstalled() && !File.Exists(GetSessionOwnerFilePath());
        }

        public static bool IsServiceRunning()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsBackgroundAgentRunning()
        {
            // Either mutex counts: the stable name for any build, or the versioned name for this
            // build.
            return IsGlobalMutexHeld(AgentStableMutexName) || IsGlobalMutexHeld(AgentMutexName);
        }

        public static bool IsInstalledAgentMatchingCurrentBuild()
        {
            return IsGlobalMutexHeld(AgentMutexName);
        }

        public static bool ShouldCurrentProcessUpgradeInstalledService()
        {
            // An upgrade is only considered for a permanent install whose binary differs from this
            // executable.
            if (!IsPermanentUnattendedInstalled()) return false;
            if (IsInstalledBinarySameAsCurrentProcess()) return false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallRegistrySubKey, false))
                {
                    if (key != null)
                    {
                        string installedBuild = (key.GetValue("DisplayVersion") as string ?? "").Trim();
                        // Non sostituire un'installazione con build più recente.
                        if (installedBuild.Length == "2611241535".Length && string.CompareOrdinal("2611241535", installedBuild) < 0)
                            return false;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// True se il binario installato service\BelreNor.exe coincide con l'exe attualmente in esecuzione
        /// (stesso percorso, oppure stessa dimensione e stesso SHA256).
        /// </summary>
        public static bool IsInstalledBinarySameAsCurrentProcess()
        {
            try
            {
                string installed = GetInstalledBinaryPathNoCreate();
                if (string.IsNullOrEmpty(installed) || !File.Exists(installed))
                {
                    return false;
                }
                string current = "";
                try { current = Process.GetCurrentProcess().MainModule.FileName ?? ""; }
                catch { }
                if (string.IsNullOrEmpty(current) || !File.Exists(current))
                {
                    return false;
                }
                // Equal full paths mean this process is the installed binary itself. Otherwise
                // files of different length are rejected before both are hashed.
                if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                FileInfo fiA = new FileInfo(current);
                FileInfo fiB = new FileInfo(installed);
                if (fiA.Length != fiB.Length) return false;

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hashA = sha.ComputeHash(File.ReadAllBytes(current));
                    byte[] hashB = sha.ComputeHash(File.ReadAllBytes(installed));
                    if (hashA.Length != hashB.Length) return false;
                    for (int i = 0; i < hashA.Length; i++)
                    {
                        if (hashA[i] != hashB[i]) return false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsBackgroundAgentRunningForBuild(string buildVersion)
        {
            if (IsGlobalMutexHeld(AgentStableMutexName) || IsGlobalMutexHeld(AgentMutexName))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(buildVersion) && IsGlobalMutexHeld("Global\\BelreNorAgentMutex_" + buildVersion))
            {
                return true;
            }
            return false;
        }

        /// <summary>Sessione remota mediata dall'agente (mutex nominale cross-session).</summary>
        public static bool IsAnyAgentSessionActive()
        {
            return IsGlobalMutexHeld(ActiveSessionMutexName);
        }

        /// <summary>
        /// This only tests whether the named mutex exists, which means some process still has a
        /// handle to it. It does not test who owns it. An access-denied error also means the object
        /// exists, so that case counts as held.
        /// </summary>
        private static bool IsGlobalMutexHeld(string name)
        {
            Mutex created = null;
            try
            {
                // Synchronize is enough for the open to succeed, and the handle is closed straight
                // away in the finally block.
                created = Mutex.OpenExisting(name, MutexRights.Synchronize);
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (created != null) created.Dispose();
            }
        }

        /// <summary>
        /// The mutex is created already owned. When createdNew is false, another process created
        /// the stable mutex first, so the versioned mutex is not created.
        /// </summary>
        public static Mutex TryAcquireAgentMutex(out bool createdNew)
        {
            Mutex m = CreateSecuredGlobalMutex(AgentStableMutexName, out createdNew);
            if (!createdNew) return m;
            bool dummy;
            // The versioned mutex is kept in a static field so the handle stays open for the life
            // of the process. This lets other builds detect this exact build through
            // IsInstalledAgentMatchingCurrentBuild.
            secondaryVersionMutex = CreateSecuredGlobalMutex(AgentMutexName, out dummy);
            return m;
        }

        public static Mutex CreateActiveSessionMutex()
        {
            bool dummy;
            return CreateSecuredGlobalMutex(ActiveSessionMutexName, out dummy);
        }

        private static Mutex CreateSecuredGlobalMutex(string mutexName, out bool createdNew)
        {
            createdNew = false;
            try
            {
                MutexSecurity sec = new MutexSecurity();
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                sec.AddAccessRule(new MutexAccessRule(system, MutexRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new MutexAccessRule(admins, MutexRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new MutexAccessRule(users, MutexRights.Synchronize | MutexRights.ReadPermissions, AccessControlType.Allow));
                // initiallyOwned is true, so the calling thread owns the mutex whenever it creates
                // it. Authenticated users only get Synchronize and ReadPermissions, so they can
                // detect the mutex and wait on it but cannot change it.
                return new Mutex(true, mutexName, out createdNew, sec);
            }
            catch
            {
                // This fallback runs without an explicit ACL and gets the default security of the
                // caller.
                return new Mutex(true, mutexName, out createdNew);
            }
        }

        internal static string GetInstalledBinaryPathNoCreate()
        {
            return Path.Combine(HostConfig.GetSharedDirPath(), @"service\BelreNor.exe");
        }

        private static string GetLocalServiceExePath()
        {
            // The reparse-point check runs both before and after the folder is created, so a
            // junction put in place at that moment is also rejected.
            string shared = HostConfig.EnsureSecuredSharedDir();
            string dir = Path.Combine(shared, "service");
            HostConfig.ThrowIfReparsePoint(dir);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            HostConfig.ThrowIfReparsePoint(dir);
            SecureServiceBinaryDirectory(dir);
            string path = Path.Combine(dir, "BelreNor.exe");
            HostConfig.ThrowIfReparsePoint(path);
            return path;
        }

        /// <summary>
        /// Abilita la generazione software di Ctrl+Alt+Del tramite la policy SoftwareSASGeneration.
        /// </summary>
        private static void EnsureSoftwareSasPolicy()
        {
            // SoftwareSASGeneration: 0=None, 1=Services, 2=Ease of Access, 3=Both
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    if (k != null)
                    {
                        // A value of 3 allows both services and Ease of Access applications to
                        // generate the secure attention sequence. The value is removed again when
                        // the service is uninstalled.
                        k.SetValue("SoftwareSASGeneration", 3, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        private static bool AreFilesIdentical(string pathA, string pathB)
        {
            try
            {
                // Matching path strings count as identical without reading either file. The byte
                // loop relies on the length check above, which guarantees both arrays have the
                // same size.
                if (String.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase)) return true;
                if (!File.Exists(pathA) || !File.Exists(pathB)) return false;
                FileInfo a = new FileInfo(pathA);
                FileInfo b = new FileInfo(pathB);
                if (a.Length != b.Length) return false;
                byte[] da = File.ReadAllBytes(pathA);
                byte[] db = File.ReadAllBytes(pathB);
                for (int i = 0; i < da.Length; i++)
                    if (da[i] != db[i]) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike StopInstalledTrayProcessesInCurrentSession, this kills matching processes in
        /// every session and does not check the account they run under. It runs only while the
        /// binary is being replaced or removed.
        /// </summary>
        private static void TerminateServiceFolderProcesses(string serviceExe)
        {
            try
            {
                string dir = Path.GetDirectoryName(serviceExe) ?? "";
                int selfPid = Process.GetCurrentProcess().Id;
                foreach (Process p in Process.GetProcessesByName("BelreNor"))
                {
                    using (p)
                    {
                        try
                        {
                            if (p.Id == selfPid) continue;
                            if (p.HasExited) continue;
                            string path = "";
                            try { if (p.MainModule != null) path = p.MainModule.FileName ?? ""; }
                            catch { }
                            if (!string.IsNullOrEmpty(path) &&
                                !string.IsNullOrEmpty(dir) &&
                                path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                            {
                                try { p.Kill(); }
                                catch { }
                                try { p.WaitForExit(2000); }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void CopyBinaryWithRetries(string src, string dst)
        {
            // The comparison is on the path string only. A copy onto itself would fail with a
            // file-in-use error.
            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase)) return;
            HostConfig.ThrowIfReparsePoint(dst);

            // Cleanup di backup .old orfani lasciati da una copia precedente
            // (un binario bloccato viene rinominato come "BelreNor.exe.<ticks>.old" nella directory service).
            try
            {
                string serviceDir = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(serviceDir) && Directory.Exists(serviceDir))
                {
                    string[] oldFiles = Directory.GetFiles(serviceDir, "*.old");
                    foreach (string old in oldFiles)
                    {
                        try { File.Delete(old); }
                        catch { }
                    }
                }
            }
            catch { }

            // There are up to six attempts 400 ms apart. On the fourth attempt (index 3),
            // processes running from the service folder are killed and the locked target is
            // renamed aside. The last failure is rethrown to the caller.
            const int maxAttempts = 6;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    HostConfig.ThrowIfReparsePoint(dst);
                    File.Copy(src, dst, true);
                    // After the copy, the target's own ACL is reset so that it takes the rules
                    // inherited from the secured service directory.
                    ResetServiceBinaryFilePermissions(dst);
                    break;
                }
                catch
                {
                    // A running executable can usually be renamed even when it cannot be
                    // overwritten. The renamed file gets a unique ticks suffix and is removed by
                    // the *.old cleanup on a later copy.
                    if (attempt == 3 && File.Exists(dst))
                    {
                        TerminateServiceFolderProcesses(dst);
                        try
                        {
                            string bak = dst + "." + DateTime.UtcNow.Ticks.ToString() + ".old";
                            File.Move(dst, bak);
                        }
                        catch { }
                    }
                    if (attempt == maxAttempts - 1) throw;
                    Thread.Sleep(400);
                }
            }
        }

        /// <summary>
        /// The Start value set here is the standard service start type: 2 means automatic
        /// (permanent install) and 3 means on demand (session-scoped).
        /// </summary>
        private static void ConfigureAndStartInstalledService(string currentExe, string serviceExe, int startModeDword)
        {
            // Imposta nel registro il tipo di avvio del servizio.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
            {
                if (key != null)
                    key.SetValue("Start", startModeDword, RegistryValueKind.DWord);
            }

            // The service is stopped and the file replaced only when the bytes differ. With an
            // identical binary, a running service is left running.
            bool needsBinaryCopy = !AreFilesIdentical(currentExe, serviceExe);
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                if (needsBinaryCopy)
                {
                    if (sc.Status != ServiceControllerStatus.Stopped &&
                        sc.Status != ServiceControllerStatus.StopPending)
                    {
                        try { sc.Stop(); }
                        catch { }
                    }
                    // A stop that times out is ignored. The copy step that follows has its own
                    // kill-and-rename fallback.
                    try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); }
                    catch { }

                    TerminateServiceFolderProcesses(serviceExe);
                    CopyBinaryWithRetries(currentExe, serviceExe);
                }

                // Refresh is required because the cached Status is from before the stop and copy.
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Running &&
                    sc.Status != ServiceControllerStatus.StartPending)
                {
                    sc.Start();
                }
                // This throws a timeout if the service is not running within 15 seconds. Callers
                // turn that into a failure result.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
        }

        private static void WriteSessionOwnerPidFile(int ownerGuiPid)
        {
            // When the owner process can be opened, its start time is added as "pid|ticks", so a
            // later process that reuses the same PID can be told apart. Otherwise only the bare
            // PID is written.
            string stamp = ownerGuiPid.ToString();
            try
            {
                using (Process p = Process.GetProcessById(ownerGuiPid))
                {
                    if (!p.HasExited)
                    {
                        stamp = ownerGuiPid.ToString() + "|" + p.StartTime.ToUniversalTime().Ticks.ToString();
                    }
                }
            }
            catch { }
            File.WriteAllText(GetSessionOwnerFilePath(), stamp);
        }

        /// <summary>
        /// Vero se il file del proprietario nomina un processo che non c'è più, o un altro processo
        /// con lo stesso PID (l'ora di avvio scritta da WriteSessionOwnerPidFile non torna).
        /// </summary>
        internal static bool IsSessionOwnerGone()
        {
            string path = GetSessionOwnerFilePath();
            int pid;
            long startTicks;
            if (!File.Exists(path)) return false;
            string[] stamp = File.ReadAllText(path).Trim().Split('|');
            if (!int.TryParse(stamp[0], out pid)) return false;
            try
            {
                // Mono reads another process's start time with a few milliseconds of jitter, so
                // the times are compared to the second.
                using (Process p = Process.GetProcessById(pid))
                    return p.HasExited || (stamp.Length > 1 && long.TryParse(stamp[1], out startTicks)
                        && Math.Abs(p.StartTime.ToUniversalTime().Ticks - startTicks) > TimeSpan.TicksPerSecond);
            }
            catch
            {
                return true;
            }
        }

        private static string GetPrimaryShortcutFileName()
        {
            // Una sola icona "BelreNor QS"; il .lnk ha come target il binario service\BelreNor.exe.
            return "BelreNor QS.lnk";
        }

        private static string GetPrimaryShortcutDescription()
        {
            return "BelreNor QS";
        }

        private static void TryCreateShortcut(string lnkPath, string targetExePath, string description)
        {
            if (string.IsNullOrEmpty(lnkPath) || string.IsNullOrEmpty(targetExePath)) return;
            object shellObj = null;
            object shortcut = null;
            try
            {
                HostConfig.ThrowIfReparsePoint(lnkPath);
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == (Type)null) return;
                shellObj = Activator.CreateInstance(t);
                shortcut = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shellObj, new object[] { lnkPath });
                if (shortcut == null) return;
                Type sc = shortcut.GetType();
                sc.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { targetExePath });
                string wd = Path.GetDirectoryName(targetExePath) ?? "";
                if (!string.IsNullOrEmpty(wd)) sc.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { wd });
                // A null description falls back to "BelreNor".
                sc.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { description ?? RunStartupValueName });
                sc.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { targetExePath + ",0" });
                sc.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch
            {
            }
            finally
            {
                // Both COM objects are released in finally, so the WScript.Shell instance is not
                // kept alive after an early return or an exception.
                if (shortcut != null && Marshal.IsComObject(shortcut))
                {
                    try { Marshal.FinalReleaseComObject(shortcut); }
                    catch { }
                }
                if (shellObj != null && Marshal.IsComObject(shellObj))
                {
                    try { Marshal.FinalReleaseComObject(shellObj); }
                    catch { }
                }
            }
        }

        private static void CreateInstalledServiceShortcuts(string serviceExe)
        {
            try
            {
                if (string.IsNullOrEmpty(serviceExe) || !File.Exists(serviceExe)) return;
                string canonicalOnly = GetPrimaryShortcutFileName();
                string desc = GetPrimaryShortcutDescription();
                // Old shortcuts that point into the service folder are removed first, so a renamed
                // shortcut does not leave a duplicate behind.
                RemoveInstalledServiceShortcuts(serviceExe);
                string desktopPublic = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (!String.IsNullOrEmpty(desktopPublic) && Directory.Exists(desktopPublic))
                    TryCreateShortcut(Path.Combine(desktopPublic, canonicalOnly), serviceExe, desc);
                string programsCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                if (!String.IsNullOrEmpty(programsCommon) && Directory.Exists(programsCommon))
                    TryCreateShortcut(Path.Combine(programsCommon, canonicalOnly), serviceExe, desc);
            }
            catch { }
        }

        private static bool DoesShortcutTargetServiceDir(string lnkPath, string serviceDir)
        {
            if (string.IsNullOrEmpty(lnkPath) || !File.Exists(lnkPath) || string.IsNullOrEmpty(serviceDir)) return false;
            object shellObj = null;
            object shortcut = null;
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == (Type)null) return false;
                shellObj = Activator.CreateInstance(t);
                shortcut = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shellObj, new object[] { lnkPath });
                if (shortcut == null) return false;
                object target = shortcut.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, null);
                string targetPath = target as string;
                return !string.IsNullOrEmpty(targetPath) && targetPath.StartsWith(serviceDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (shortcut != null && Marshal.IsComObject(shortcut))
                {
                    try { Marshal.FinalReleaseComObject(shortcut); }
                    catch { }
                }
                if (shellObj != null && Marshal.IsComObject(shellObj))
                {
                    try { Marshal.FinalReleaseComObject(shellObj); }
                    catch { }
                }
            }
        }

        private static void RemoveInstalledServiceShortcuts(string serviceExe)
        {
            try
            {
                string serviceDir = Path.GetDirectoryName(serviceExe) ?? "";
                if (string.IsNullOrEmpty(serviceDir)) return;
                // Legacy shortcut names are included as well. A shortcut is deleted only when its
                // target is inside the service folder, so a same-named link to something else is
                // kept.
                string[] shortcutFiles = new string[] { "BelreNor QS.lnk", "BelreNor QuickSupport.lnk", "BelreNor.lnk" };
                string[] shellFolders = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                };
                foreach (string folder in shellFolders)
                {
                    if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                    for (int i = 0; i < shortcutFiles.Length; i++)
                    {
                        string candidate = Path.Combine(folder, shortcutFiles[i]);
                        try
                        {
                            if (File.Exists(candidate) && DoesShortcutTargetServiceDir(candidate, serviceDir))
                                File.Delete(candidate);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Eleva la sessione del processo GUI indicato avviando il servizio temporaneo.</summary>
        public static int ElevateSessionForPid(int ownerGuiPid, string elevateTicket, string preferredHostId)
        {
            LastError = "";
            if (ownerGuiPid <= 0)
            {
                LastError = "PID processo non valido.";
                return 1;
            }
            try
            {
                HostConfig.EnsureSecuredSharedDir();
                if (!string.IsNullOrEmpty(preferredHostId))
                {
                    HostConfig.EnsureSharedHostId(preferredHostId);
                }
                HostConfig.LoadOrCreateHostId();
                if (!string.IsNullOrEmpty(elevateTicket))
                {
                    HostConfig.SaveElevationTicket(elevateTicket);
                }
                if (!StartSessionScopedService(ownerGuiPid))
                {
                    LastError = "Avvio del servizio temporaneo non riuscito.";
                    return 1;
                }
                // This waits up to about 3.5 seconds (35 × 100 ms) for an agent mutex to appear.
                // It returns 0 even if none appears.
                for (int i = 0; i < 35; i++)
                {
                    if (IsBackgroundAgentRunning()) break;
                    Thread.Sleep(100);
                }
                return 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return 1;
            }
        }

        /// <summary>Avvia il servizio per la durata di una sessione QuickSupport (richiesta dalla GUI).</summary>
        public static bool StartSessionScopedService(int ownerGuiPid)
        {
            try
            {
                HostConfig.EnsureSecuredSharedDir();
                HostConfig.LoadOrCreateHostId();
                EnsureSoftwareSasPolicy();
                string currentExe = Assembly.GetExecutingAssembly().Location;
                string serviceExe = GetLocalServiceExePath();

                // A permanent install is kept permanent and automatic. The session owner file is
                // not written, so ending the session does not remove it.
                if (IsPermanentUnattendedInstalled())
                {
                    ConfigureAndStartInstalledService(currentExe, serviceExe, 2);
                    return true;
                }

                // The owner file has to exist before the service starts.
                // IsPermanentUnattendedInstalled and StopSessionScopedServiceIfOwned use it to
                // tell a session install from a permanent one.
                WriteSessionOwnerPidFile(ownerGuiPid);
                if (IsServiceInstalled())
                {
                    ConfigureAndStartInstalledService(currentExe, serviceExe, 3);
                    return true;
                }

                CopyBinaryWithRetries(currentExe, serviceExe);
                // An empty /LogFile= stops the installer from writing a log file next to the
                // binary.
                ManagedInstallerClass.InstallHelper(new string[] { "/LogFile=", serviceExe });
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This removes the service only when the owner file marks it as session-scoped.
        /// </summary>
        public static void StopSessionScopedServiceIfOwned()
        {
            if (File.Exists(GetSessionOwnerFilePath()))
            {
                StopAndRemoveInternal();
            }
        }

        /// <summary>
        /// The owner is changed to Administrators before the ACL is replaced, because the owner can
        /// always rewrite the DACL. Inheritance from the parent is cut off and no inherited rules
        /// are kept, so only SYSTEM, Administrators and read/execute for Users remain.
        /// </summary>
        private static void SecureServiceBinaryDirectory(string serviceDir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(serviceDir);
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                try
                {
                    DirectorySecurity acl = di.GetAccessControl(AccessControlSections.Owner);
                    IdentityReference owner = acl.GetOwner(typeof(SecurityIdentifier));
                    // The owner is left unchanged when it is already SYSTEM or Administrators.
                    if (owner != (IdentityReference)system && owner != (IdentityReference)admins)
                    {
                        acl.SetOwner(admins);
                        di.SetAccessControl(acl);
                    }
                }
                catch { }

                DirectorySecurity sec = new DirectorySecurity();
                sec.SetAccessRuleProtection(true, false);
                InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                sec.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                sec.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                sec.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(sec);

                ResetServiceBinaryFilePermissions(Path.Combine(serviceDir, "BelreNor.exe"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// This applies an empty, unprotected ACL, so the file keeps only the entries it inherits
        /// from the service directory.
        /// </summary>
        private static void ResetServiceBinaryFilePermissions(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
                HostConfig.ThrowIfReparsePoint(filePath);
                FileInfo fi = new FileInfo(filePath);
                FileSecurity fs = new FileSecurity();
                fs.SetAccessRuleProtection(false, false);
                fi.SetAccessControl(fs);
            }
            catch
            {
            }
        }

        private static void RunHiddenNetshCommand(string arguments)
        {
            try
            {
                string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string netsh = Path.Combine(systemDir, "netsh.exe");
                // If netsh.exe is not found in the System folder, the bare name is passed and
                // resolved through the search path.
                if (!File.Exists(netsh))
                {
                    netsh = "netsh.exe";
                }
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = netsh,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi))
                {
                    // netsh gets up to 8 seconds. The exit code is not checked, so a failed rule
                    // is not reported.
                    if (p != null) p.WaitForExit(8000);
                }
            }
            catch
            {
            }
        }

        private static void ConfigureWindowsFirewallRules(string serviceExe)
        {
            // Existing rules with the same names are deleted first. netsh add rule would otherwise
            // create duplicates on every reinstall.
            RemoveWindowsFirewallRules();

            if (!string.IsNullOrEmpty(serviceExe) && File.Exists(serviceExe))
            {
                RunHiddenNetshCommand(
                    "advfirewall firewall add rule name=\"" + FirewallRuleProgramName +
                    "\" dir=in action=allow program=\"" + serviceExe +
                    "\" enable=yes profile=any");
            }

            RunHiddenNetshCommand(
                "advfirewall firewall add rule name=\"" + FirewallRulePortName +
                "\" dir=in action=allow protocol=TCP localport=8999" +
                " enable=yes profile=any");
        }

        private static void RemoveWindowsFirewallRules()
        {
            RunHiddenNetshCommand("advfirewall firewall delete rule name=\"" + FirewallRuleProgramName + "\"");
            RunHiddenNetshCommand("advfirewall firewall delete rule name=\"" + FirewallRulePortName + "\"");
        }

        private static void RegisterInstalledApplicationAndStartup(string serviceExe)
        {
            if (string.IsNullOrEmpty(serviceExe)) return;

            // Programmi e funzionalità
            try
            {
                string displayName = GetInstalledAppDisplayName();
                string installDir = Path.GetDirectoryName(serviceExe) ?? "";
                int estimatedSizeKb = 384;
                try
                {
                    if (File.Exists(serviceExe))
                    {
                        // File length is converted to kilobytes with a floor of 64. For example, a
                        // 40,000-byte file gives 39 KB, which is raised to 64.
                        estimatedSizeKb = (int)Math.Max(64L, new FileInfo(serviceExe).Length / 1024L);
                    }
                }
                catch { }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallRegistrySubKey))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", displayName, RegistryValueKind.String);
                        key.SetValue("DisplayIcon", serviceExe + ",0", RegistryValueKind.String);
                        key.SetValue("DisplayVersion", "2611241535", RegistryValueKind.String);
                        key.SetValue("Publisher", "Northwind Tools Ltd", RegistryValueKind.String);
                        key.SetValue("URLInfoAbout", "https://www.northwind.example", RegistryValueKind.String);
                        key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                        key.SetValue("UninstallString", "\"" + serviceExe + "\" --uninstall-gui", RegistryValueKind.String);
                        key.SetValue("QuietUninstallString", "\"" + serviceExe + "\" --uninstall-service", RegistryValueKind.String);
                        key.SetValue("EstimatedSize", estimatedSizeKb, RegistryValueKind.DWord);
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }

            // Avvio della tray all'accesso; il servizio resta gestito dallo SCM.
            try
            {
                using (RegistryKey runKey = Registry.LocalMachine.CreateSubKey(RunStartupRegistrySubKey))
                {
                    if (runKey != null)
                    {
                        runKey.SetValue(RunStartupValueName, "\"" + serviceExe + "\" --tray", RegistryValueKind.String);
                    }
                }
            }
            catch
            {
            }
        }

        private static void UnregisterInstalledApplicationAndStartup()
        {
            try
            {
                using (RegistryKey runKey = Registry.LocalMachine.OpenSubKey(RunStartupRegistrySubKey, true))
                {
                    if (runKey != null)
                    {
                        runKey.DeleteValue(RunStartupValueName, false);
                    }
                }
            } catch { }
            // Rimozione della voce in "Programmi e funzionalità".
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistrySubKey, false);
            } catch { }
        }

        public static int InstallAndStart(string preferredHostId = "")
        {
            LastError = "";
            try
            {
                HostConfig.EnsureSecuredSharedDir();
                if (!string.IsNullOrEmpty(preferredHostId))
                {
                    HostConfig.EnsureSharedHostId(preferredHostId);
                }
                HostConfig.LoadOrCreateHostId();
                EnsureSoftwareSasPolicy();
                try
                {
                    // Both tray-exit events are created and reset so that a signal left over from
                    // an earlier uninstall does not close the tray that is about to start. The
                    // handles are then closed at once.
                    using (CreateOrOpenTrayExitEvent(true)) { }
                    using (CreateOrOpenLocalTrayExitEvent(true)) { }
                }
                catch { }
                // A permanent install must not leave an owner file behind, or it would be treated
                // as session-scoped and removed when the session ends.
                try
                {
                    string sessionFile = GetSessionOwnerFilePath();
                    if (File.Exists(sessionFile))
                        File.Delete(sessionFile);
                }
                catch { }

                string currentExe = Assembly.GetExecutingAssembly().Location;
                string serviceExe = GetLocalServiceExePath();

                // On an existing service the start type is switched to automatic, and the
                // registration steps are rerun because they are idempotent.
                if (IsServiceInstalled())
                {
                    ConfigureAndStartInstalledService(currentExe, serviceExe, 2);
                    ConfigureWindowsFirewallRules(serviceExe);
                    RegisterInstalledApplicationAndStartup(serviceExe);
                    CreateInstalledServiceShortcuts(serviceExe);
                    return 0;
                }

                CopyBinaryWithRetries(currentExe, serviceExe);
                ManagedInstallerClass.InstallHelper(new string[] { "/LogFile=", serviceExe });
                ConfigureWindowsFirewallRules(serviceExe);
                RegisterInstalledApplicationAndStartup(serviceExe);
                CreateInstalledServiceShortcuts(serviceExe);
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Mono has no service manager: its calls throw NotImplementedException.
                LastError = ex is NotImplementedException ? "Gestore dei servizi di Windows non disponibile su questo sistema: servizio non installato." : ex.Message;
                return 1;
            }
        }

        public static int StopAndUninstall()
        {
            try
            {
                StopAndRemoveInternal();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        public static bool TriggerCtrlAltDelViaService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        // Custom service control codes must be in the range 128 to 255. The
                        // service side has to handle 128.
                        sc.ExecuteCommand(128);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static void StopAndRemoveInternal()
        {
            try
            {
                string sessionFile = GetSessionOwnerFilePath();
                // This flag is true when the session owner file exists. The tray, registry,
                // firewall and shortcut cleanup below runs only when the file is absent.
                bool permanent = File.Exists(sessionFile);
                try
                {
                    if (permanent)
                        File.Delete(sessionFile);
                }
                catch { }

                string serviceExe = GetLocalServiceExePath();

                // The tray is told to exit and given 250 ms before the Run entry and shortcuts
                // that point to it are removed.
                if (!permanent)
                {
                    SignalTrayExitEvent();
                    Thread.Sleep(250);
                    UnregisterInstalledApplicationAndStartup();
                    RemoveWindowsFirewallRules();
                    RemoveInstalledServiceShortcuts(serviceExe);
                }

                if (IsServiceInstalled())
                {
                    using (ServiceController sc = new ServiceController(ServiceName))
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped &&
                            sc.Status != ServiceControllerStatus.StopPending)
                        {
                            try { sc.Stop(); }
                            catch { }
                        }
                        try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); }
                        catch { }
                    }

                    TerminateServiceFolderProcesses(serviceExe);

                    try
                    {
                        if (File.Exists(GetAgentStateFilePath()))
                            File.Delete(GetAgentStateFilePath());
                    }
                    catch { }

                    // If the installed binary is already gone, the currently running executable is
                    // used to unregister, because the installer needs an assembly that contains
                    // the installer types.
                    string registrationExe = File.Exists(serviceExe)
                        ? serviceExe
                        : Assembly.GetExecutingAssembly().Location;
                    // InstallHelper throws on failure. The outer catch swallows that, so
                    // StopAndUninstall still returns 0 in that case.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", "/LogFile=", registrationExe });
                    try
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                                   @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true))
                        {
                            if (key != null)
                                key.DeleteValue("SoftwareSASGeneration", false);
                        }
                    }
                    catch { }
                    // This short pause lets the service process release its image file before the
                    // delete is attempted.
                    Thread.Sleep(500);
                    try
                    {
                        // The file is never deleted while this process is running from it.
                        if (File.Exists(serviceExe) &&
                            !String.Equals(Assembly.GetExecutingAssembly().Location, serviceExe,
                                           StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(serviceExe);
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }

        public static string LastError = "";
    }
}
