/*
 * Window-mode tests for BelreNorApp. The first checks the PIN rules: trimming, rejecting short
 * input, allowing empty input, and locking the PIN field. The second checks the tray: closing the
 * window hides it and keeps hosting, and the tray's exit ends a live relay session. Each test
 * reads the stored service PIN first and restores it in finally, because a save from the window
 * can change it.
 */
using System.Windows.Forms;
using Xunit;

namespace BelreNor.Tests
{
    public class WindowTests
    {
        [Fact]
        public void SavedPinIsWhatSessionsCheckAndAShortOneChangesNothing()
        {
            string servicePin = HostConfig.LoadServicePin();
            var window = new BelreNorApp(false, true);
            try
            {
                // The surrounding spaces are trimmed away, so " 4821 " is stored as "4821".
                Assert.True((bool)Priv.Call(window, "TrySaveHostPin", " 4821 "));
                Assert.Equal("4821", Priv.Call(window, "GetCurrentHostPin"));
                // An administrator's PIN is the service PIN too.
                bool admin = (bool)Priv.Call(typeof(BelreNorApp), "IsRunAsAdmin");
                Assert.Equal(admin ? "4821" : servicePin, HostConfig.LoadServicePin());

                // Three characters are rejected, and "4821" stays current.
                Assert.False((bool)Priv.Call(window, "TrySaveHostPin", "123"));
                Assert.Equal("4821", Priv.Call(window, "GetCurrentHostPin"));
                // Empty is allowed: every access then asks for confirmation.
                Assert.True((bool)Priv.Call(window, "TrySaveHostPin", ""));
                Assert.Equal("", Priv.Call(window, "GetCurrentHostPin"));

                // A service PIN that this window may not change locks the field.
                Priv.Call(window, "ApplyPinUiMode", true, true, false);
                Assert.True(Priv.Get<TextBox>(window, "txtHostPin").ReadOnly);
                Assert.False(Priv.Get<Button>(window, "btnSaveHostPin").Enabled);
            }
            finally
            {
                // Shuts the host down before disposal, then restores the service PIN read at the
                // start.
                window.GracefulShutdownHost();
                window.Dispose();
                HostConfig.SaveServicePin(servicePin);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndExitEndsTheSession()
        {
            string servicePin = HostConfig.LoadServicePin();
            var window = new BelreNorApp(false, true);
            try
            {
                using (var client = new RelayClient())
                {
                    // --tray: hidden until the tray's Open.
                    window.Show();
                    // In tray mode Show leaves the window hidden.
                    Assert.False(window.Visible);
                    ContextMenuStrip tray = Priv.Get<ContextMenuStrip>(window, "trayContextMenu");
                    tray.Items[0].PerformClick();
                    Assert.True(window.Visible);

                    // Sets the PIN through the text box and button, the same path a user takes.
                    Priv.Get<TextBox>(window, "txtHostPin").Text = "6247";
                    Priv.Get<Button>(window, "btnSaveHostPin").PerformClick();
                    Priv.Call(window, "StartHostListeners");
                    Assert.True(Priv.WaitUntil(() => Priv.Get<bool>(window, "hostMqttSubscribed"), 20000), "host never subscribed");
                    // A client using the host's myId and the matching PIN gets CONN_ACC_E2E.
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin(Priv.Get<string>(window, "myId"), "6247"));

                    // Close only hides the window: it is not disposed, and isHosting stays true.
                    window.Close();
                    Assert.False(window.Visible);
                    Assert.False(window.IsDisposed);
                    Assert.True(Priv.Get<bool>(window, "isHosting"));

                    // The third tray item disposes the window, clears userHostingStarted and sends
                    // the client "1:SESSION_ENDED" within 3 s.
                    tray.Items[2].PerformClick();
                    Assert.True(window.IsDisposed);
                    Assert.False(Priv.Get<bool>(window, "userHostingStarted"));
                    Assert.Equal("1:SESSION_ENDED", client.NextSession(3000));
                }
            }
            finally
            {
                // Shuts down only if the tray exit did not already dispose the window.
                if (!window.IsDisposed) window.GracefulShutdownHost();
                window.Dispose();
                HostConfig.SaveServicePin(servicePin);
            }
        }
    }
}
