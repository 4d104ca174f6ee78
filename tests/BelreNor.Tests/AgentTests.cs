/*
 * Runs the real program on Linux under Mono and checks its agent and service lifecycle from the
 * outside. An agent is started either directly with --agent or through mono-service. The test
 * waits for its heartbeat, then stops it through the shutdown event or with SIGTERM, and checks
 * how it exits. Child agents are found by scanning /proc, so these tests need Linux. Private
 * fields and methods of BelreNorApp are reached through Priv by name, so renaming them breaks
 * these tests at run time, not at compile time. ConnectWithPin shows the order a PIN login needs:
 * first a pending challenge, then a connect message carrying a MAC over that challenge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelreNor.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// The path of the assembly under test, passed to mono and mono-service so the processes
        /// run the same build the tests compile against.
        /// </summary>
        static readonly string Exe = typeof(BelreNorApp).Assembly.Location;

        /// <summary>A live child process of <paramref name="parent"/> (Linux /proc), 0 if none.</summary>
        static int ChildOf(int parent)
        {
            // Every entry under /proc is tried. Directories that are not processes have no status
            // file, so reading it throws and the empty catch skips them.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                // A process can exit between the directory listing and the read, so a failed read
                // is ignored rather than failing the scan.
                try
                {
                    string[] status = File.ReadAllLines(dir + "/status");
                    // Contains on the string array compares whole lines, so parent 12 never
                    // matches "PPid:\t123". Zombies (state Z) are skipped, so a killed agent that
                    // is not yet reaped does not count as live. Only the first match is returned.
                    if (status.Contains("PPid:\t" + parent) && !status.Any(l => l.StartsWith("State:\tZ"))) return int.Parse(Path.GetFileName(dir));
                }
                catch { }
            }
            // 0 means no live child was found; callers test for it with != 0.
            return 0;
        }

        /// <summary>The service under mono-service, as the README starts it; stopped by SIGTERM.</summary>
        static void RunService(Action<Process> whileRunning)
        {
            // Deleting the lock first means a lock file left behind by an earlier run cannot block
            // this start.
            File.Delete("/tmp/belrenor-test.lock");
            // With UseShellExecute false the Process is mono-service itself, so its Id is the
            // parent that ChildOf looks for and the pid that gets SIGTERM.
            using (Process service = Process.Start(new ProcessStartInfo("mono-service", "-l:/tmp/belrenor-test.lock --debug " + Exe + " --service") { UseShellExecute = false }))
            {
                // The finally sends SIGTERM even when the body's assertions throw, so a failed
                // test does not leave the service running.
                try { whileRunning(service); }
                finally { Process.Start("kill", "-TERM " + service.Id).WaitForExit(); }
                // Stopping waits up to 5 s before killing the agent: a quicker end means the
                // shutdown event closed it.
                Assert.True(service.WaitForExit(4500), "service did not stop through the agent's shutdown event");
            }
        }

        /// <summary>
        /// Waits for a heartbeat from <paramref name="agentPid"/>, written while it is built, then a
        /// second more so that Main has opened (and reset) its shutdown event.
        /// </summary>
        static bool Beats(int agentPid)
        {
            // pid is filled in on each successful read inside the lambda, so the comparison always
            // uses the latest heartbeat.
            int pid = 0;
            string id, pin, client;
            // A heartbeat from a different pid does not count. After a restart, this keeps an
            // earlier agent's heartbeat from satisfying the wait.
            bool beats = Priv.WaitUntil(() => BelreNorServiceManager.TryReadAgentHeartbeat(out pid, out id, out pin, out client) && pid == agentPid, 20000);
            // The extra second is spent even after a failed wait, before the result is returned.
            Thread.Sleep(1000);
            return beats;
        }

        /// <summary>
        /// Logs a requester in by PIN without a key exchange. A challenge with placeholder keys "c"
        /// and "h" and a zeroed shared secret is planted directly in the agent's table.
        /// </summary>
        static async Task<bool> ConnectWithPin(BelreNorApp agent, string requesterId, string pin)
        {
            // The nonce includes requesterId, so two requesters get different challenges. A
            // one-minute expiry keeps the challenge valid for the call.
            var challenge = new PendingChallenge { Nonce = "n" + requesterId, ClientPubHex = "c", HostPubHex = "h", SharedSecret = new byte[32], ExpiresUtc = DateTime.UtcNow.AddMinutes(1) };
            // The write takes the agent's own challengeLock so it cannot race the agent's use of
            // the dictionary.
            lock (Priv.Get<object>(agent, "challengeLock"))
                Priv.Get<Dictionary<string, PendingChallenge>>(agent, "pendingChallenges")[requesterId] = challenge;
            // SessionCrypto binds the MAC to host id, requester id, nonce and both keys, so these
            // must equal the planted challenge.
            string mac = SessionCrypto.ComputeClientPinMac(pin, Priv.Get<string>(agent, "myId"), requesterId, challenge.Nonce, "c", "h");
            // The handler is private and returns a Task, which is awaited so its effect is visible
            // on the next line.
            await (Task)Priv.Call(agent, "HandleMqttConnectRequestAsync", "CONN:" + requesterId + ":PIN:" + mac);
            // Success is judged only by connectedClientId now naming this requester.
            return Priv.Get<string>(agent, "connectedClientId") == requesterId;
        }

        /// <summary>
        /// Starts the agent as its own process and ends it only through the shutdown event; exit
        /// code 0 within 10 s is required.
        /// </summary>
        [Fact]
        public void AgentProcessBeatsAndEndsCleanlyOnTheShutdownEvent()
        {
            using (Process agent = Process.Start(new ProcessStartInfo("mono", Exe + " --agent") { UseShellExecute = false }))
            {
                try
                {
                    Assert.True(Beats(agent.Id), "no heartbeat");
                    BelreNorServiceManager.SignalAgentShutdownEvent();
                    Assert.True(agent.WaitForExit(10000), "agent still running");
                    Assert.Equal(0, agent.ExitCode);
                }
                finally
                {
                    // Kills the agent only if an assertion failed before it exited.
                    if (!agent.HasExited) agent.Kill();
                }
            }
            // After the agent has ended, no secure or login desktop may be reported.
            Assert.False(DesktopHelper.IsSecureOrLoginDesktopActive());
        }

        [Fact]
        public void BrokerLinkFollowsShouldKeepAgentMqttOnlinePure()
        {
            // Idle past the grace on a permanent install, with no PIN, window or session: offline.
            Assert.False(BelreNorApp.ShouldKeepAgentMqttOnlinePure(false, true, false, false, BelreNorApp.OnDemandAgentGraceSeconds));
            // Worked boundary: idle for exactly OnDemandAgentGraceSeconds gives offline, one
            // second less keeps the link, so the grace limit is inclusive.
            Assert.True(BelreNorApp.ShouldKeepAgentMqttOnlinePure(false, true, false, false, BelreNorApp.OnDemandAgentGraceSeconds - 1));
            // An in-process agent whose private fields the test can read.
            var agent = new BelreNorApp(true);
            try
            {
                // Subscription is asynchronous, so the test polls up to 20 s before pausing.
                Assert.True(Priv.WaitUntil(() => Priv.Get<bool>(agent, "hostMqttSubscribed"), 20000), "host never subscribed");
                // Mono has no permanent install, so the rule keeps the link: AgentCoreLoop restores it.
                Priv.Call(agent, "PauseAgentMqttIfRunning");
                // Pausing drops the subscription at once; the next assertion then waits for the
                // loop to bring it back.
                Assert.False(Priv.Get<bool>(agent, "hostMqttSubscribed"));
                Assert.True(Priv.WaitUntil(() => Priv.Get<bool>(agent, "hostMqttSubscribed"), 20000), "link not restored");
            }
            finally
            {
                // Shut down in finally so a failed assertion does not leave the agent's
                // connections open.
                agent.GracefulShutdownHost();
            }
        }

        /// <summary>
        /// The service must start an agent, start a new one after the first is killed, and stop
        /// cleanly on SIGTERM.
        /// </summary>
        [Fact]
        public void ServiceUnderMonoServiceStartsRestartsAndStopsTheAgent()
        {
            RunService(service =>
            {
                int first = 0, second = 0;
                // The assignment inside the lambda records which pid was found.
                Assert.True(Priv.WaitUntil(() => (first = ChildOf(service.Id)) != 0, 20000), "no agent started");
                Process.GetProcessById(first).Kill();
                // second != first rules out the killed agent, which can still be listed briefly
                // before it disappears.
                Assert.True(Priv.WaitUntil(() => (second = ChildOf(service.Id)) != 0 && second != first, 20000), "agent not restarted");
                Assert.True(Beats(second), "no heartbeat");
            });
            // Custom command 128 (Ctrl+Alt+Del) fails softly where sas.dll and the service manager are missing.
            Priv.Call(new BelreNorWindowsService(), "OnCustomCommand", 128);
            // Without sas.dll or a service manager, the Ctrl+Alt+Del trigger must report false
            // rather than throw.
            Assert.False(BelreNorServiceManager.TriggerCtrlAltDelViaService());
        }

        /// <summary>
        /// The service must remove a session install and stop its agent once the recorded owner
        /// process has died.
        /// </summary>
        [Fact]
        public void ServiceRemovesTheSessionInstallOnceItsOwnerIsGone()
        {
            // A 60-second sleep gives an owner with a known pid that outlives the first wait.
            using (Process owner = Process.Start("sleep", "60"))
            {
                Priv.Call(typeof(BelreNorServiceManager), "WriteSessionOwnerPidFile", owner.Id);
                RunService(service =>
                {
                    Assert.True(Priv.WaitUntil(() => ChildOf(service.Id) != 0, 20000), "no agent while the owner lives");
                    owner.Kill();
                    // Waiting for exit makes sure the pid is really gone before the service is
                    // polled.
                    owner.WaitForExit();
                    // Both the owner file and the agent child must be gone within 20 s.
                    Assert.True(Priv.WaitUntil(() => !File.Exists(BelreNorServiceManager.GetSessionOwnerFilePath()) && ChildOf(service.Id) == 0, 20000), "not removed");
                });
            }
        }

        /// <summary>
        /// A ticket saved by --elevate-session works as a PIN for the first requester only.
        /// </summary>
        [Fact]
        public async Task ElevationTicketAdmitsOneSessionThroughTheAgent()
        {
            // A fresh random ticket, so no earlier run's value can match.
            string ticket = SecurityHelper.GenerateRandomHex(8);
            // The form installs a WinForms context that nothing pumps here (Main clears it too).
            SynchronizationContext testContext = SynchronizationContext.Current;
            var agent = new BelreNorApp(true);
            // Puts back the test's own context, replacing the WinForms one the form installed.
            SynchronizationContext.SetSynchronizationContext(testContext);
            try
            {
                // --elevate-session saves the ticket; starting the session service needs Windows.
                Assert.Equal(1, BelreNorServiceManager.ElevateSessionForPid(Process.GetCurrentProcess().Id, ticket, ""));
                // The first requester is admitted with the ticket as its PIN.
                Assert.True(await ConnectWithPin(agent, "111111111", ticket));
                // A second requester presenting the same ticket is refused.
                Assert.False(await ConnectWithPin(agent, "222222222", ticket));
            }
            finally
            {
                agent.GracefulShutdownHost();
                // Removes the owner file that ElevateSessionForPid wrote, so later service tests
                // do not see a stale owner.
                File.Delete(BelreNorServiceManager.GetSessionOwnerFilePath());
            }
        }

        [Fact]
        public void InstallServiceSaysWhyWithoutAServiceManager()
        {
            // A return of 1 is the failure result; the reason is then read from LastError.
            Assert.Equal(1, BelreNorServiceManager.InstallAndStart(""));
            // The message is Italian and must start with "Gestore dei servizi".
            Assert.StartsWith("Gestore dei servizi", BelreNorServiceManager.LastError);
        }
    }
}
