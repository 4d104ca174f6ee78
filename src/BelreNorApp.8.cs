using System;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        private static volatile bool brokerCredentialsRevoked;
        private static Mutex singleInstanceMutex;

        /// <summary>Broker MQTT in ordine di preferenza (impostazione MqttBrokers del file .config, separati da virgola).</summary>
        internal static readonly string[] MqttBrokers = (ConfigurationManager.AppSettings["MqttBrokers"] ?? "")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        internal static readonly bool MqttUseTls = !string.Equals(ConfigurationManager.AppSettings["MqttUseTls"], "false", StringComparison.OrdinalIgnoreCase);

        private static readonly byte[] CertPinHmacKey = new byte[32];
        private static readonly byte[] ExpectedCertCommitment = new byte[32];
        private static readonly byte[] TransportSeedB = new byte[32];
        private static readonly byte[] ExpandLabelEnc = new byte[1];
        private static readonly byte[] ExpandLabelMac = new byte[1];
        private static readonly byte[] SealedAuthBlob = new byte[48];
        private static readonly byte[] SealedAuthTag = new byte[32];
    }
}
