/*
 * Exercises the agent's LAN listener end to end with LanClient against a host started with PIN
 * 2468. The tests cover a PIN session and its takeover, a relay session resumed over TCP, and
 * malformed handshakes the host must drop without touching the live session. Agent state is read
 * and set through Priv, and every test stops the host in finally.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace BelreNor.Tests
{
    public class LanTests
    {
        [Fact]
        public void PinLanSessionEndToEndAndASecondOneReplacesIt()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var first = new LanClient())
                using (var second = new LanClient())
                {
                    Assert.Equal("CONN_ACC_E2E", first.ConnectWithPin("lan-one", hostId, "2468"));
                    // Accept field 3 is the 32-character session token.
                    Assert.Equal(32, first.Accept[3].Length);
                    Assert.NotNull(Priv.Get<object>(host, "activeTcpSessionWriter"));

                    // Setting the activity stamp to 1 and waiting for it to rise proves the
                    // encrypted PING reached the command handler.
                    Priv.Set(host, "lastSessionActivityTicks", 1L);
                    first.SendSession("PING");
                    Assert.True(Priv.WaitUntil(() => Priv.Get<long>(host, "lastSessionActivityTicks") > 1L, 5000));

                    // A second login with the same PIN takes over: the first client gets
                    // SESSION_REPLACED as a tag-1 text packet, and the connected client id becomes
                    // lan-two.
                    Assert.Equal("CONN_ACC_E2E", second.ConnectWithPin("lan-two", hostId, "2468"));
                    Assert.Equal("1:SESSION_REPLACED", first.NextSession());
                    Assert.Equal("lan-two", Priv.Get<string>(host, "connectedClientId"));

                    second.Dispose();
                    // Closing the only session's socket must end hosting within five seconds.
                    Assert.True(Priv.WaitUntil(() => !Priv.Get<bool>(host, "isHosting"), 5000));
                }
                // With no session left, a wrong PIN gets the plain CONN_REJ:BAD_PIN answer.
                using (var wrong = new LanClient())
                    Assert.Equal("CONN_REJ:BAD_PIN", wrong.ConnectWithPin("lan-three", hostId, "0000"));
            }
            finally
            {
                TestHost.Stop(host);
            }
        }

        [Fact]
        public void RelaySessionMovesToTcpWithItsOwnKeys()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var relay = new RelayClient())
                using (var lan = new LanClient())
                {
                    Assert.Equal("CONN_ACC_E2E", relay.ConnectWithPin(hostId, "2468"));
                    // RESUME names the relay client's id, and the host replies with RESUME_CHAL
                    // and a challenge in field 1.
                    lan.Send("RESUME", relay.Id);
                    string[] chal = lan.Reader.ReadString().Split(':');
                    Assert.Equal("RESUME_CHAL", chal[0]);
                    // The proof joins the session token and the challenge with | and seals them
                    // with the relay cipher; it is sent base64 as a plain handshake string.
                    lan.Send(Convert.ToBase64String(relay.Cipher.EncryptString(1, relay.Token + "|" + chal[1])));
                    Assert.Equal("RESUME_OK", lan.Reader.ReadString());

                    // After the resume the MQTT session no longer counts as active, yet resetting
                    // it leaves hosting on, because the session moved rather than ended.
                    Assert.False((bool)Priv.Call(host, "IsMqttSessionStillActive", relay.Token));
                    Priv.Call(host, "ResetMqttSessionToReadyIfNotUpgraded", relay.Token);
                    Assert.True(Priv.Get<bool>(host, "isHosting"));

                    // The relay stream stops and the screen now comes over TCP.
                    Assert.True(Priv.WaitUntil(() => Priv.Get<object>(host, "activeMqttStreamClient") == null, 5000));
                    // The TCP stream is read with the relay's cipher, so the session keeps the
                    // keys agreed over the broker.
                    lan.Cipher = relay.Cipher;
                    // Passing true returns frames instead of skipping them, so the first packet, a
                    // DIF2 frame with tag 2, comes through.
                    Assert.StartsWith("2:DIF2", lan.NextSession(true));
                    TestHost.Stop(host);
                    // Stopping the host sends SESSION_ENDED over the resumed TCP session; the
                    // finally stops the host again in case an assertion failed first.
                    Assert.Equal("1:SESSION_ENDED", lan.NextSession());
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }

        [Fact]
        public void BadHandshakesAreDroppedAndTheLiveSessionStays()
        {
            var host = TestHost.StartAgent("2468");
            string hostId = Priv.Get<string>(host, "myId");
            try
            {
                using (var relay = new RelayClient())
                {
                    Assert.Equal("CONN_ACC_E2E", relay.ConnectWithPin(hostId, "2468"));
                    using (var oversized = new LanClient())
                    {
                        // A length prefix of 9000 bytes, over the 8 KiB bound, and no string.
                        oversized.Send("PIN");
                        // Only a length prefix is sent, so the host has no string to read.
                        oversized.Writer.Write(new byte[] { 0xA8, 0x46 });
                        oversized.Writer.Flush();
                        // The host drops the connection without replying, so the read hits the end
                        // of the stream.
                        Assert.Throws<EndOfStreamException>(() => oversized.Reader.ReadString());
                    }
                    using (var badName = new LanClient())
                    {
                        // A client id containing path characters is refused in the same silent
                        // way.
                        badName.Send("PIN", "../evil");
                        Assert.Throws<EndOfStreamException>(() => badName.Reader.ReadString());
                    }
                    using (var forgedResume = new LanClient())
                    {
                        forgedResume.Send("RESUME", relay.Id);
                        forgedResume.Reader.ReadString();
                        // The token sent bare, not sealed with the session cipher, fails the
                        // resume proof and closes the socket.
                        forgedResume.Send(Convert.ToBase64String(Encoding.UTF8.GetBytes(relay.Token)));
                        Assert.Throws<EndOfStreamException>(() => forgedResume.Reader.ReadString());
                    }
                    // None of the three dropped attempts disturbed the relay session.
                    Assert.True(Priv.Get<bool>(host, "isHosting"));
                    Assert.True((bool)Priv.Call(host, "IsMqttSessionStillActive", relay.Token));
                }
            }
            finally
            {
                TestHost.Stop(host);
            }
        }
    }
}
