/*
 * Manages the host side's background work and the window's visibility: the agent's MQTT loop, the
 * agent heartbeat, the user-mode TCP and MQTT listeners, the tray icon, and the install, update
 * and uninstall button. In agent mode, EnsureAgentMqttRunning and PauseAgentMqttIfRunning start
 * and stop one MQTT loop under agentMqttLifecycleLock, with a token source linked to appCts, while
 * a heartbeat loop writes state through BelreNorServiceManager every few seconds or sooner on a
 * wake signal. In the user GUI, RefreshServiceModeState reads the live agent state: if it can be
 * read, the local listeners are stopped and the status text follows the agent; otherwise
 * StartHostListeners may start them. Window visibility is published to other processes through a
 * held mutex and a wake event, and named events let another process show the window or force the
 * tray app to exit. GracefulShutdownHost tells the active client the session ended before it
 * cancels and tears everything down.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>
        /// Starts the agent's MQTT loop unless one is already marked running. The flag check and
        /// the token source swap happen under agentMqttLifecycleLock, but Task.Run is called after
        /// the lock is released, so the loop never starts while the lock is held. Outside agent
        /// mode, or once appCts is cancelled, nothing happens.
        /// </summary>
        private void EnsureAgentMqttRunning()
        {
            // A cheap early exit; cancellation is checked again inside the lock because appCts can
            // be cancelled between the two checks.
            if (!isAgentMode || appCts.IsCancellationRequested)
            {
                return;
            }

            CancellationToken ctToRun = CancellationToken.None;
            bool startTask = false;

            lock (agentMqttLifecycleLock)
            {
                if (!agentMqttRunning && !appCts.IsCancellationRequested)
                {
                    agentMqttRunning = true;
                    // A source left in the field is disposed before it is replaced; any failure
                    // while disposing it is ignored.
                    if (agentMqttCts != null)
                    {
                        try { agentMqttCts.Dispose(); } catch { }
                    }

                    // Linking to appCts means an app-wide cancel also stops this loop, while
                    // PauseAgentMqttIfRunning can cancel this loop alone.
                    agentMqttCts = CancellationTokenSource.CreateLinkedTokenSource(appCts.Token);
                    ctToRun = agentMqttCts.Token;
                    startTask = true;
                }
            }

            if (startTask)
            {
                // The loop gets the token captured under the lock, so a later swap of agentMqttCts
                // does not change the token this loop watches.
                Forget(Task.Run(() => RunHostMqttLoopAsync(ctToRun)));
            }
        }

        /// <summary>
        /// Stops the agent MQTT loop. Under the lock it clears the running flag and takes the token
        /// source and client out of their fields, so a following EnsureAgentMqttRunning builds new
        /// ones. Outside the lock it cancels, disconnects and then disposes. Each step has its own
        /// try, so a failure in one does not skip the next. Dispose comes last because Cancel on a
        /// disposed source throws.
        /// </summary>
        private void PauseAgentMqttIfRunning()
        {
            if (!isAgentMode)
            {
                return;
            }

            CancellationTokenSource ctsToStop = null;
            MqttClient clientToDisconnect = null;
            lock (agentMqttLifecycleLock)
            {
                if (!agentMqttRunning)
                {
                    return;
                }
                agentMqttRunning = false;
                ctsToStop = agentMqttCts;
                agentMqttCts = null;
                clientToDisconnect = mqttClient;
                mqttClient = null;
                // Cleared together with mqttClient so the next connection is not treated as
                // already subscribed.
                hostMqttSubscribed = false;
            }

            try
            {
                if (ctsToStop != null)
                {
                    ctsToStop.Cancel();
                }
            }
            catch { }

            try
            {
                if (clientToDisconnect != null)
                {
                    clientToDisconnect.Disconnect();
                }
            }
            catch { }

            try
            {
                if (ctsToStop != null)
                {
                    ctsToStop.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a task that finishes after maxWaitMs, on cancellation of token, or when
        /// agentWakeEvent is signalled, whichever comes first. The field is read once, so a
        /// concurrent null-out in GracefulShutdownHost cannot hand WaitAny a null. With no wake
        /// event, Task.Delay completes as cancelled when the token fires, whereas the WaitAny
        /// branch completes normally.
        /// </summary>
        private Task WaitAgentLoopOrWakeAsync(int maxWaitMs, CancellationToken token)
        {
            EventWaitHandle wakeSnap = agentWakeEvent;
            if (wakeSnap == null)
            {
                return Task.Delay(maxWaitMs, token);
            }

            return Task.Run(() =>
            {
                try
                {
                    // WaitAny blocks a pool thread. Its exceptions are swallowed, for example when
                    // the wake handle is disposed during shutdown, so the task still completes and
                    // the caller's loop re-checks the token.
                    WaitHandle.WaitAny(new WaitHandle[] { token.WaitHandle, wakeSnap }, maxWaitMs);
                }
                catch { }
            });
        }

        /// <summary>
        /// Republishes the agent heartbeat until the token is cancelled. Each pass writes the
        /// process id, the visible id, the PIN and the connected client id, then waits up to 3000
        /// ms or until a wake signal, whichever comes first.
        /// </summary>
        private async Task RunAgentHeartbeatFileLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string variToWrite = EffectiveVisibleId();
                    string currentPinToSave = hostPin;
                    string currentClientToSend = connectedClientId;

                    string existingPin;
                    string existingClient;
                    bool userHadForm;
                    BelreNorServiceManager.ReadLiveAgentState(out existingPin, out existingClient, out userHadForm);

                    // When this process holds the GUI-visible mutex and has no PIN of its own, the
                    // PIN already in the live state is written back instead of being blanked.
                    // Example: existingPin "1234" with hostPin null or "" writes "1234".
                    if (userGuiVisHeldMutex != null && !string.IsNullOrEmpty(existingPin) && (currentPinToSave == null || currentPinToSave.Length == 0))
                    {
                        currentPinToSave = existingPin;
                    }

                    BelreNorServiceManager.WriteAgentHeartbeat(Process.GetCurrentProcess().Id, variToWrite, currentPinToSave, currentClientToSend);
                }
                catch { }

                await WaitAgentLoopOrWakeAsync(3000, token);
            }
        }

        /// <summary>
        /// Starts user-mode hosting: the TCP listener and the MQTT loop share a new hostNetCts
        /// token. userHostingStarted makes repeated calls do nothing until StopHostListeners clears
        /// it. The source is not linked to appCts, so these listeners are cancelled through
        /// StopHostListeners, which GracefulShutdownHost calls.
        /// </summary>
        private void StartHostListeners()
        {
            if (userHostingStarted) return;
            userHostingStarted = true;

            hostNetCts = new CancellationTokenSource();
            CancellationToken ct = hostNetCts.Token;
            Task.Run(() => StartTcpListener(ct));
            Forget(Task.Run(() => RunHostMqttLoopAsync(ct)));
        }

        /// <summary>
        /// Sends SESSION_ENDED to the connected client, then resets the session state. The session
        /// objects are copied under sessionLock, the send happens outside the lock so network I/O
        /// never runs while it is held, and the lock is taken again for the reset. isHosting is
        /// checked again at that point because it may have changed in between. TCP is used when a
        /// writer and a write lock exist; otherwise the message goes over MQTT to the client's
        /// topic.
        /// </summary>
        private void NotifyActiveClientSessionEndedAndClose()
        {
            SessionCipher cipher = null;
            BinaryWriter tcpWriter = null;
            object writeLock = null;
            string clientId = "";
            // The field is read once so that it cannot change partway through this call.
            MqttClient mqtt = mqttClient;

            lock (sessionLock)
            {
                if (isHosting && activeSessionCipher != null)
                {
                    cipher = activeSessionCipher;
                    tcpWriter = activeTcpSessionWriter;
                    writeLock = activeTcpSessionWriteLock;
                    clientId = connectedClientId;
                }
            }

            if (cipher != null)
            {
                try
                {
                    if (tcpWriter != null && writeLock != null)
                    {
                        // Takes the session's write lock so this framed packet is not interleaved
                        // with other writes on the same stream.
                        lock (writeLock)
                        {
                            byte[] resp = cipher.EncryptString(1, "SESSION_ENDED");
                            SessionCipher.WriteFramedPacket(tcpWriter.BaseStream, resp);
                            tcpWriter.Flush();
                        }
                    }
                    else if (!string.IsNullOrEmpty(clientId) && mqtt != null)
                    {
                        string clientTopic = "belrenor/room/" + clientId + "/client";
                        // Wait(400) limits how long shutdown waits on the broker; the publish may
                        // still be pending when this returns.
                        mqtt.PublishEncryptedStringAsync(clientTopic, cipher, 1, "SESSION_ENDED").Wait(400);
                    }
                }
                catch { }
            }

            lock (sessionLock)
            {
                if (isHosting)
                {
                    // Called while holding sessionLock.
                    ResetSessionStateUnlocked();
                }
            }
        }

        internal void GracefulShutdownHost()
        {
            // The client is told SESSION_ENDED before the cancel, which ends the agent's MQTT link.
            NotifyActiveClientSessionEndedAndClose();
            // Cancelling appCts also stops the linked agent MQTT token and the tray IPC loop.
            try { appCts.Cancel(); } catch { }
            if (isAgentMode)
            {
                DesktopHelper.StopUserClipboardBridge();
            }
            PauseAgentMqttIfRunning();
            StopHostListeners();
            // The listener is stopped again here because StopHostListeners returns early when
            // userHostingStarted is false.
            try { if (tcpListener != null) tcpListener.Stop(); } catch { }
            tcpListener = null;
            // Disposed after the loops are cancelled; a WaitAgentLoopOrWakeAsync call still
            // holding a copy swallows the resulting exception.
            if (agentWakeEvent != null)
            {
                try { agentWakeEvent.Dispose(); } catch { }
                agentWakeEvent = null;
            }

            if (agentGuiVisAnchorMutex != null)
            {
                try { agentGuiVisAnchorMutex.Dispose(); } catch { }
                agentGuiVisAnchorMutex = null;
            }
        }

        /// <summary>
        /// In user mode the form stays hidden until allowInitialWindowDisplay is set, which
        /// RestoreMainWindowFromTray does. The handle is still created, so background threads can
        /// BeginInvoke onto the form. In agent mode the requested value passes through unchanged.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!isAgentMode && !allowInitialWindowDisplay)
            {
                if (!IsHandleCreated)
                {
                    CreateHandle();
                }
                base.SetVisibleCore(false);
                return;
            }
            base.SetVisibleCore(value);
        }

        private void StartTrayIpcListeners()
        {
            // The handle must exist before the loop runs; otherwise the IsHandleCreated checks
            // below would drop the signals.
            if (!IsHandleCreated)
            {
                try { CreateHandle(); } catch { }
            }

            showWindowEvent = BelreNorServiceManager.CreateOrOpenShowWindowEvent();
            trayExitEvent = BelreNorServiceManager.CreateOrOpenTrayExitEvent(true);
            localTrayExitEvent = BelreNorServiceManager.CreateOrOpenLocalTrayExitEvent(true);
            CancellationToken ct = appCts.Token;
            // The listener loop runs on a pool thread and uses BeginInvoke to hand work to the UI
            // thread. An exit signal or any exception ends the loop.
            Forget(Task.Run(() =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // The array order sets the indices: 0 is cancellation, 1 is show window,
                        // and 2 and 3 are the two exit events. When several are signalled, WaitAny
                        // returns the lowest index, so cancellation wins.
                        int idx = WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, showWindowEvent, trayExitEvent, localTrayExitEvent });
                        if (idx == 0 || ct.IsCancellationRequested) break;

                        if (idx == 1)
                        {
                            if (!IsDisposed && IsHandleCreated)
                            {
                                try { BeginInvoke(new MethodInvoker(RestoreMainWindowFromTray)); } catch { }
                            }
                        }
                        else if (idx == 2 || idx == 3)
                        {
                            if (!IsDisposed && IsHandleCreated)
                            {
                                try { BeginInvoke(new MethodInvoker(ForceExitFromTraySignal)); } catch { }
                            }
                            break;
                        }
                    }
                    catch { break; }
                }
            }));
        }

        /// <summary>
        /// Publishes whether the user window is shown. On show, the mutex is acquired once and kept
        /// across calls, and the agent's wake event is signalled so it reacts at once. On hide, the
        /// mutex is released and disposed. The exclusivity out value is not used.
        /// </summary>
        private void SetUserGuiWindowVisibleState(bool visible)
        {
            userGuiVisDesired = visible;
            if (visible)
            {
                if (userGuiVisHeldMutex == null)
                {
                    bool excl;
                    userGuiVisHeldMutex = BelreNorServiceManager.TryAcquireGuiWindowVisibleForUser(out excl);
                }
                BelreNorServiceManager.SignalAgentWakeEvent();
            }
            else
            {
                if (userGuiVisHeldMutex != null)
                {
                    try { userGuiVisHeldMutex.ReleaseMutex(); } catch { }
                    try { userGuiVisHeldMutex.Dispose(); } catch { }
                    userGuiVisHeldMutex = null;
                }
            }
        }

        /// <summary>
        /// In user mode, builds the tray icon and its Open and Exit menu on the first call; later
        /// calls only make the icon visible again and re-run the promotion. Exit sets
        /// allowTrueFormClose and removes the icon before Close.
        /// </summary>
        private void EnsureTrayIconCreatedAndVisible()
        {
            if (isAgentMode || IsDisposed) return;

            if (trayNotifyIcon != null)
            {
                if (!trayNotifyIcon.Visible)
                {
                    trayNotifyIcon.Visible = true;
                    ScheduleTrayIconClockPromotion();
                }
                return;
            }

            string appName = BelreNorServiceManager.GetInstalledAppDisplayName();

            trayContextMenu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem("Apri " + appName) { Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            openItem.Click += (s, e) => RestoreMainWindowFromTray();

            ToolStripMenuItem exitItem = new ToolStripMenuItem("Esci da " + appName);
            exitItem.Click += (s, e) =>
            {
                allowTrueFormClose = true;
                HideAndDisposeTrayIcon();
                Close();
            };

            trayContextMenu.Items.Add(openItem);
            trayContextMenu.Items.Add(new ToolStripSeparator());
            trayContextMenu.Items.Add(exitItem);

            if (cachedAppIcon == null)
            {
                // If extraction fails, the generic SystemIcons.Application icon is used instead.
                try { cachedAppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }

            trayNotifyIcon = new NotifyIcon()
            {
                Icon = cachedAppIcon != null ? cachedAppIcon : SystemIcons.Application,
                Text = appName,
                ContextMenuStrip = trayContextMenu,
                Visible = true
            };

            trayNotifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    RestoreMainWindowFromTray();
                }
            };

            trayNotifyIcon.DoubleClick += (s, e) => RestoreMainWindowFromTray();

            // Two mechanisms run together: the timed visibility retries and the async promotion
            // helper, which gets appCts's token.
            ScheduleTrayIconClockPromotion();
            Forget(PromoteTrayIconNextToClockThenRetryIfNeededAsync(appCts.Token));
        }

        /// <summary>
        /// Re-shows the tray icon up to 10 times, 440 ms apart (about 4.4 s), on the UI thread. It
        /// stops early if the icon is removed or the app is cancelled. The icon is copied into tn,
        /// so a later dispose-and-null cannot make the callback dereference null.
        /// </summary>
        private void ScheduleTrayIconClockPromotion()
        {
            Forget(Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 10 && trayNotifyIcon != null && !appCts.IsCancellationRequested; attempt++)
                {
                    await Task.Delay(440);
                    try
                    {
                        if (!this.IsDisposed && trayNotifyIcon != null)
                        {
                            NotifyIcon tn = trayNotifyIcon;
                            BeginInvoke(new MethodInvoker(() =>
                            {
                                try
                                {
                                    if (!tn.Visible) tn.Visible = true;
                                }
                                catch { }
                            }));
                        }
                    }
                    catch { }
                }
            }));
        }

        /// <summary>
        /// Hides the icon before disposing it and clears both fields, so a repeated call does
        /// nothing.
        /// </summary>
        private void HideAndDisposeTrayIcon()
        {
            if (trayNotifyIcon != null)
            {
                try { trayNotifyIcon.Visible = false; } catch { }
                try { trayNotifyIcon.Dispose(); } catch { }
                trayNotifyIcon = null;
            }
            if (trayContextMenu != null)
            {
                try { trayContextMenu.Dispose(); } catch { }
                trayContextMenu = null;
            }
        }

        /// <summary>
        /// Shows and activates the window and lets SetVisibleCore through. If an agent or service
        /// is running, it opens a 6-second grace period. During that period RefreshServiceModeState
        /// does not start local listeners, which leaves the woken agent time to take over.
        /// </summary>
        private void RestoreMainWindowFromTray()
        {
            if (this.IsDisposed) return;
            allowInitialWindowDisplay = true;
            ShowInTaskbar = true;

            SetUserGuiWindowVisibleState(true);
            if (BelreNorServiceManager.IsBackgroundAgentRunning() || BelreNorServiceManager.IsServiceRunning())
            {
                adminAgentGraceUntilUtc = DateTime.UtcNow.AddSeconds(6);
            }

            if (!this.Visible) Show();
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            this.BringToFront();
            this.Activate();

            RefreshServiceModeState();
        }

        private void HideMainWindowToTray()
        {
            if (this.IsDisposed) return;
            // The tray icon is ensured first so the hidden app can still be reached.
            EnsureTrayIconCreatedAndVisible();
            SetUserGuiWindowVisibleState(false);
            Hide();
        }

        /// <summary>
        /// Runs on the UI thread when a tray exit event fires; it closes the form for real instead
        /// of hiding it.
        /// </summary>
        private void ForceExitFromTraySignal()
        {
            if (this.IsDisposed) return;
            allowTrueFormClose = true;
            SetUserGuiWindowVisibleState(false);
            HideAndDisposeTrayIcon();
            Close();
        }

        /// <summary>
        /// Tells the client the session ended even when user hosting never started. After that it
        /// cancels the shared token, stops TCP, disconnects MQTT and clears both fields.
        /// </summary>
        private void StopHostListeners()
        {
            NotifyActiveClientSessionEndedAndClose();

            if (!userHostingStarted) return;
            userHostingStarted = false;
            try { if (hostNetCts != null) hostNetCts.Cancel(); } catch { }
            try { if (tcpListener != null) tcpListener.Stop(); } catch { }
            try { if (mqttClient != null) mqttClient.Disconnect(); } catch { }
            tcpListener = null;
            mqttClient = null;
        }

        /// <summary>
        /// Does the same teardown as StopHostListeners but sends no SESSION_ENDED; the session
        /// state is still reset under sessionLock.
        /// </summary>
        private void StopHostListenersForElevationHandover()
        {
            if (userHostingStarted)
            {
                userHostingStarted = false;
                try { if (hostNetCts != null) hostNetCts.Cancel(); } catch { }
                try { if (tcpListener != null) tcpListener.Stop(); } catch { }
                try { if (mqttClient != null) mqttClient.Disconnect(); } catch { }
                tcpListener = null;
                mqttClient = null;
            }

            lock (sessionLock)
            {
                if (isHosting)
                {
                    ResetSessionStateUnlocked();
                }
            }
        }

        /// <summary>
        /// Hides or shows the elevate button, moves three labels up by elevateRowDeltaY, and
        /// shrinks the client height to match. elevateLayoutAppliedState (1 hidden, 0 shown) skips
        /// repeat calls. Positions come from the base values, so toggling does not drift: with
        /// baseStatusTop 200 and a delta of 40, hiding gives 160 and showing gives 200 again.
        /// </summary>
        private void UpdateElevateButtonVisibility(bool hideElevate)
        {
            if (isAgentMode || IsDisposed || btnElevate == null) return;

            int wantState = hideElevate ? 1 : 0;
            if (elevateLayoutAppliedState == wantState) return;
            elevateLayoutAppliedState = wantState;

            int deltaY = hideElevate ? elevateRowDeltaY : 0;

            btnElevate.Visible = !hideElevate;
            lblStatus.Location = new Point(lblStatus.Left, baseStatusTop - deltaY);
            lblCompany.Location = new Point(lblCompany.Left, baseCompanyTop - deltaY);
            lblVersion.Location = new Point(lblVersion.Left, baseVersionTop - deltaY);

            ClientSize = new Size(ClientSize.Width, baseExpandedClientHeight - deltaY);
        }

        /// <summary>
        /// Polls the agent and service state and updates the UI to match. A readable live state
        /// (stateOk) means the agent hosts, so local listeners are stopped and the status describes
        /// the agent. Otherwise local listeners start if the window is meant to be visible, none
        /// are running, and no grace period is active.
        /// </summary>
        private void RefreshServiceModeState()
        {
            if (isAgentMode || IsDisposed) return;

            ReclaimStaleSessionIfDead();

            bool isAdmin = IsRunAsAdmin();
            bool serviceMarkerExists = BelreNorServiceManager.IsPermanentUnattendedInstalled();

            bool agentRunning;
            bool liveAgentSessionBusy;
            string liveAgentVisibleId;
            bool liveAgentHasPinFile;
            bool stateOk = BelreNorServiceManager.TryReadLiveAgentState(
                out agentRunning, out liveAgentSessionBusy, out liveAgentVisibleId, out liveAgentHasPinFile);

            bool sessionBusyForUser = liveAgentSessionBusy || BelreNorServiceManager.IsAnyAgentSessionActive();

            // Takes over the agent's id only when it has exactly 9 characters and differs from the
            // current one.
            if (!string.IsNullOrEmpty(liveAgentVisibleId) && liveAgentVisibleId.Length == 9 && liveAgentVisibleId != myId)
            {
                myId = liveAgentVisibleId;
                txtYourAddress.Text = FormatId(myId);
            }

            bool serviceRunning = stateOk || BelreNorServiceManager.IsServiceRunning();
            // The agent's PIN flag is used when its state is readable; otherwise the local
            // configuration decides.
            bool pinActive = stateOk
                ? liveAgentHasPinFile
                : HostConfig.HasServicePinConfigured();

            if (serviceMarkerExists)
            {
                // An update is offered only when the agent state is readable and the installed
                // build differs.
                bool needsUpdate = stateOk && !BelreNorServiceManager.IsInstalledAgentMatchingCurrentBuild();
                btnUnattendedService.Text = needsUpdate ? "🔄 Aggiorna BelreNor" : "🛑 Disinstalla BelreNor";
                EnsureTrayIconCreatedAndVisible();
            }
            else
            {
                btnUnattendedService.Text = "📥 Installa BelreNor";
            }

            // Tries again to get the mutex if an earlier attempt while visible left it null.
            if (userGuiVisDesired && userGuiVisHeldMutex == null && stateOk)
            {
                bool canExcl;
                userGuiVisHeldMutex = BelreNorServiceManager.TryAcquireGuiWindowVisibleForUser(out canExcl);
            }

            UpdateElevateButtonVisibility(isAdmin || serviceRunning);

            // Locks the PIN field for non-admins while a service runs; the UI is reapplied only
            // when the lock or the PIN flag changes.
            bool shouldLockPin = !isAdmin && serviceRunning;
            if (shouldLockPin != pinFieldLockedByService || (shouldLockPin && pinActive != lastKnownServiceHasPin))
            {
                ApplyPinUiMode(shouldLockPin, pinActive, false);
            }

            bool graceAdmin = DateTime.UtcNow < adminAgentGraceUntilUtc;
            if (stateOk)
            {
                if (userHostingStarted)
                {
                    StopHostListeners();
                }

                // Wakes the agent when the window is shown but the agent is not running.
                if (!agentRunning && userGuiVisDesired)
                {
                    BelreNorServiceManager.SignalAgentWakeEvent();
                }

                // Status priority: a busy session first, then an agent still registering, then
                // installed service, then admin mode.
                if (sessionBusyForUser)
                {
                    lblStatus.Text = serviceMarkerExists && pinActive
                        ? "Stato: Sessione attiva (Admin • Non Vigilato)"
                        : "Stato: Sessione attiva (Amministratore)";
                    lblStatus.ForeColor = Color.OrangeRed;
                }
                else if (!agentRunning)
                {
                    lblStatus.Text = "Stato: Registrazione servizio al server...";
                    lblStatus.ForeColor = Color.DarkOrange;
                }
                else if (serviceMarkerExists)
                {
                    lblStatus.Text = pinActive
                        ? "Stato: Pronto (Servizio Admin • Non Vigilato)"
                        : "Stato: Pronto (Servizio Amministratore attivo)";
                    lblStatus.ForeColor = Color.DarkGreen;
                }
                else
                {
                    lblStatus.Text = "Stato: Pronto (Modalità Amministratore)";
                    lblStatus.ForeColor = Color.DarkGreen;
                }
            }
            else
            {
                if (userGuiVisDesired && !userHostingStarted && !graceAdmin)
                {
                    StartHostListeners();
                }
            }
        }

        /// <summary>
        /// Installs or updates the service when it is missing, or when a running agent has a
        /// different build. Otherwise it asks for confirmation and uninstalls.
        /// </summary>
        private void BtnUnattendedService_Click(object sender, EventArgs e)
        {
            bool serviceExists = BelreNorServiceManager.IsPermanentUnattendedInstalled();
            bool needsUpdate = serviceExists && BelreNorServiceManager.IsBackgroundAgentRunning() && !BelreNorServiceManager.IsInstalledAgentMatchingCurrentBuild();
            if (!serviceExists || needsUpdate)
            {
                // Only an admin doing a fresh install saves a newly typed PIN first. An empty
                // field installs without a fixed PIN; a PIN equal to the stored one is skipped.
                if (!needsUpdate && IsRunAsAdmin())
                {
                    string typedPin = (txtHostPin.Text ?? "").Trim();
                    if (typedPin.Length > 0 && typedPin != hostPin)
                    {
                        if (typedPin.Length < 4)
                        {
                            MessageBox.Show("Il PIN inserito deve contenere almeno 4 caratteri (oppure lascia il campo vuoto per installare il servizio con conferma manuale).", "PIN troppo corto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtHostPin.Focus();
                            return;
                        }

                        try
                        {
                            HostConfig.SaveServicePin(typedPin);
                            hostPin = typedPin;
                            ApplyPinUiMode(false, false, true);
                        }
                        catch { }
                    }
                }

                // Local listeners are stopped and a 6-second grace period is set, so the refresh
                // below does not restart them while the service comes up.
                StopHostListeners();
                adminAgentGraceUntilUtc = DateTime.UtcNow.AddSeconds(6);

                bool installSuccess = RunServiceActionElevated("--install-service " + myId);

                RefreshServiceModeState();

                if (installSuccess && BelreNorServiceManager.IsPermanentUnattendedInstalled())
                {
                    EnsureTrayIconCreatedAndVisible();

                    bool serviceHasPin = HostConfig.HasServicePinConfigured();
                    string appDisplayName = BelreNorServiceManager.GetInstalledAppDisplayName();
                    string installedMsg = serviceHasPin
                        ? appDisplayName + " è stato installato correttamente!\n\n• Icona '" + appDisplayName + "' su Desktop, Menu Start e vicino all'orologio\n• Regola Windows Firewall configurata (porta LAN 8999) e voce in App installate\n• Privilegi Amministratore sempre attivi senza più popup UAC\n• Accesso Non Vigilato con PIN attivo."
                        : appDisplayName + " è stato installato correttamente!\n\n• Icona '" + appDisplayName + "' su Desktop, Menu Start e vicino all'orologio\n• Regola Windows Firewall configurata (porta LAN 8999) e voce in App installate\n• Privilegi Amministratore sempre attivi senza più popup UAC\n• Sicurezza: senza PIN fisso si collega al server solo quando apri la finestra e chiede sempre conferma 'Consenti'.";

                    MessageBox.Show(installedMsg, appDisplayName + " Installato", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                string appDisplayName = BelreNorServiceManager.GetInstalledAppDisplayName();
                DialogResult answer = MessageBox.Show(
                    "Vuoi disinstallare " + appDisplayName + " da questo computer e rimuovere il servizio, la regola Firewall, l'avvio automatico e i collegamenti?\nPotrai comunque continuare ad usarlo in modalità portatile aprendo l'eseguibile.",
                    "Disinstalla " + appDisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (answer != DialogResult.Yes) return;

                // When the helper handles the uninstall, the method returns; if bruteExit is set,
                // the app also closes for real.
                if (RunUninstallViaTempHelperIfSelfInstalled(out bool bruteExit))
                {
                    if (bruteExit)
                    {
                        allowTrueFormClose = true;
                        SetUserGuiWindowVisibleState(false);
                        HideAndDisposeTrayIcon();
                        Close();
                    }
                    return;
                }

                RunServiceActionElevated("--uninstall-service");
                HideAndDisposeTrayIcon();

                // After uninstalling as admin, a session-scoped service is started for this
                // process id under a new grace period.
                if (IsRunAsAdmin())
                {
                    adminAgentGraceUntilUtc = DateTime.UtcNow.AddSeconds(6);
                    int myPid = Process.GetCurrentProcess().Id;
                    Forget(Task.Run(() => BelreNorServiceManager.StartSessionScopedService(myPid)));
                }

                RefreshServiceModeState();
            }
        }

        /// <summary>
        /// Runs the install or uninstall in-process when already admin. Otherwise it relaunches
        /// this executable with the same arguments through runas and waits up to 25 s. It returns
        /// true only if the process exited with code 0; a process still running after the wait
        /// returns false without a message. Declining the UAC prompt throws, which the catch
        /// reports.
        /// </summary>
        private bool RunServiceActionElevated(string actionArgs)
        {
            try
            {
                bool isAdmin = IsRunAsAdmin();

                if (isAdmin)
                {
                    // Any arguments not starting with --install-service are treated as an
                    // uninstall.
                    int rc = actionArgs.StartsWith("--install-service", StringComparison.OrdinalIgnoreCase)
                        ? BelreNorServiceManager.InstallAndStart(myId)
                        : BelreNorServiceManager.StopAndUninstall();

                    if (rc != 0)
                    {
                        MessageBox.Show("Impossibile completare l'operazione sul servizio BelreNor:\n" + BelreNorServiceManager.LastError, "Servizio BelreNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    return true;
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = actionArgs,
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process p = Process.Start(psi);
                try
                {
                    if (p == null) return false;
                    p.WaitForExit(25000);
                    if (p.HasExited && p.ExitCode != 0)
                    {
                        MessageBox.Show("Il servizio BelreNor ha restituito un errore durante la configurazione (codice " + p.ExitCode + ").", "Servizio BelreNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    return p.HasExited && p.ExitCode == 0;
                }
                finally
                {
                    if (p != null) p.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Operazione annullata o non riuscita: " + ex.Message, "Servizio BelreNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Draws an 18×18 eye icon with transparent edges; crossedOut adds a slash. The caller owns
        /// the returned bitmap.
        /// </summary>
        private static Bitmap CreateEyeIconBitmap(bool crossedOut)
        {
            Bitmap bmp = new Bitmap(18, 18, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

                Color iconColor = Color.FromArgb(51, 65, 85);
                using (Pen pen = new Pen(iconColor, 1.65f))
                using (Brush fill = new SolidBrush(iconColor))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    using (System.Drawing.Drawing2D.GraphicsPath eye = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // Two curves from (1.6,9) to (16.4,9), with control points at y 3.4 and y
                        // 14.6, mirror each other around y 9 to form the eye outline.
                        eye.AddBezier(1.6f, 9f, 5.2f, 3.4f, 12.8f, 3.4f, 16.4f, 9f);
                        eye.AddBezier(16.4f, 9f, 12.8f, 14.6f, 5.2f, 14.6f, 1.6f, 9f);
                        eye.CloseFigure();
                        g.DrawPath(pen, eye);
                    }
                    // The iris and the pupil are both centred at (9,9): 6.4+2.6 and 7.8+1.2.
                    g.DrawEllipse(pen, 6.4f, 6.4f, 5.2f, 5.2f);
                    g.FillEllipse(fill, 7.8f, 7.8f, 2.4f, 2.4f);

                    if (crossedOut)
                    {
                        // A wider white stroke is drawn under the slash so it stands apart from
                        // the eye lines beneath it.
                        using (Pen shadow = new Pen(Color.White, 3.2f))
                        {
                            shadow.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                            shadow.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                            g.DrawLine(shadow, 3f, 14.8f, 15f, 3.2f);
                        }

                        g.DrawLine(pen, 3f, 14.8f, 15f, 3.2f);
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Paints a 4-pixel accent strip along the top and a 1-pixel border. Width-1 and Height-1
        /// are used because DrawRectangle covers one pixel more than the given size.
        /// </summary>
        private static void PaintAccentCard(Panel card, PaintEventArgs e, Color accentColor)
        {
            using (Brush accentBrush = new SolidBrush(accentColor))
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1f))
            {
                e.Graphics.FillRectangle(accentBrush, 0, 0, card.Width, 4);
                e.Graphics.DrawRectangle(borderPen, 0, 0, card.Width - 1, card.Height - 1);
            }
        }
    }
}
