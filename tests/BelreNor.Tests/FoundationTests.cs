/*
 * Checks the agent's building blocks one at a time: registration of a live agent with the broker,
 * refusal of an unknown TLS server certificate, ECDH agreement, the session cipher, length-framed
 * packets, and the persisted host id and elevation ticket. The agent test runs a real BelreNorApp
 * and reads its private state through Priv. The other tests call the key types and static helpers
 * directly with fixed inputs. The TLS test runs its own loopback server, so no broker takes part
 * in it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelreNor.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void AgentRegistersWithTheBrokerThroughItsOwnLoop()
        {
            // The agent is left to connect on its own and the test only watches its state;
            // shutting it down in finally keeps a failed assertion from leaving the host running.
            var agent = new BelreNorApp(true);
            try
            {
                // Polls hostMqttSubscribed for up to 20 seconds, because connecting and
                // subscribing happen asynchronously on the agent's own loop.
                Assert.True(Priv.WaitUntil(() => Priv.Get<bool>(agent, "hostMqttSubscribed"), 20000), "host never subscribed");
                string id = Priv.Get<string>(agent, "myId");
                Assert.True(BelreNorApp.IsStrictNineDigitId(id));
                // The id the agent announces must be the one HostConfig persists, so the host
                // keeps the same address across restarts.
                Assert.Equal(HostConfig.LoadOrCreateHostId(), id);
                MqttClient live = Priv.Get<MqttClient>(agent, "mqttClient");
                Assert.True(live.IsConnected);
                Assert.Equal("localhost", live.ConnectedHost);
            }
            finally
            {
                agent.GracefulShutdownHost();
            }
        }

        [Fact]
        public void ForeignServerCertificateIsRefusedBeforeAnyCredentialIsSent()
        {
            // The server presents the certificate in foreign.pfx next to the test binaries, which
            // the client must not accept.
            var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "foreign.pfx"), "test");
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The server task returns how many bytes the client sent after the handshake, or 0
            // when the handshake fails, so a refused certificate leaves the result at 0.
            var serverSide = Task.Run(async () =>
            {
                using (TcpClient accepted = await listener.AcceptTcpClientAsync())
                using (var ssl = new SslStream(accepted.GetStream()))
                {
                    try
                    {
                        // Allows TLS 1.2 only, asks for no client certificate and does no
                        // revocation check on this side.
                        await ssl.AuthenticateAsServerAsync(cert, false, SslProtocols.Tls12, false);
                        return await ssl.ReadAsync(new byte[64], 0, 64);
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                }
            });
            try
            {
                var client = new MqttClient("test-foreign");
                // The test blocks on the connect attempt so that its exception is raised inside
                // ThrowsAny.
                var ex = Assert.ThrowsAny<Exception>(() => client.ConnectAsync("localhost", port, 5000, CancellationToken.None).GetAwaiter().GetResult());
                // Either exception type counts as a refusal; if it is neither, ex.ToString()
                // becomes the failure message.
                Assert.True(ex is AuthenticationException || ex is IOException, ex.ToString());
                Assert.True(serverSide.Wait(5000));
                // A result of zero bytes means nothing, credentials included, reached the server
                // after the handshake.
                Assert.Equal(0, serverSide.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void EcdhAgreesOnBothSidesAndRefusesABadKey()
        {
            using (var host = new EcdhKeyPair())
            using (var client = new EcdhKeyPair())
            {
                // The public key's hex form is fixed at 144 characters, and the off-curve edit
                // below relies on that length.
                Assert.Equal(144, host.PublicHex.Length);
                // Each side combines its own private key with the other side's public hex, and
                // both must arrive at the same secret.
                Assert.Equal(client.DeriveSharedSecret(host.PublicHex), host.DeriveSharedSecret(client.PublicHex));
                Assert.NotEqual(host.PublicHex, client.PublicHex);
                // A point that is not on the curve is refused.
                string offCurve = host.PublicHex.Substring(0, 142) + (host.PublicHex.EndsWith("00") ? "01" : "00");
                // offCurve keeps the first 142 hex characters and replaces the last byte with 00,
                // or with 01 when it already was 00, so the length stays 144 but the point
                // changes.
                Assert.ThrowsAny<Exception>(() => client.DeriveSharedSecret(offCurve));
            }
        }

        [Fact]
        public void SessionCipherWorksBothWaysAndRefusesTamperedPackets()
        {
            // The fixed seed 7 gives the same 32-byte secret on every run, so any failure repeats.
            byte[] secret = new byte[32];
            new Random(7).NextBytes(secret);
            // All three ciphers share the secret and the strings n1, c and h, and true marks the
            // host side; wrongPin differs from client only in its PIN.
            using (var host = SessionCipher.Create(true, secret, "n1", "c", "h", "1234"))
            using (var client = SessionCipher.Create(false, secret, "n1", "c", "h", "1234"))
            using (var wrongPin = SessionCipher.Create(false, secret, "n1", "c", "h", "9999"))
            {
                byte tag; byte[] plain;
                // Tag 1 carries text, and the client opens what the host sealed.
                Assert.True(client.TryDecrypt(host.EncryptString(1, "SESSION_ENDED"), out tag, out plain));
                Assert.Equal(1, tag);
                Assert.Equal("SESSION_ENDED", System.Text.Encoding.UTF8.GetString(plain));

                // Encrypt takes an offset and a count, so offset 1 and count 2 over {9, 8, 7} seal
                // only {8, 7}.
                byte[] fromClient = client.Encrypt(3, new byte[] { 9, 8, 7 }, 1, 2);
                Assert.True(host.TryDecrypt(fromClient, out tag, out plain));
                Assert.Equal(3, tag);
                Assert.Equal(new byte[] { 8, 7 }, plain);

                // A packet is only read by the other direction, and never after one bit changes.
                Assert.False(client.TryDecrypt(fromClient, out tag, out plain));
                // Only the PIN differs from the real client, so this shows the PIN takes part in
                // the cipher's keying.
                Assert.False(wrongPin.TryDecrypt(host.EncryptString(1, "x"), out tag, out plain));
                // Flipping the low bit of byte 20 must make authentication fail.
                fromClient[20] ^= 1;
                Assert.False(host.TryDecrypt(fromClient, out tag, out plain));
            }
        }

        [Fact]
        public void FramedPacketsRoundTripAndOversizedOnesAreRefused()
        {
            var ms = new MemoryStream();
            // Two frames are written back to back into one stream: a 3-byte frame, then a 100-byte
            // frame.
            SessionCipher.WriteFramedPacket(ms, new byte[] { 1, 2, 3 });
            SessionCipher.WriteFramedPacket(ms, new byte[100]);
            ms.Position = 0;
            // With a 64-byte limit the first frame comes back intact, while the second, at 100
            // bytes, is over the limit and throws InvalidDataException.
            Assert.Equal(new byte[] { 1, 2, 3 }, SessionCipher.ReadFramedPacket(ms, 64));
            Assert.Throws<InvalidDataException>(() => SessionCipher.ReadFramedPacket(ms, 64));
            // An empty stream gives null rather than an exception; LanClient treats that null as
            // the end of the session.
            Assert.Null(SessionCipher.ReadFramedPacket(new MemoryStream(), 64));
        }

        [Fact]
        public void HostIdStaysTheSameAndATicketAdmitsOnce()
        {
            string id = HostConfig.LoadOrCreateHostId();
            Assert.True(BelreNorApp.IsStrictNineDigitId(id));
            // A second load returns the same id, which shows the first call persisted it.
            Assert.Equal(id, HostConfig.LoadOrCreateHostId());

            string ticket;
            HostConfig.SaveElevationTicket("abc123");
            // A predicate that matches nothing leaves the saved ticket in place, while the
            // matching call returns the ticket and consumes it, so a repeat then fails.
            Assert.False(HostConfig.TryMatchAndConsumeElevationTicket(t => t == "other", out ticket));
            Assert.True(HostConfig.TryMatchAndConsumeElevationTicket(t => t == "abc123", out ticket));
            Assert.Equal("abc123", ticket);
            Assert.False(HostConfig.TryMatchAndConsumeElevationTicket(t => t == "abc123", out ticket));
        }
    }
}
