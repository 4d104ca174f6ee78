/*
 * Drives the agent through the MQTT broker with RelayClient. The tests cover a PIN session from
 * challenge to teardown, PIN rate limiting and an empty PIN, signed prompt requests, and both
 * session takeover and the reclaim of a stale session. Most tests start the host with PIN 2468,
 * while the prompt test starts it with none. Agent state is read and set through Priv, and each
 * test stops the host in finally.
 */
using System;
using System.Threading;
using Xunit;

namespace BelreNor.Tests
{
    public class RelayTests
    {
        [Fact]
        public void PinSessionThroughTheBrokerEndToEnd()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            using (var client = new RelayClient())
            {
                try
                {
                    Assert.Equal("CONN_ACC_E2E", client.ConnectWithPin(hostId, "2468"));
                    Assert.True(client.Accept.Length >= 4);
                    // Accept fields 0 and 1 are the host's screen width and height, and they must
                    // pass the agent's own bounds check.
                    Assert.True(BelreNorApp.IsValidRemoteDimensions(int.Parse(client.Accept[0]), int.Parse(client.Accept[1])));
                    Assert.Equal(32, client.Token.Length);
                    Assert.Equal(client.Id, Priv.Get<string>(host, "connectedClientId"));

                    // An encrypted command with the session token reaches the command handler.
                    Priv.Set(host, "lastSessionActivityTicks", 1L);
                    client.SendSession(hostId, "PING");
                    // A stamp above 1 shows that the handler ran.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<long>(host, "lastSessionActivityTicks") > 1L, 5000));
                }
                finally
                {
                    TestHost.Stop(host);
                }
                // The host was stopped in finally, so SESSION_ENDED is read afterwards, still
                // inside the client's using block.
                Assert.Equal("1:SESSION_ENDED", client.NextSession(3000));
            }
        }

        [Fact]
        public void WrongPinIsRefusedThenLockedOutAndNoPinAdmitsNobody()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new RelayClient())
                {
                    // Each of four wrong PINs is refused as BAD_PIN, and the fifth attempt trips
                    // the lockout.
                    for (int i = 0; i < 4; i++)
                        Assert.Equal("CONN_REJ:BAD_PIN", client.ConnectWithPin(hostId, "1111"));
                    Assert.Equal("CONN_REJ:RATE_LIMITED", client.ConnectWithPin(hostId, "1111"));
                    // The lockout holds even for the correct PIN.
                    Assert.Equal("CONN_REJ:RATE_LIMITED", client.ConnectWithPin(hostId, "2468"));
                }
                // An empty saved PIN does not open access: an empty PIN from the client is refused
                // as well, and hosting never starts.
                HostConfig.SaveServicePin("");
                using (var client = new RelayClient())
                    Assert.Equal("CONN_REJ:BAD_PIN", client.ConnectWithPin(hostId, ""));
                Assert.False(Priv.Get<bool>(host, "isHosting"));
            }
            finally
            {
                TestHost.Stop(host);
            }
        }

        [Fact]
        public void PromptNeedsTheSignInServiceSignatureThenAsksTheUser()
        {
            var host = TestHost.StartAgent("");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var client = new RelayClient())
                {
                    string pub = client.Keys.PublicHex;
                    // The signature is made for client id 123456789 rather than for this client's
                    // id, so it does not match the request.
                    string forged = Stubs.OperatorSigner.Sign("MQTT", hostId, "123456789", pub, "op-1");
                    client.Send(hostId, "CONN_REQ:" + client.Id + ":PROMPT2:" + pub + ":op-1:" + forged);
                    // A request with a bad signature gets no reply at all within two seconds.
                    Assert.Null(client.NextText(2000));

                    client.Send(hostId, "CONN_REQ:" + client.Id + ":PROMPT2:" + pub + ":op-1:" + Stubs.OperatorSigner.Sign("MQTT", hostId, client.Id, pub, "op-1"));
                    // A valid signature makes the host announce the prompt with PROMPT_INFO,
                    // carrying its own id in field 1.
                    string[] info = client.NextText(5000).Split(':');
                    Assert.Equal("PROMPT_INFO", info[0]);
                    Assert.Equal(hostId, info[1]);
                    // Mono has no console-session message box: nobody can allow, so the answer is no.
                    Assert.Equal("CONN_REJ:DECLINED", client.NextText(5000));
                    // After the decline, the prompting flag is cleared again.
                    Assert.False(Priv.Get<bool>(host, "isPromptingAuth"));
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }

        [Fact]
        public void NewClientReplacesTheOldAndASilentSessionIsDropped()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var first = new RelayClient())
                using (var second = new RelayClient())
                {
                    Assert.Equal("CONN_ACC_E2E", first.ConnectWithPin(hostId, "2468"));
                    Assert.Equal("CONN_ACC_E2E", second.ConnectWithPin(hostId, "2468"));
                    // The second login displaces the first, and the first client is told
                    // SESSION_REPLACED.
                    Assert.Equal("1:SESSION_REPLACED", first.NextSession(3000));
                    Assert.Equal(second.Id, Priv.Get<string>(host, "connectedClientId"));

                    // Backdating the last activity by 30 seconds makes the reclaim check treat the
                    // session as dead, which ends hosting and clears the client id to empty.
                    Priv.Set(host, "lastSessionActivityTicks", DateTime.UtcNow.AddSeconds(-30).Ticks);
                    Priv.Call(host, "ReclaimStaleSessionIfDead");
                    Assert.False(Priv.Get<bool>(host, "isHosting"));
                    Assert.Equal("", Priv.Get<string>(host, "connectedClientId"));
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }
    }
}
