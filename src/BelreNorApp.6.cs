using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        private const string PublisherName = "Northwind Tools Ltd";
        private static readonly Color AccentColor = Color.FromArgb(37, 99, 235);

        private void InitializeComponent()
        {
            SuspendLayout();
            Font uiFont = new Font("Segoe UI", 9F);
            eyeShowBitmap = CreateEyeIconBitmap(false);
            eyeHideBitmap = CreateEyeIconBitmap(true);
            mainToolTip = new ToolTip();

            // ---- Scheda locale: ID e PIN ----
            pnlLocalCard = new Panel { Location = new Point(16, 16), Size = new Size(348, 168), BackColor = Color.White };
            pnlLocalCard.Paint += (s, e) => PaintAccentCard(pnlLocalCard, e, AccentColor);
            lblLocalCardTitle = new Label { Text = "Il tuo ID", Location = new Point(14, 14), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85) };
            txtYourAddress = new TextBox { Location = new Point(14, 34), Width = 318, ReadOnly = true, TabStop = false, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = AccentColor };
            lblHostPin = new Label { Text = "PIN di accesso", Location = new Point(14, 78), AutoSize = true, Font = uiFont };
            txtHostPin = new TextBox { Location = new Point(14, 98), Width = 216, UseSystemPasswordChar = true, Font = uiFont };
            btnToggleHostPin = new Button { Location = new Point(236, 97), Size = new Size(32, 25), Image = eyeShowBitmap, FlatStyle = FlatStyle.Flat };
            btnToggleHostPin.FlatAppearance.BorderSize = 0;
            btnToggleHostPin.Click += (s, e) =>
            {
                // The eye shows the PIN; the crossed eye hides it again.
                bool show = txtHostPin.UseSystemPasswordChar;
                txtHostPin.UseSystemPasswordChar = !show;
                btnToggleHostPin.Image = show ? eyeHideBitmap : eyeShowBitmap;
                mainToolTip.SetToolTip(btnToggleHostPin, show ? "Nascondi PIN" : "Mostra PIN");
            };
            btnSaveHostPin = new Button { Text = "Salva", Location = new Point(272, 96), Size = new Size(60, 27), Font = uiFont };
            btnSaveHostPin.Click += BtnSaveHostPin_Click;
            lblHostPinHint = new Label { Location = new Point(14, 132), Size = new Size(318, 30), Font = new Font("Segoe UI", 8F), ForeColor = Color.DimGray };
            pnlLocalCard.Controls.AddRange(new Control[] { lblLocalCardTitle, txtYourAddress, lblHostPin, txtHostPin, btnToggleHostPin, btnSaveHostPin, lblHostPinHint });
            mainToolTip.SetToolTip(btnToggleHostPin, "Mostra PIN");
            mainToolTip.SetToolTip(btnSaveHostPin, "Salva il PIN per l'accesso con PIN");

            // ---- Pulsanti ----
            btnAbout = new Button { Text = "ℹ Info", Location = new Point(16, 194), Size = new Size(90, 30), Font = uiFont };
            btnAbout.Click += (s, e) =>
            {
                string productName = BelreNorServiceManager.GetInstalledAppDisplayName();
                MessageBox.Show(productName + "\nBuild " + BuildVersion + "\n© " + PublisherName, "Informazioni su " + productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            btnUnattendedService = new Button { Text = "📥 Installa BelreNor", Location = new Point(112, 194), Size = new Size(252, 30), Font = uiFont };
            btnUnattendedService.Click += BtnUnattendedService_Click;
            btnElevate = new Button { Text = "🛡 Riavvia come Amministratore", Location = new Point(16, 232), Size = new Size(348, 30), Font = uiFont };
            btnElevate.Click += BtnElevate_Click;
            mainToolTip.SetToolTip(btnElevate, "Permette di controllare anche le finestre con privilegi elevati");

            // ---- Stato e piè di pagina ----
            lblStatus = new Label { Text = "Stato: Avvio...", Location = new Point(16, 272), Size = new Size(348, 20), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.DarkGray };
            lblCompany = new Label { Text = "© " + PublisherName, Location = new Point(16, 296), AutoSize = true, Font = new Font("Segoe UI", 8F), ForeColor = Color.Gray };
            lblVersion = new Label { Text = "Build " + BuildVersion, Location = new Point(16, 314), AutoSize = true, Font = new Font("Segoe UI", 8F), ForeColor = Color.Gray };

            Controls.AddRange(new Control[] { pnlLocalCard, btnAbout, btnUnattendedService, btnElevate, lblStatus, lblCompany, lblVersion });
            Text = BelreNorServiceManager.GetInstalledAppDisplayName();
            Font = uiFont;
            BackColor = Color.FromArgb(241, 245, 249);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 336);
            ApplyAppIcon(this);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>ID condiviso con l'agente (cartella di sistema), mostrato raggruppato.</summary>
        private void GenerateId()
        {
            myId = HostConfig.LoadOrCreateHostId();
            txtYourAddress.Text = FormatId(myId);
        }

        private void LoadHostPin()
        {
            hostPin = HostConfig.LoadServicePin();
            txtHostPin.Text = hostPin;
            ApplyPinUiMode(false, HostConfig.HasServicePinConfigured(), false);
        }

        /// <summary>
        /// Blocca il campo PIN quando il servizio ne gestisce uno che questa finestra non può
        /// cambiare; justSaved conferma nel suggerimento il PIN appena salvato.
        /// </summary>
        private void ApplyPinUiMode(bool lockedByService, bool serviceHasPin, bool justSaved)
        {
            if (isAgentMode || txtHostPin == null) return;
            pinFieldLockedByService = lockedByService;
            lastKnownServiceHasPin = serviceHasPin;
            txtHostPin.ReadOnly = lockedByService;
            btnSaveHostPin.Enabled = !lockedByService;
            if (lockedByService)
            {
                txtHostPin.Text = "";
                lblHostPinHint.Text = serviceHasPin
                    ? "PIN gestito dal servizio: riavvia come Amministratore per cambiarlo."
                    : "Servizio attivo senza PIN: ogni accesso chiede conferma.";
            }
            else if (justSaved)
                lblHostPinHint.Text = "PIN salvato.";
            else
                lblHostPinHint.Text = "Almeno 4 caratteri. Vuoto: ogni accesso chiede conferma.";
        }

        /// <summary>
        /// Il PIN digitato diventa quello che le sessioni verificano, e il PIN del servizio se
        /// questo processo è Amministratore; vuoto vale (ogni accesso chiede conferma), da 1 a 3
        /// caratteri è rifiutato e non cambia nulla.
        /// </summary>
        private bool TrySaveHostPin(string typedPin)
        {
            string pin = (typedPin ?? "").Trim();
            if (pin.Length > 0 && pin.Length < 4) return false;
            hostPin = pin;
            if (IsRunAsAdmin())
            {
                try { HostConfig.SaveServicePin(pin); } catch { }
            }
            ApplyPinUiMode(false, lastKnownServiceHasPin, true);
            return true;
        }

        private void BtnSaveHostPin_Click(object sender, EventArgs e)
        {
            if (TrySaveHostPin(txtHostPin.Text)) return;
            MessageBox.Show("Il PIN inserito deve contenere almeno 4 caratteri (oppure lascia il campo vuoto per chiedere conferma a ogni accesso).", "PIN troppo corto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtHostPin.Focus();
        }

        /// <summary>
        /// Il client collegato riceve il ticket con cui tornare attraverso l'agente elevato, poi
        /// l'host cede la sessione e parte --elevate-session per questo processo (UAC); se l'avvio
        /// non riesce lo dice un messaggio e i listener ripartono con il controllo periodico.
        /// </summary>
        private void BtnElevate_Click(object sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref hostElevatingFlag, 1, 0) != 0) return;
            try
            {
                string ticket = SecurityHelper.GenerateRandomHex(16);
                SendToClient("ELEVATING|" + ticket, null, null, activeSessionCipher);
                StopHostListenersForElevationHandover();
                var psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--elevate-session " + Process.GetCurrentProcess().Id + " " + ticket + " " + myId,
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Riavvio come Amministratore annullato o non riuscito: " + ex.Message, "Riavvia come Amministratore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Interlocked.Exchange(ref hostElevatingFlag, 0);
            }
        }

        /// <summary>
        /// Chiudere la finestra la nasconde nel tray; solo una vera chiusura (allowTrueFormClose,
        /// o la fine della sessione di Windows) termina il programma e ferma l'host.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!allowTrueFormClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideMainWindowToTray();
                return;
            }
            base.OnFormClosing(e);
            if (!e.Cancel) GracefulShutdownHost();
        }

        /// <summary>123456789 diventa "123 456 789"; altri valori restano come sono.</summary>
        internal static string FormatId(string id)
        {
            if (!IsStrictNineDigitId(id)) return id ?? "";
            return id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3);
        }

        private static string GetLocalIPAddress()
        {
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                        return address.ToString();
                }
            }
            catch { }
            return "127.0.0.1";
        }

        private static bool? cachedIsAdmin;

        private static bool IsRunAsAdmin()
        {
            if (!cachedIsAdmin.HasValue) cachedIsAdmin = ComputeProcessIsAdmin();
            return cachedIsAdmin.Value;
        }

        private static bool ComputeProcessIsAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Aggiorna la riga di stato da qualsiasi thread; nell'agente non c'è finestra.</summary>
        private void UpdateHostStatus(string text, Color? color = null)
        {
            if (isAgentMode || lblStatus == null || IsDisposed) return;
            Action apply = () =>
            {
                lblStatus.Text = text;
                if (color.HasValue) lblStatus.ForeColor = color.Value;
            };
            try
            {
                if (InvokeRequired) BeginInvoke(apply);
                else apply();
            }
            catch { }
        }
    }
}
