/*
 * Serves as the entry point and main form of a screen-sharing host that runs as a Windows service,
 * as a headless agent or as a tray/window GUI. Main picks the mode from the first recognised
 * command-line switch. With --agent it builds the form in agent mode, which skips all controls,
 * starts the TCP listener and the MQTT and heartbeat loops, then blocks until the shutdown event.
 * The GUI path keeps one instance per session through a named mutex before running the form.
 * Static helpers check peer identifiers, screen sizes and length-prefixed handshake strings, and
 * unseal the broker login using the verified server certificate hash. Instance fields hold
 * session, clipboard, file-transfer and frame-ack state that several threads share under separate
 * lock objects.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>
        /// Kept as a string constant, so it is used exactly as written and never parsed here.
        /// </summary>
        public const string BuildVersion = "2611241535";

        /// <summary>
        /// The change grid has 32 columns by 20 rows, so DiffGridCellCount is 640, and
        /// dirtyMaskScratch is allocated with that many cells.
        /// </summary>
        public const int DiffGridCols = 32;
        public const int DiffGridRows = 20;
        public const int DiffGridCellCount = DiffGridCols * DiffGridRows;
        /// <summary>
        /// Integer arithmetic gives 640 * 11 / 20 = 7040 / 20 = 352 cells, which is 55% of the
        /// grid.
        /// </summary>
        private const int FullFrameCellThreshold = DiffGridCellCount * 11 / 20;
        /// <summary>Tempo di grazia (secondi) durante il quale l'agente on-demand resta
        /// connesso dopo l'ultima richiesta, quando nessun'altra condizione lo tiene attivo.</summary>
        public const double OnDemandAgentGraceSeconds = 60.0;
        /// <summary>
        /// Given in milliseconds (20 s), unlike OnDemandAgentGraceSeconds, which is given in
        /// seconds.
        /// </summary>
        private const long StaleSessionTimeoutMs = 20000;
        private const int FrameCreditTimeoutMs = 800;
        private const int TcpPort = 8999;
        /// <summary>
        /// 8883 is the registered port for MQTT over TLS.
        /// </summary>
        public const int MqttPort = 8883;
        /// <summary>
        /// Both reserved tokens are negative and differ from int.MinValue, the value
        /// hostLastAckToken starts at, so neither matches before a real acknowledgement is stored.
        /// </summary>
        private const int HostAckTokenStartOrGeneric = -1;
        private const int HostAckTokenFileOk = -2;

        // ---- Hardening handshake TCP ----
        // Limite in byte UTF-8 verificato sul prefisso di lunghezza prima di
        // allocare la stringa letta dal peer.
        private const int MaxHandshakeStringBytes = 8 * 1024;

        private Label lblLocalCardTitle;
        private TextBox txtYourAddress;
        private Label lblHostPin;
        private TextBox txtHostPin;
        private Button btnToggleHostPin;
        private Button btnSaveHostPin;
        private Label lblHostPinHint;
        /// <summary>
        /// Static, so every form that calls ApplyAppIcon shares one extracted icon.
        /// </summary>
        private static System.Drawing.Icon cachedAppIcon;
        private Label lblStatus;
        private Label lblCompany;
        private Label lblVersion;
        private Panel pnlLocalCard;
        private Button btnAbout, btnUnattendedService, btnElevate;
        private ToolTip mainToolTip;
        private Bitmap eyeShowBitmap, eyeHideBitmap;
        private System.Windows.Forms.Timer serviceMonitorTimer;
        /// <summary>
        /// Fixed in the constructor. When it is true the constructor returns before
        /// InitializeComponent, so none of the control fields below are created in agent mode.
        /// </summary>
        private readonly bool isAgentMode;
        private volatile bool hostMqttSubscribed;
        private string myId;
        private string localIp;
        private MqttClient mqttClient;
        /// <summary>
        /// Client MQTT autorizzato allo streaming verso il peer corrente.
        /// </summary>
        private volatile MqttClient activeMqttStreamClient;
        private CancellationTokenSource hostNetCts;
        /// <summary>
        /// Guards the start and stop state of the agent's MQTT transport (agentMqttCts and
        /// agentMqttRunning).
        /// </summary>
        private readonly object agentMqttLifecycleLock = new object();
        private CancellationTokenSource agentMqttCts;
        private bool agentMqttRunning;
        /// <summary>
        /// Holds DateTime.UtcNow.Ticks of the last demand for the agent transport. It is written
        /// with Interlocked.Exchange because a 64-bit write is not atomic on 32-bit processes.
        /// </summary>
        private long lastAgentMqttDemandTicksUtc;
        private EventWaitHandle agentWakeEvent;
        private Mutex agentGuiVisAnchorMutex;
        private Mutex userGuiVisHeldMutex;
        private bool userGuiVisDesired;
        /// <summary>
        /// False when the process started with --tray, so the form stays hidden until it is asked
        /// to show.
        /// </summary>
        private bool allowInitialWindowDisplay = true;
        private bool allowTrueFormClose;

        private NotifyIcon trayNotifyIcon;
        private ContextMenuStrip trayContextMenu;

        private EventWaitHandle showWindowEvent;
        private EventWaitHandle trayExitEvent;
        private EventWaitHandle localTrayExitEvent;
        private bool userHostingStarted;
        /// <summary>
        /// Its token is passed to the TCP listener and the agent loops, so cancelling it reaches
        /// all of them.
        /// </summary>
        private readonly CancellationTokenSource appCts = new CancellationTokenSource();

        /// <summary>
        /// Guards the session fields that follow, including the active token, the cipher, the PIN
        /// authorisation and the TCP client.
        /// </summary>
        private readonly object sessionLock = new object();
        private bool isHosting;
        private bool isPromptingAuth = false;
        private DateTime promptStartedAtUtc = DateTime.MinValue;
        private string activeSessionToken = "";
        private SessionCipher activeSessionCipher;
        private bool activeSessionPinAuthorized;
        /// <summary>
        /// Socket TCP della sessione attiva. Protetto da <c>sessionLock</c>.
        /// </summary>
        private TcpClient activeTcpSessionClient;
        private BinaryWriter activeTcpSessionWriter;
        private object activeTcpSessionWriteLock;
        /// <summary>CancellationTokenSource del pump TCP corrente.</summary>
        private CancellationTokenSource activeTcpStreamCts;
        private string hostPin = "";
        private bool pinFieldLockedByService;
        private bool lastKnownServiceHasPin;
        /// <summary>
        /// Captured from the designer layout in the constructor, so later layout changes can be
        /// measured from the original positions.
        /// </summary>
        private int baseStatusTop, baseCompanyTop, baseVersionTop, baseExpandedClientHeight, elevateRowDeltaY;
        private int elevateLayoutAppliedState;
        private int hostElevatingFlag;

        /// <summary>
        /// The capture size starts at 1920x1080 until a session sets real values.
        /// </summary>
        private int sessionOriginX, sessionOriginY, sessionScreenWidth = 1920, sessionScreenHeight = 1080;
        private volatile int selectedMonitorIndex;
        private volatile bool monitorNotifyPending, cursorNotifyPending;
        private volatile bool hostAutoClipTextEnabled = true, hostAutoClipFilesEnabled = true;
        private uint hostLastClipSeq;
        private uint hostEmptySeqSeen;
        private int hostClipPollInFlight;
        private string hostLastSyncedClipText = "";
        private string hostLastSyncedClipFilesSig = "";
        private readonly object hostClipboardLock = new object();
        private readonly object hostClipFileLock = new object();
        /// <summary>
        /// Both maps are keyed by virtual stream id, with outgoing and incoming streams kept
        /// separate.
        /// </summary>
        private readonly Dictionary<int, OutgoingVirtualStreamState> activeHostVStreamSends;
        private readonly Dictionary<int, VirtualClipIncomingStream> activeHostVStreamRecvs;
        private ClipBatchManifest activeHostVirtualSourceManifest;
        private ClipBatchManifest activeHostVirtualRemoteManifest;
        private VirtualClipStaHost hostInProcessVirtualSta;
        private int nextHostVirtualStreamId;
        private Mutex activeSessionMutex;
        /// <summary>Scadenza (UTC) della finestra di grazia impostata all'avvio della GUI.</summary>
        private DateTime adminAgentGraceUntilUtc = DateTime.MinValue;
        private long lastSessionActivityTicks;
        private volatile bool forceFullFrameRefresh;

        private int hostSentFrameSeq;
        private int hostAckedFrameSeq;
        private volatile bool hostClientSupportsFrameAck;
        /// <summary>
        /// AutoResetEvent: each Set releases a single waiter and then resets on its own.
        /// </summary>
        private readonly AutoResetEvent hostFrameAckEvent;

        private readonly Dictionary<string, PendingChallenge> pendingChallenges;
        private readonly object challengeLock;
        private readonly object pinAttemptLock;
        /// <summary>
        /// Keys are compared case-insensitively, so identifiers that differ only in letter case
        /// share one bucket.
        /// </summary>
        private readonly Dictionary<string, PinBucketState> pinBuckets;
        private readonly object hostAuxIoLock;
        private readonly Queue<Action> hostAuxIoQueue;
        private bool hostAuxIoRunning;
        private TcpListener tcpListener;
        private readonly object hostFileReceiveLock;
        private FileStream hostReceiveStream;
        private string hostReceiveTempPath;
        private string hostReceiveFinalPath;
        private string hostReceiveLogicalTarget;
        private string hostLastCommittedPath;
        private int hostExpectedChunkSeq;
        /// <summary>
        /// Holds chunks that arrive ahead of hostExpectedChunkSeq, keyed by their sequence number.
        /// </summary>
        private readonly Dictionary<int, byte[]> hostOutOfOrderChunks;
        private volatile bool hostClientSupportsBinaryChunks;
        private volatile bool hostClientSupportsDeflateChunks;
        /// <summary>
        /// -1 means no chunk has been acknowledged yet, so chunk 0 is the first value that can be
        /// acknowledged.
        /// </summary>
        private int hostMaxContiguousDownloadAck = -1;
        private AutoResetEvent hostFileAckEvent;
        /// <summary>
        /// Starts at int.MinValue, which matches neither reserved token nor any non-negative value.
        /// </summary>
        private volatile int hostLastAckToken = int.MinValue;
        private string connectedClientId = "";
        private volatile bool hostFileAbortRequested;
        private int hostSendingFileFlag;
        private int fastHostClipPollScheduled;
        private static ImageCodecInfo cachedJpegEncoder;

        // Maschera dei blocchi modificati, una cella per blocco della griglia, riutilizzata fra i frame.
        private readonly bool[] dirtyMaskScratch;

        /// <summary>
        /// Extracts the icon associated with the running executable on the first call and reuses it
        /// after that. If extraction throws or returns null, the cache stays null and the next call
        /// tries again. All exceptions are swallowed, so the form keeps its default icon on
        /// failure.
        /// </summary>
        internal static void ApplyAppIcon(Form form)
        {
            if (form == null) return;
            try
            {
                if (cachedAppIcon == null)
                    cachedAppIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (cachedAppIcon != null)
                    form.Icon = cachedAppIcon;
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when either the text or the file clipboard sync is on.
        /// </summary>
        private bool IsAnyHostAutoClipEnabled
        {
            get { return hostAutoClipTextEnabled || hostAutoClipFilesEnabled; }
        }

        /// <summary>
        /// Rejection sets the static flag, acceptance clears it, and IsBrokerCredentialRevoked
        /// reads it, so the most recent call decides the value.
        /// </summary>
        internal static void NotifyBrokerCredentialsRejected()
        {
            brokerCredentialsRevoked = true;
        }

        internal static void NotifyBrokerCredentialsAccepted()
        {
            brokerCredentialsRevoked = false;
        }

        internal static bool IsBrokerCredentialRevoked
        {
            get { return brokerCredentialsRevoked; }
        }

        /// <summary>
        /// Only a 32-byte SHA-256 certificate digest is accepted. The digest is passed through
        /// HMAC-SHA256 keyed with CertPinHmacKey, and the result is compared in constant time with
        /// ExpectedCertCommitment, so the comparison uses a keyed value rather than the raw hash.
        /// The computed value is zeroed before returning.
        /// </summary>
        internal static bool VerifyServerCertCommitment(byte[] certSha256)
        {
            if (certSha256 == null || certSha256.Length != 32) return false;
            using (var hmac = new HMACSHA256(CertPinHmacKey))
            {
                byte[] commitment = hmac.ComputeHash(certSha256);
                bool matches = SessionCrypto.ConstantTimeBytesEquals(commitment, 0, ExpectedCertCommitment, 0, 32);
                Array.Clear(commitment, 0, commitment.Length);
                return matches;
            }
        }

        /// <summary>
        /// Recovers the broker username and password only when the caller supplies the certificate
        /// hash that the keys are derived from. Any other hash produces different keys, the tag
        /// check fails and the method returns false with both outputs null.
        /// </summary>
        internal static bool TryUnsealTransportAuth(byte[] verifiedCertSha256, out byte[] userUtf8, out byte[] passUtf8)
        {
            userUtf8 = null;
            passUtf8 = null;
            // The 32-byte check matches the length of a SHA-256 digest.
            if (verifiedCertSha256 == null || verifiedCertSha256.Length != 32) return false;

            byte[] seedA = null;
            byte[] keyMaterial = null;
            byte[] pseudoRandomKey = null;
            byte[] encKey = null;
            byte[] macKey = null;
            byte[] computedTag = null;
            byte[] plain = null;
            // Declared outside the try block so that the finally loop can zero it together with
            // the derived keys.
            byte[] iv = new byte[16];
            try
            {
                // The input key material is the certificate hash followed by TransportSeedB. HMAC
                // keyed with seed A turns it into a pseudo-random key.
                seedA = SessionCrypto.CopyTransportSeedA();
                keyMaterial = new byte[verifiedCertSha256.Length + TransportSeedB.Length];
                Buffer.BlockCopy(verifiedCertSha256, 0, keyMaterial, 0, verifiedCertSha256.Length);
                Buffer.BlockCopy(TransportSeedB, 0, keyMaterial, verifiedCertSha256.Length, TransportSeedB.Length);

                using (var extract = new HMACSHA256(seedA))
                    pseudoRandomKey = extract.ComputeHash(keyMaterial);
                // Two HMACs of the same pseudo-random key over different labels give separate
                // encryption and MAC keys.
                using (var expandEnc = new HMACSHA256(pseudoRandomKey))
                    encKey = expandEnc.ComputeHash(ExpandLabelEnc);
                using (var expandMac = new HMACSHA256(pseudoRandomKey))
                    macKey = expandMac.ComputeHash(ExpandLabelMac);
                // The tag covers the whole blob, including the leading 16-byte IV. It is checked
                // before any decryption, so altered or mismatched input never reaches the
                // decryptor.
                using (var tagHmac = new HMACSHA256(macKey))
                    computedTag = tagHmac.ComputeHash(SealedAuthBlob);

                if (!SessionCrypto.ConstantTimeBytesEquals(computedTag, 0, SealedAuthTag, 0, 32)) return false;

                // Blob layout: the first 16 bytes are the CBC IV and the remaining bytes are the
                // ciphertext.
                Buffer.BlockCopy(SealedAuthBlob, 0, iv, 0, 16);
                using (var aes = new AesCryptoServiceProvider
                {
                    KeySize = 256,
                    BlockSize = 128,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                })
                using (ICryptoTransform decryptor = aes.CreateDecryptor(encKey, iv))
                {
                    // A wrong key or corrupt data usually throws a padding CryptographicException
                    // here, which the catch block turns into false.
                    plain = decryptor.TransformFinalBlock(SealedAuthBlob, 16, SealedAuthBlob.Length - 16);
                }

                // Four bytes is the smallest valid record: one length byte and one byte each for
                // the user and the password.
                if (plain == null || plain.Length < 4) return false;

                // Formato: [lenUser][user][lenPass][pass]
                int userLength = plain[0];
                // This check ensures that index 1 + userLength, where the password length is read,
                // lies inside the buffer. Example: plain = [3,u,u,u,4,p,p,p,p] gives userLength 3,
                // and 5 <= 9 passes.
                if (userLength <= 0 || 2 + userLength > plain.Length) return false;
                int passLength = plain[1 + userLength];
                // The lengths must account for every byte exactly. For the example, 2 + 3 + 4 = 9,
                // which equals plain.Length, while any trailing byte is rejected.
                if (passLength <= 0 || 2 + userLength + passLength != plain.Length) return false;

                userUtf8 = new byte[userLength];
                passUtf8 = new byte[passLength];
                Buffer.BlockCopy(plain, 1, userUtf8, 0, userLength);
                // The password starts after the user length byte, the user bytes and its own
                // length byte, at offset 2 + userLength (5 in the example).
                Buffer.BlockCopy(plain, 2 + userLength, passUtf8, 0, passLength);
                return true;
            }
            catch
            {
                // If an allocation or copy throws midway, any partly filled output is wiped and
                // set to null, so a failure never hands back partial credentials.
                if (userUtf8 != null)
                {
                    Array.Clear(userUtf8, 0, userUtf8.Length);
                    userUtf8 = null;
                }
                if (passUtf8 != null)
                {
                    Array.Clear(passUtf8, 0, passUtf8.Length);
                    passUtf8 = null;
                }
                return false;
            }
            finally
            {
                // Runs on every exit path, so intermediate keys, the tag, the plaintext and the IV
                // are zeroed whether the method succeeds, fails or throws.
                foreach (byte[] buffer in new[] { seedA, keyMaterial, pseudoRandomKey, encKey, macKey, computedTag, plain, iv })
                {
                    if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Accepts exactly nine ASCII digits with a nonzero first digit, that is, 100000000 through
        /// 999999999. "012345678" and "12345678a" are rejected.
        /// </summary>
        internal static bool IsStrictNineDigitId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 9) return false;
            foreach (char ch in value)
            {
                if (ch < '0' || ch > '9') return false;
            }
            return value[0] != '0';
        }

        /// <summary>
        /// Accepts 1 to 36 characters drawn from ASCII letters, ASCII digits, '-' and '_'. A
        /// hyphenated Guid string (36 characters) passes. Dots, slashes and spaces fail.
        /// </summary>
        private static bool IsSafePeerIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 36) return false;
            foreach (char ch in value)
            {
                bool allowed = (ch >= '0' && ch <= '9')
                               || (ch >= 'a' && ch <= 'z')
                               || (ch >= 'A' && ch <= 'Z')
                               || ch == '-' || ch == '_';
                if (!allowed) return false;
            }
            return true;
        }

        /// <summary>
        /// Each side must be between 64 and 16384. The area is computed as a long and capped at 64
        /// Mi pixels. For example, 16384x4096 = 67108864 passes, while 16384x4097 fails.
        /// </summary>
        internal static bool IsValidRemoteDimensions(int width, int height)
        {
            if (width < 64 || height < 64) return false;
            if (width > 16384 || height > 16384) return false;
            return (long)width * height <= 64L * 1024 * 1024;
        }

        /// <summary>
        /// Parses the same 7-bit length prefix that BinaryWriter.Write(string) produces and rejects
        /// it before any buffer is allocated. Example: bytes 0xAC 0x02 give 0x2C | (0x02 &lt;&lt;
        /// 7) = 44 + 256 = 300.
        /// </summary>
        private static string ReadBoundedHandshakeString(BinaryReader reader, int maxBytes)
        {
            // Prefisso di lunghezza 7-bit (come BinaryWriter), letto a mano per validarlo prima dell'allocazione.
            int length = 0;
            int shift = 0;
            byte current;
            do
            {
                // shift takes the values 0, 7, 14, 21 and 28, so a prefix of up to five bytes is
                // read. A sixth continuation byte throws instead of shifting further.
                if (shift >= 35)
                    throw new InvalidDataException("Prefisso stringa handshake non valido.");
                current = reader.ReadByte();
                length |= (current & 0x7F) << shift;
                shift += 7;
            }
            while ((current & 0x80) != 0);

            // A fifth byte with high bits set pushes a bit into bit 31, which makes length
            // negative. That case is rejected here together with any length above maxBytes.
            if (length < 0 || length > maxBytes)
                throw new InvalidDataException("Messaggio handshake eccede il limite consentito.");
            if (length == 0) return "";

            // ReadBytes returns fewer bytes when the stream ends early, so the length is compared
            // again and a short read becomes EndOfStreamException.
            byte[] data = reader.ReadBytes(length);
            if (data.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>Osserva l'eccezione di un task non atteso, così non resta inosservata.</summary>
        internal static void Forget(Task task)
        {
            if (task == null) return;
            // Reading t.Exception marks the fault as observed, so the runtime does not raise
            // UnobservedTaskException for it. The continuation runs only when the task faults.
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Switches are checked argument by argument, and the first one recognised handles the
            // process and returns. Arguments that follow are read by position, so a missing one
            // becomes an empty string or a PID of 0.
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    if (string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase))
                    {
                        // Invocato da Windows SCM.
                        System.ServiceProcess.ServiceBase.Run(new BelreNorWindowsService());
                        return;
                    }
                    if (string.Equals(a, "--install-service", StringComparison.OrdinalIgnoreCase))
                    {
                        // The argument right after the switch is taken as the PIN, and an empty
                        // string is passed when it is absent.
                        string pin = (i + 1 < args.Length) ? (args[i + 1] ?? "").Trim() : "";
                        Environment.ExitCode = BelreNorServiceManager.InstallAndStart(pin);
                        return;
                    }

                    if (string.Equals(a, "--uninstall-service", StringComparison.OrdinalIgnoreCase))
                    {
                        Environment.ExitCode = BelreNorServiceManager.StopAndUninstall();
                        return;
                    }

                    if (string.Equals(a, "--uninstall-gui", StringComparison.OrdinalIgnoreCase))
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Environment.ExitCode = RunInteractiveUninstallFromSystemSettings();
                        return;
                    }

                    if (string.Equals(a, "--elevate-session", StringComparison.OrdinalIgnoreCase))
                    {
                        int pid = 0;
                        // If TryParse fails, pid stays 0 and is passed on as 0.
                        if (i + 1 < args.Length) int.TryParse((args[i + 1] ?? "").Trim(), out pid);
                        string token = (i + 2 < args.Length) ? (args[i + 2] ?? "").Trim() : "";
                        string clientIdParam = (i + 3 < args.Length) ? (args[i + 3] ?? "").Trim() : "";
                        Environment.ExitCode = BelreNorServiceManager.ElevateSessionForPid(pid, token, clientIdParam);
                        return;
                    }

                    if (string.Equals(a, "--clip-helper", StringComparison.OrdinalIgnoreCase))
                    {
                        // Helper per-sessione avviato dall'host in sessione utente.
                        int hostProcessId = 0;
                        if (i + 1 < args.Length) int.TryParse((args[i + 1] ?? "").Trim(), out hostProcessId);
                        string token = (i + 2 < args.Length) ? (args[i + 2] ?? "").Trim() : "";
                        DesktopHelper.RunInteractiveClipboardHelperMain(hostProcessId, token);
                        return;
                    }

                    if (string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase))
                    {
                        DesktopHelper.EnableBestDpiAwareness();
                        DesktopHelper.ConfigureLateShutdownPriority();
                        // Nessun contesto di sincronizzazione WinForms nell'agente headless.
                        WindowsFormsSynchronizationContext.AutoInstall = false;
                        SynchronizationContext.SetSynchronizationContext(null);

                        bool createdNew;
                        // A second agent in the same scope finds the mutex already created and
                        // exits at once.
                        singleInstanceMutex = BelreNorServiceManager.TryAcquireAgentMutex(out createdNew);
                        if (!createdNew)
                        {
                            return;
                        }

                        // Agent mode starts the listener and loops from inside the constructor and
                        // returns before any controls are built.
                        var agentApp = new BelreNorApp(true);
                        // The context is cleared again after construction. The main thread then
                        // only blocks in WaitOne and pumps no messages, so continuations from the
                        // agent loops must not be posted to it.
                        SynchronizationContext.SetSynchronizationContext(null);
                        // Attende l'evento di arresto dell'agente.
                        using (var hExit = BelreNorServiceManager.CreateOrOpenAgentShutdownEvent(true))
                        {
                            hExit.WaitOne();
                        }

                        // Runs only after the shutdown event is signalled, on the same thread that
                        // built the agent.
                        agentApp.GracefulShutdownHost();
                        // Mantiene vivo l'oggetto fino alla fine dell'arresto.
                        GC.KeepAlive(agentApp);
                        return;
                    }
                }
            }

            // With no switch and no interactive desktop, the process runs as a service. Mono
            // always reports a non-interactive process, so there the window opens instead.
            if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
            {
                // Sessione non interattiva (es. avvio da SCM): esegue come servizio.
                System.ServiceProcess.ServiceBase.Run(new BelreNorWindowsService());
                return;
            }

            DesktopHelper.EnableBestDpiAwareness();
            DesktopHelper.ConfigureLateShutdownPriority();

            // These flags are scanned separately from the switch loop above, so they can appear
            // anywhere in the argument list.
            bool isRelaunched = false;
            bool startHiddenInTray = false;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (string.Equals(arg, "--relaunch", StringComparison.OrdinalIgnoreCase)) isRelaunched = true;
                    if (string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase)) startHiddenInTray = true;
                }
            }

            bool createdNewGui;
            // The mutex is created with initial ownership. createdNewGui is true only when no
            // other process in this logon session holds the name.
            singleInstanceMutex = new Mutex(true, "Local\\BelreNorGuiSingleInstanceMutex", out createdNewGui);

            // Se la GUI viene riaperta rapidamente dopo un'istanza in uscita (riavvio elevazione UAC),
            // attende fino a 5 secondi che l'istanza precedente rilasci il mutex prima di terminare.
            if (!createdNewGui && isRelaunched)
            {
                try
                {
                    createdNewGui = singleInstanceMutex.WaitOne(5000);
                }
                catch (AbandonedMutexException ignoredAbandoned)
                {
                    // An abandoned mutex still passes ownership to this thread, so it is treated
                    // as acquired.
                    createdNewGui = true;
                }
            }

            // Aggiornamento della copia installata: chiede alla GUI in tray già attiva di uscire
            // e, se non rilascia il mutex in tempo, ne termina i processi nella sessione corrente.
            else if (!createdNewGui && !startHiddenInTray && BelreNorServiceManager.ShouldCurrentProcessUpgradeInstalledService())
            {
                BelreNorServiceManager.SignalTrayExitEvent();
                try
                {
                    // The tray instance gets 700 ms to leave on its own after the exit event. Only
                    // after that are its processes stopped, followed by a further wait of up to
                    // 2500 ms.
                    createdNewGui = singleInstanceMutex.WaitOne(700);
                }
                catch (AbandonedMutexException)
                {
                    createdNewGui = true;
                }
                if (!createdNewGui)
                {
                    BelreNorServiceManager.StopInstalledTrayProcessesInCurrentSession();
                    try
                    {
                        createdNewGui = singleInstanceMutex.WaitOne(2500);
                    }
                    catch (AbandonedMutexException)
                    {
                        createdNewGui = true;
                    }
                }
            }

            // Reached when neither the relaunch wait nor the upgrade wait obtained the mutex.
            if (!createdNewGui)
            {
                // Prima istanza già attiva (o che non è riuscita a liberarsi entro il tempo limite):
                // se non siamo stati avviati in tray nascosto, segnala l'evento per mostrare la finestra GUI esistente.
                if (!startHiddenInTray)
                {
                    BelreNorServiceManager.SignalShowWindowEvent();
                }

                try
                {
                    // This process does not own the mutex here, so the handle is only disposed,
                    // never released.
                    singleInstanceMutex.Dispose();
                }
                catch
                {
                }
                singleInstanceMutex = null;
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Blocks until the form closes. The finally block then releases the mutex on the
                // same thread that acquired it.
                Application.Run(new BelreNorApp(false, startHiddenInTray));
            }
            finally
            {
                // Rilascia il mutex statico prima dell'uscita per evitare AbandonedMutexException.
                if (singleInstanceMutex != null)
                {
                    try
                    {
                        singleInstanceMutex.ReleaseMutex();
                    }
                    catch
                    {
                    }

                    try
                    {
                        singleInstanceMutex.Dispose();
                    }
                    catch
                    {
                    }

                    singleInstanceMutex = null;
                }
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively. Any exception from resolving either path,
        /// including a missing installed path, yields false.
        /// </summary>
        private static bool IsPathEqualInstalledServiceBinary(string candidatePath)
        {
            if (string.IsNullOrEmpty(candidatePath)) return false;
            try
            {
                string installed = BelreNorServiceManager.GetInstalledBinaryPathNoCreate();
                return string.Equals(
                    Path.GetFullPath(candidatePath),
                    Path.GetFullPath(installed),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Da GUI sulla copia installata: copia in %TEMP% (nome univoco), avvio elevato hidden.
        /// Evita ERROR_ACCESS_DENIED durante StopAndUninstall quando il processo stesso detiene ImagePath servizio.
        /// </summary>
        private static bool RunUninstallViaTempHelperIfSelfInstalled(out bool launchedDetached)
        {
            // Returns false when the running file is not the installed binary or when copying or
            // starting throws. Returns true once a start was attempted, and launchedDetached tells
            // whether Process.Start returned a process.
            launchedDetached = false;
            try
            {
                string exe = Application.ExecutablePath;
                if (!IsPathEqualInstalledServiceBinary(exe)) return false;

                // Eight hex characters from a new Guid make the temp copy's name unique on each
                // call.
                string tmp = Path.Combine(Path.GetTempPath(),
                    "BelreNor_uninst_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(exe, tmp, true);

                var psi = new ProcessStartInfo
                {
                    FileName = tmp,
                    Arguments = "--uninstall-service",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // The runas verb asks for elevation only when the current process is not already
                // an administrator.
                if (!ComputeProcessIsAdmin()) psi.Verb = "runas";

                using (Process started = Process.Start(psi))
                    launchedDetached = started != null;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a process exit code: 0 when the user declines or the detached helper started, 1
        /// when starting fails, otherwise the uninstaller's own result.
        /// </summary>
        private static int RunInteractiveUninstallFromSystemSettings()
        {
            string productName = BelreNorServiceManager.GetInstalledAppDisplayName();
            DialogResult confirm = MessageBox.Show(
                "Vuoi disinstallare " + productName + " da questo computer e rimuovere il servizio, i collegamenti e l'avvio automatico?",
                "Disinstalla " + productName,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return 0;

            bool launchedDetached;
            bool handled = RunUninstallViaTempHelperIfSelfInstalled(out launchedDetached);
            if (handled && launchedDetached) return 0;
            // A start attempt that returned no process counts as failure and does not fall through
            // to the in-place uninstall.
            if (handled && !launchedDetached) return 1;

            try
            {
                // An elevated process uninstalls directly. Otherwise the same executable is
                // relaunched elevated with --uninstall-service.
                if (ComputeProcessIsAdmin()) return BelreNorServiceManager.StopAndUninstall();

                var psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--uninstall-service",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return 1;
                    // Waits at most 25 s. If the child is still running after that, 0 is returned
                    // without its exit code.
                    p.WaitForExit(25000);
                    return p.HasExited ? p.ExitCode : 0;
                }
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Builds either the headless agent (agentMode true), which returns before any controls
        /// exist, or the interactive window. Fields already set by their initialisers are assigned
        /// again here so both paths start from the same values.
        /// </summary>
        public BelreNorApp(bool agentMode, bool startHiddenInTray = false)
        {
            this.isAgentMode = agentMode;
            allowInitialWindowDisplay = !startHiddenInTray;
            dirtyMaskScratch = new bool[DiffGridCellCount];
            hostPin = "";
            hostClipboardLock = new object();
            hostClipFileLock = new object();
            hostAutoClipTextEnabled = true;
            hostAutoClipFilesEnabled = true;
            hostLastSyncedClipText = "";
            hostLastSyncedClipFilesSig = "";
            activeHostVStreamSends = new Dictionary<int, OutgoingVirtualStreamState>();
            activeHostVStreamRecvs = new Dictionary<int, VirtualClipIncomingStream>();
            adminAgentGraceUntilUtc = DateTime.MinValue;
            hostFrameAckEvent = new AutoResetEvent(false);
            pendingChallenges = new Dictionary<string, PendingChallenge>();
            challengeLock = new object();
            pinAttemptLock = new object();
            pinBuckets = new Dictionary<string, PinBucketState>(StringComparer.OrdinalIgnoreCase);
            hostAuxIoLock = new object();
            hostAuxIoQueue = new Queue<Action>();
            hostFileReceiveLock = new object();
            hostOutOfOrderChunks = new Dictionary<int, byte[]>();
            hostMaxContiguousDownloadAck = -1;
            hostFileAckEvent = new AutoResetEvent(false);
            hostLastAckToken = int.MinValue;
            connectedClientId = "";

            if (this.isAgentMode)
            {
                // Only the agent registers this opener, which routes a client id, entry index and
                // start offset to OpenHostIncomingVirtualStreamFromClient.
                Func<string, int, long, Stream> hostProviderStreamOpener = (clientId, entryIdx, startOff)
                    => OpenHostIncomingVirtualStreamFromClient(clientId, entryIdx, startOff);
                DesktopHelper.SetAgentVirtualStreamOpener(hostProviderStreamOpener);
            }

            // Constructs a ScreenGrabber on a pool thread in both modes and then discards it. Any
            // exception is swallowed so startup goes on.
            Forget(Task.Run(() =>
            {
                try { var g = new ScreenGrabber(); }
                catch { }
            }));

            if (this.isAgentMode)
            {
                this.myId = HostConfig.LoadOrCreateHostId();
                this.hostPin = HostConfig.LoadServicePin();
                this.agentWakeEvent = BelreNorServiceManager.CreateOrOpenAgentWakeEvent();
                this.agentGuiVisAnchorMutex = BelreNorServiceManager.CreateAgentAnchoredGuiVisibilityMutex();

                Task.Run(() => StartTcpListener(appCts.Token));

                // MQTT attivo all'avvio se c'è un PIN di servizio, se non c'è un'installazione
                // permanente o se la GUI risulta visibile; altrimenti l'agente resta on-demand.
                bool keepMqttAtBoot = !string.IsNullOrEmpty(hostPin)
                                       || !BelreNorServiceManager.IsPermanentUnattendedInstalled()
                                       || BelreNorServiceManager.IsGuiWindowVisibleOnMutex(agentGuiVisAnchorMutex);
                // The demand time is stamped before the start, so that if the other keep-online
                // conditions stop holding, the 60 s grace runs from boot rather than from the
                // epoch.
                if (keepMqttAtBoot)
                {
                    Interlocked.Exchange(ref lastAgentMqttDemandTicksUtc, DateTime.UtcNow.Ticks);
                    EnsureAgentMqttRunning();
                }
                Forget(RunAgentHeartbeatFileLoopAsync(appCts.Token));
                Forget(AgentCoreLoop(appCts.Token));
                // The agent never calls InitializeComponent, so the control and timer fields stay
                // null in this mode.
                return;
            }

            InitializeComponent();

            // [STATUS] ---- Baseline layout ----
            baseStatusTop = lblStatus.Top;
            baseCompanyTop = lblCompany.Top;
            baseVersionTop = lblVersion.Top;
            baseExpandedClientHeight = ClientSize.Height;
            // This is the vertical gap between the elevate button and the status label, clamped to
            // 0 when the button sits below the label. Example: status Top 200 and button Top 170
            // give 30.
            elevateRowDeltaY = Math.Max(0, lblStatus.Top - btnElevate.Top);

            this.localIp = GetLocalIPAddress();

            GenerateId();
            LoadHostPin();
            StartTrayIpcListeners();
            // The tray icon is created when starting hidden or when a permanent unattended install
            // exists, even if the window is also shown.
            if (startHiddenInTray || BelreNorServiceManager.IsPermanentUnattendedInstalled())
                EnsureTrayIconCreatedAndVisible();
            if (!startHiddenInTray) SetUserGuiWindowVisibleState(true);

            if (IsRunAsAdmin())
            {
                UpdateElevateButtonVisibility(true);
                // An elevated GUI sets a 6 s grace window from now before the background handoff
                // runs.
                this.adminAgentGraceUntilUtc = DateTime.UtcNow.AddSeconds(6.0);
                int myPid = Process.GetCurrentProcess().Id;
                Forget(Task.Run(() =>
                {
                    try
                    {
                        int svcPid = ReadAgentHeartbeatPid();
                        bool waited = BelreNorServiceManager.WaitForMqttRestartAfterElevationPid(svcPid, 15000, 100);
                        // On success the existing MQTT client is dropped and StartMqtt runs on the
                        // UI thread through Invoke. Any exception in this task is swallowed.
                        if (waited)
                        {
                            this.Invoke(new Action(() =>
                            {
                                mqttClient = null;
                                StartMqtt();
                            }));
                        }
                        if (BelreNorServiceManager.IsPermanentUnattendedInstalled())
                            BelreNorServiceManager.HandOffAgentToUserSessionIfPresent();
                        BelreNorServiceManager.ShutdownElevatedGuiAfterSuccessfulElevationHandoff(svcPid);
                    }
                    catch
                    {
                    }
                }));
            }
            else if (!startHiddenInTray)
            {
                // A non-elevated, visible GUI gets the same 6 s grace only when an agent or the
                // service is already running.
                if (BelreNorServiceManager.IsBackgroundAgentRunning() || BelreNorServiceManager.IsServiceRunning())
                {
                    this.adminAgentGraceUntilUtc = DateTime.UtcNow.AddSeconds(6.0);
                }
            }

            this.Shown += (s, e) => DiffTransport.IncreaseScreenFluency();

            // Called once right away so the first state does not wait for the timer. The timer
            // then repeats the check every 1500 ms on the UI thread.
            RefreshServiceModeState();

            serviceMonitorTimer = new System.Windows.Forms.Timer();
            serviceMonitorTimer.Interval = 1500;
            serviceMonitorTimer.Tick += (s, e) => RefreshServiceModeState();
            serviceMonitorTimer.Start();
        }

        /// <summary>
        /// Regola pura e deterministica (testabile senza effetti collaterali) che decide se il
        /// transport MQTT dell'agente deve restare attivo al momento della valutazione. Tutti gli
        /// ingressi sono lo stato corrente del processo, nessuna chiamata di rete/processo/sistema.
        ///
        /// Resta attivo se c'è un PIN di servizio, se il servizio non è installato in modo
        /// permanente, se la GUI è aperta o se è in corso una sessione o un prompt; altrimenti
        /// solo finché non è trascorso <see cref="OnDemandAgentGraceSeconds"/> dall'ultima richiesta.
        /// </summary>
        internal static bool ShouldKeepAgentMqttOnlinePure(
            bool hasServicePin,
            bool permanentServiceInstalled,
            bool guiCurrentlyOpen,
            bool sessionOrPromptActive,
            double secondsSinceLastDemand)
        {
            // Con un PIN di servizio impostato l'agente resta sempre raggiungibile.
            if (hasServicePin) return true;
            // Solo un'installazione permanente può attendere in on-demand.
            if (!permanentServiceInstalled) return true;
            // Finestra GUI visibile: l'utente è presente.
            if (guiCurrentlyOpen) return true;
            // Sessione attiva o prompt di controllo in corso: non toccare mai connessioni vive.
            if (sessionOrPromptActive) return true;
            // Fino alla scadenza della grazia on-demand.
            return secondsSinceLastDemand < OnDemandAgentGraceSeconds;
        }
    }
}
