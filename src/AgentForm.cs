/*
 * Builds a fixed-size status window that an application context object owns and feeds. The context
 * can call AppendLog and UpdateStats from any thread, and both move themselves onto the UI thread
 * before touching controls. The buttons hand manual scans and dashboard opening back to the
 * context. The checkbox writes or removes the auto-start registry entry through RegistryHelper.
 * When the user closes the window it is only hidden, so the same form stays alive and keeps
 * receiving updates while the agent runs on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeldeLix
{
    public class AgentForm : Form
    {
        /// <summary>
        /// Set once in the constructor and never replaced; the scan and dashboard button handlers
        /// call back into it.
        /// </summary>
        private AgentAppContext context;
        private Label lblStatus;
        private Label lblStats;
        private ListBox logListBox;
        private CheckBox chkRegedit;

        public AgentForm(AgentAppContext ctx)
        {
            context = ctx;
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "Velrotix Koop. IT - Ajan Durumu";
            this.Size = new Size(540, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9.0f);

            // Header
            Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 65, BackColor = Color.FromArgb(0, 120, 212) };
            Label lblTitle = new Label
            {
                Text = "Velrotix IT Ağ & Canlılık Takip Ajanı",
                Font = new Font("Segoe UI", 11.0f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(16, 12),
                AutoSize = true
            };
            lblStatus = new Label
            {
                Text = "● Durum: Arka Planda Aktif (Ağ Taranıyor)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(167, 243, 208),
                Location = new Point(16, 36),
                AutoSize = true
            };
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblStatus);

            // Stats
            lblStats = new Label
            {
                Text = "Kayıtlı Cihazlar: -- | Ağda Tespit Edilen: -- | Son Kontrol: --",
                Location = new Point(16, 75),
                Size = new Size(500, 22),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59)
            };

            // Logs list
            Label lblLogs = new Label { Text = "Canlı İşlem ve Tarama Günlüğü:", Location = new Point(16, 102), AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105) };
            logListBox = new ListBox
            {
                Location = new Point(16, 124),
                Size = new Size(492, 185),
                Font = new Font("Consolas", 8.5f),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Settings checkbox
            chkRegedit = new CheckBox
            {
                Text = "Windows Açıldığında Otomatik Başlat (Regedit)",
                Location = new Point(16, 318),
                Size = new Size(320, 24),
                Checked = RegistryHelper.IsInstalled()
            };
            // The initial Checked value is set in the initializer before this handler is attached,
            // so reading the registry state at startup does not trigger a write. Toggling passes
            // the running assembly's path to Install. RegistryHelper swallows every failure, so
            // after a failed write the box can show a state the registry does not hold.
            chkRegedit.CheckedChanged += (s, e) =>
            {
                if (chkRegedit.Checked)
                    RegistryHelper.Install(System.Reflection.Assembly.GetExecutingAssembly().Location);
                else
                    RegistryHelper.Uninstall();
            };

            // Actions
            Button btnScan = new Button
            {
                Text = "⚡ Şimdi Tara",
                Location = new Point(16, 348),
                Size = new Size(110, 30),
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // The handler is async, so the UI thread stays responsive during the scan. The button
            // is not disabled while awaiting, so further clicks call TriggerManualScan again.
            btnScan.Click += async (s, e) => await context.TriggerManualScan();

            Button btnWeb = new Button
            {
                Text = "🌐 Web Paneli",
                Location = new Point(134, 348),
                Size = new Size(110, 30),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnWeb.Click += (s, e) => context.OpenWebDashboard();

            Button btnClose = new Button
            {
                Text = "Tepsiye Küçült",
                Location = new Point(398, 348),
                Size = new Size(110, 30),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Only hides the window; the form object and its log history survive for later updates
            // and reshowing.
            btnClose.Click += (s, e) => { this.Hide(); };

            this.Controls.Add(pnlHeader);
            this.Controls.Add(lblStats);
            this.Controls.Add(lblLogs);
            this.Controls.Add(logListBox);
            this.Controls.Add(chkRegedit);
            this.Controls.Add(btnScan);
            this.Controls.Add(btnWeb);
            this.Controls.Add(btnClose);

            // Closes started by the user, such as the title-bar X or Alt+F4, are cancelled and
            // turned into a hide. Other close reasons, such as application exit or Windows
            // shutdown, pass through and close the form normally.
            this.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    this.Hide();
                }
            };
        }

        /// <summary>
        /// Safe to call from worker threads. BeginInvoke queues a re-call of this same method on
        /// the UI thread and returns at once, without waiting for the line to be added.
        /// </summary>
        public void AppendLog(string message)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(AppendLog), message);
                return;
            }
            logListBox.Items.Add(message);
            // Caps the log at 100 lines. Adding the 101st entry drops the oldest one, so the count
            // settles back at 100.
            if (logListBox.Items.Count > 100)
                logListBox.Items.RemoveAt(0);
            // Scrolls the list so the newest line is the last one visible.
            logListBox.TopIndex = logListBox.Items.Count - 1;
        }

        /// <summary>
        /// Uses the same thread hand-off as AppendLog. This replaces the placeholder text built in
        /// InitializeUI. The time is shown as 24-hour HH:mm:ss, and newCount always gets a plus
        /// sign, so 3 is shown as +3 and 0 as +0.
        /// </summary>
        public void UpdateStats(int registered, int found, int newCount, DateTime time)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<int, int, int, DateTime>(UpdateStats), registered, found, newCount, time);
                return;
            }
            lblStats.Text = $"Kayıtlı: {registered} | Ağda Bulunan: {found} | Yeni Keşif: +{newCount} | Son Kontrol: {time:HH:mm:ss}";
        }
    }
}
