/*
 * Runs the tray agent. The constructor reads agent_config.ini, builds the tray icon and its menu,
 * and starts a WinForms timer. Timer ticks, the menu's scan item and a first run at startup all go
 * through RunScanCycle. Each cycle fetches the device list from ApiUrl with action=agent_tasks,
 * pings those IPs in parallel, and parses the output of arp -a. It then posts one agent_report
 * JSON body and reads back a new_devices count. JSON is both built and read with string formatting
 * and regular expressions. The isScanning flag keeps cycles from overlapping, and ApiUrl and
 * IntervalSeconds are static state that both the config file and the server reply can change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeldeLix
{
    /// <summary>
    /// Derives from ApplicationContext and never sets MainForm, so closing AgentForm does not by
    /// itself end the context; ExitApp ends it through Application.Exit.
    /// </summary>
    public class AgentAppContext : ApplicationContext
    {
        // Ayarlar
        public static string ApiUrl = "http://localhost:8080/api.php";
        /// <summary>
        /// Seconds between timer ticks, overwritten first by the interval key in agent_config.ini
        /// and later by any interval the server returns. Every use clamps it to at least 5, so 2
        /// gives a 5000 ms timer and 30 gives 30000 ms.
        /// </summary>
        public static int IntervalSeconds = 30;

        private NotifyIcon trayIcon;
        private AgentForm mainForm;
        private Timer scanTimer;
        // The UI thread's context, through which a worker thread changes scanTimer.
        private System.Threading.SynchronizationContext uiContext;
        /// <summary>
        /// Set at the start of RunScanCycle and cleared in its finally block, so a tick, menu click
        /// or startup run that arrives mid-cycle returns at once instead of starting a second
        /// cycle.
        /// </summary>
        private bool isScanning = false;

        public AgentAppContext()
        {
            // Runs first so that ApiUrl and IntervalSeconds from the file are in place before the
            // timer interval is computed and the first cycle runs.
            LoadConfig();

            // Sistem Tepsisi (Tray Notify Icon) Yapılandırması
            trayIcon = new NotifyIcon();
            trayIcon.Text = "Velrotix Koop. IT - Canlılık & Ağ Ajanı";
            // Kod içinden çizilen basit bir ikon ata
            trayIcon.Icon = CreateAppIcon();
            trayIcon.Visible = true;

            // Çift tıklandığında ana ekranı aç
            trayIcon.DoubleClick += (s, e) => ShowMainForm();

            // Sağ Tık Menüsü
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("🌐 Yönetim Panelini Aç (Web)", null, (s, e) => OpenWebDashboard());
            contextMenu.Items.Add("⚡ Şimdi Tara ve Ping'le", null, async (s, e) => await TriggerManualScan());
            contextMenu.Items.Add("📊 Ajan Durum Penceresi", null, (s, e) => ShowMainForm());
            contextMenu.Items.Add(new ToolStripSeparator());
            
            ToolStripMenuItem autoStartItem = new ToolStripMenuItem("✔ Windows Açılışında Başlat (Regedit)");
            // The check mark mirrors RegistryHelper.IsInstalled only at startup. After that, the
            // click handler decides between uninstall and install from the check state, not from a
            // fresh registry read.
            autoStartItem.Checked = RegistryHelper.IsInstalled();
            autoStartItem.Click += (s, e) => {
                if (autoStartItem.Checked) {
                    RegistryHelper.Uninstall();
                    autoStartItem.Checked = false;
                    trayIcon.ShowBalloonTip(2000, "Başlangıçtan Kaldırıldı", "Ajan artık PC açılışında otomatik başlamayacak.", ToolTipIcon.Info);
                } else {
                    RegistryHelper.Install(Assembly.GetExecutingAssembly().Location);
                    autoStartItem.Checked = true;
                    trayIcon.ShowBalloonTip(2000, "Başlangıca Eklendi", "Ajan PC her açıldığında arka planda çalışacak.", ToolTipIcon.Info);
                }
            };
            contextMenu.Items.Add(autoStartItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("✖ Ajanı Kapat", null, (s, e) => ExitApp());

            trayIcon.ContextMenuStrip = contextMenu;

            // Created now but not shown, so log lines and stats from the first cycle have a form
            // to land in. ShowMainForm displays it later.
            mainForm = new AgentForm(this);
            // Creating the first control has installed WinForms' context on this thread.
            uiContext = System.Threading.SynchronizationContext.Current;

            // Ping / Tarama Zamanlayıcısı
            scanTimer = new Timer();
            scanTimer.Interval = Math.Max(5, IntervalSeconds) * 1000;
            // The tick handler returns at its first await, so the timer keeps ticking while a
            // cycle runs. Ticks that land mid-cycle are dropped by the isScanning check.
            scanTimer.Tick += async (s, e) => await RunScanCycle();
            scanTimer.Start();

            trayIcon.ShowBalloonTip(3000, "Velrotix IT Ajanı Aktif", "Ağ cihazları taranıyor ve canlılık kontrolü yapılıyor. Çift tıklayarak durumu görebilirsiniz.", ToolTipIcon.Info);

            // İlk taramayı arka planda asenkron başlat
            Task.Run(async () => await RunScanCycle());
        }

        public void ShowMainForm()
        {
            // Recreates the form when it has been disposed, for example after the user closed it,
            // so a double-click on the tray icon always has a window to show.
            if (mainForm == null || mainForm.IsDisposed)
            {
                mainForm = new AgentForm(this);
            }
            mainForm.Show();
            // Restores a minimized form before bringing it forward and giving it focus.
            mainForm.WindowState = FormWindowState.Normal;
            mainForm.BringToFront();
            mainForm.Activate();
        }

        public void OpenWebDashboard()
        {
            try {
                Process.Start(ApiUrl.Replace("/api.php", "/index.php"));
            } catch {
                Process.Start(ApiUrl.Replace("/api.php", ""));
            }
        }

        public async Task TriggerManualScan()
        {
            // Checked before the balloon so that a click during a running cycle shows nothing.
            // RunScanCycle checks the flag again itself.
            if (isScanning) return;
            trayIcon.ShowBalloonTip(1500, "Ağ Taraması Başlatıldı", "Ağdaki cihazlar taranıyor ve ping atılıyor...", ToolTipIcon.Info);
            await RunScanCycle();
        }

        public async Task RunScanCycle()
        {
            if (isScanning) return;
            isScanning = true;

            try
            {
                DateTime now = DateTime.Now;
                LogToForm(string.Format("[{0:HH:mm:ss}] Ağ taraması ve canlılık kontrolü başlatıldı...", now));

                // 1. Sunucudan kayıtlı cihaz listesini çek
                List<DeviceTask> registeredDevices = await FetchRegisteredDevicesAsync();
                // FetchRegisteredDevicesAsync returns null when the request fails. That counts as
                // zero devices here and skips the ping step, but the ARP scan and the report still
                // run.
                int registeredCount = registeredDevices?.Count ?? 0;

                // 2. Kayıtlı cihazları (IP) toplu paralel pingle
                List<PingReport> reports = new List<PingReport>();
                if (registeredDevices != null && registeredDevices.Count > 0)
                {
                    reports = await PingDevicesConcurrentlyAsync(registeredDevices);
                }

                // 3. Windows ARP tablosundaki ağ cihazlarını keşfet
                List<DiscoveredDevice> discovered = await ScanLocalArpAsync();

                // 4. Her şeyi API'ye tek seferde raporla (agent_report)
                int newDevicesAdded = await SendReportToApiAsync(reports, discovered);

                // ScanLocalArpAsync always returns a list, empty if arp fails, so discovered.Count
                // needs no null check. registeredCount is the number of devices fetched, not how
                // many answered.
                string stopMessage = string.Format("[{0:HH:mm:ss}] Tamamlandı: {1} kayıtlı cihaz pinglendi, {2} ağ cihazı bulundu ({3} yeni eklendi).", DateTime.Now, registeredCount, discovered.Count, newDevicesAdded);
                LogToForm(stopMessage);

                // newDevicesAdded is 0 when the report failed or the reply had no new_devices
                // field, so this balloon appears only for a positive server count.
                if (newDevicesAdded > 0) {
                    trayIcon.ShowBalloonTip(4000, "Yeni Cihaz Keşfedildi!", string.Format("Ağda {0} yeni cihaz bulundu ve panoya eklendi.", newDevicesAdded), ToolTipIcon.Info);
                }

                if (mainForm != null && !mainForm.IsDisposed) {
                    mainForm.UpdateStats(registeredCount, discovered.Count, newDevicesAdded, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // Catches anything the steps let through. The finally block still clears
                // isScanning, so one failed cycle does not block later ones.
                LogToForm("[HATA] " + ex.Message);
            }
            finally
            {
                isScanning = false;
            }
        }

        private void LogToForm(string text)
        {
            // Messages are dropped while the form is missing or disposed; a recreated form does
            // not get them back.
            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.AppendLog(text);
            }
        }

        private void ExitApp()
        {
            // Stops the timer first so no tick starts a cycle during shutdown, then hides the tray
            // icon before the application exits.
            scanTimer.Stop();
            trayIcon.Visible = false;
            Application.Exit();
        }

        // --- Veri İşlemleri --- //

        private async Task<List<DeviceTask>> FetchRegisteredDevicesAsync()
        {
            // Any exception from the download or the parsing is logged and turned into a null
            // result, which RunScanCycle treats as no devices.
            try
            {
                return await Task.Run(() =>
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        string json = wc.DownloadString(ApiUrl + "?action=agent_tasks");
                        
                        List<DeviceTask> tasks = new List<DeviceTask>();
                        
                        // Dinamik interval değerini ayarla
                        Match intervalMatch = Regex.Match(json, @"""interval""\s*:\s*(\d+)");
                        // The first interval match anywhere in the reply wins. A server value of
                        // 10 sets IntervalSeconds to 10 and the timer to 10000 ms; a value of 3 is
                        // stored as 3, but the timer gets 5000 ms. The timer is changed on the UI
                        // thread, which owns it.
                        if (intervalMatch.Success && int.TryParse(intervalMatch.Groups[1].Value, out int serverInterval))
                        {
                            IntervalSeconds = serverInterval;
                            if (scanTimer != null) uiContext.Post(_ => scanTimer.Interval = Math.Max(5, IntervalSeconds) * 1000, null);
                        }

                        MatchCollection matches = Regex.Matches(json, @"\{\s*""id""\s*:\s*(\d+)\s*,\s*""name""\s*:\s*""([^""]*)""\s*,\s*""ip_address""\s*:\s*""([^""]*)""\s*,\s*""mac_address""\s*:\s*""([^""]*)""\s*\}");
                        foreach (Match m in matches)
                        {
                            tasks.Add(new DeviceTask()
                            {
                                Id = int.Parse(m.Groups[1].Value),
                                Name = m.Groups[2].Value,
                                Ip = m.Groups[3].Value,
                                Mac = m.Groups[4].Value
                            });
                        }
                        return tasks;
                    }
                });
            }
            catch (Exception ex)
            {
                LogToForm("[API HATA] Cihaz listesi alınamadı: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Pings the devices on the thread pool, up to 16 at once, with an 800 ms timeout and a
        /// 32-byte payload. It returns one report per device in completion order, not input order.
        /// </summary>
        private async Task<List<PingReport>> PingDevicesConcurrentlyAsync(List<DeviceTask> devices)
        {
            return await Task.Run(() =>
            {
                List<PingReport> reports = new List<PingReport>();
                object lockObj = new object();
                Parallel.ForEach(devices, new ParallelOptions { MaxDegreeOfParallelism = 16 }, dev =>
                {
                    // Starts as offline with no latency, so a timeout, a non-success reply and an
                    // exception all report offline.
                    PingReport r = new PingReport { Id = dev.Id, Status = "offline", Latency = null };
                    try {
                        using (Ping p = new Ping()) {
                            byte[] data = new byte[32];
                            PingReply reply = p.Send(dev.Ip, 800, data);
                            if (reply != null && reply.Status == IPStatus.Success) {
                                r.Status = "online";
                                // A successful reply with a 0 ms round trip is reported as 0.5, so
                                // an online device never sends a latency of zero; a 12 ms reply
                                // stays 12.
                                r.Latency = reply.RoundtripTime <= 0 ? 0.5 : reply.RoundtripTime;
                            }
                        }
                    }
                    catch {
                        r.Status = "offline";
                        r.Latency = null;
                    }
                    // List<T> is not thread-safe, so additions from the parallel workers are
                    // serialised on lockObj.
                    lock (lockObj) reports.Add(r);
                });
                return reports;
            });
        }

        /// <summary>
        /// Runs arp -a without a window and keeps each output line that holds an IPv4 address,
        /// whitespace, then a six-byte MAC written with dashes or colons. Any failure, including
        /// arp not starting, returns whatever was collected so far, which may be an empty list.
        /// </summary>
        private async Task<List<DiscoveredDevice>> ScanLocalArpAsync()
        {
            return await Task.Run(() =>
            {
                List<DiscoveredDevice> discovered = new List<DiscoveredDevice>();
                try {
                    ProcessStartInfo psi = new ProcessStartInfo("arp", "-a");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.StandardOutputEncoding = Encoding.GetEncoding(857); // Turkce karakterler icin

                    using (Process proc = Process.Start(psi)) {
                        // Reads stdout to the end before WaitForExit, so the child cannot stall on
                        // a full output pipe while this thread waits for it to exit.
                        string output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();

                        string[] lines = output.Split('\n');
                        foreach (string line in lines) {
                            // IP (xxx.xxx.xxx.xxx) ve MAC (xx-xx-xx-xx-xx-xx veya xx:xx...) Regex
                            Match m = Regex.Match(line, @"([0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3})\s+([0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2})");
                            if (m.Success) {
                                string ip = m.Groups[1].Value.Trim();
                                // Normalises the MAC, so 00-1a-2b-3c-4d-5e becomes
                                // 00:1A:2B:3C:4D:5E whichever separator arp printed.
                                string mac = m.Groups[2].Value.Replace('-', ':').ToUpperInvariant();
                                // Broadcast / Multicast / Gecersiz adresleri atla
                                if (!ip.StartsWith("224.") && !ip.StartsWith("239.") && !ip.StartsWith("255.") && !ip.StartsWith("127.") && !ip.EndsWith(".255") && mac != "FF:FF:FF:FF:FF:FF") {
                                    discovered.Add(new DiscoveredDevice { Ip = ip, Mac = mac });
                                }
                            }
                        }
                    }
                } catch {}
                return discovered;
            });
        }

        /// <summary>
        /// Builds the agent_report body by string formatting, posts it to ApiUrl, and returns the
        /// new_devices number from the reply. It returns 0 when the reply lacks that field or any
        /// step throws.
        /// </summary>
        private async Task<int> SendReportToApiAsync(List<PingReport> reports, List<DiscoveredDevice> discovered)
        {
            return await Task.Run(() =>
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{\"action\":\"agent_report\",\"reports\":[");
                    for (int i = 0; i < reports.Count; i++)
                    {
                        var r = reports[i];
                        // Invariant culture keeps a dot as the decimal separator on systems whose
                        // culture uses a comma. A latency of 0.5 is written as 0.5, 12 becomes
                        // 12.0, and a missing latency becomes JSON null.
                        string latStr = r.Latency.HasValue ? r.Latency.Value.ToString("0.0", CultureInfo.InvariantCulture) : "null";
                        // Doubled braces are literal braces in string.Format, so Id 7, online,
                        // 12.0 gives {"id":7,"status":"online","latency":12.0}.
                        sb.Append(string.Format("{{\"id\":{0},\"status\":\"{1}\",\"latency\":{2}}}", r.Id, r.Status, latStr));
                        // Commas go only between elements, so an empty list gives [] and there is
                        // never a trailing comma.
                        if (i < reports.Count - 1) sb.Append(",");
                    }
                    sb.Append("],\"discovered\":[");
                    for (int i = 0; i < discovered.Count; i++)
                    {
                        var d = discovered[i];
                        sb.Append(string.Format("{{\"ip\":\"{0}\",\"mac\":\"{1}\"}}", d.Ip, d.Mac));
                        if (i < discovered.Count - 1) sb.Append(",");
                    }
                    sb.Append("]}");

                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        wc.Encoding = Encoding.UTF8;
                        // The body is sent as UTF-8 because of the Encoding set above. A
                        // non-success HTTP status throws a WebException, which ends up in the
                        // catch block.
                        string resp = wc.UploadString(ApiUrl, "POST", sb.ToString());
                        
                        Match newDevMatch = Regex.Match(resp, @"""new_devices""\s*:\s*(\d+)");
                        if (newDevMatch.Success) {
                            // If the digits are too large for an int, TryParse fails and cnt is 0.
                            int.TryParse(newDevMatch.Groups[1].Value, out int cnt);
                            return cnt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogToForm("[RAPOR HATA] " + ex.Message);
                }
                return 0;
            });
        }

        private void LoadConfig()
        {
            // Reads key=value lines from agent_config.ini next to the executable. Blank lines and
            // lines starting with # or ; are skipped, and keys are case-insensitive. Only the
            // first = splits, so a URL containing = keeps its full value. A missing file or any
            // read error leaves the defaults.
            try {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent_config.ini");
                if (File.Exists(configPath)) {
                    string[] lines = File.ReadAllLines(configPath);
                    foreach (string l in lines) {
                        string line = l.Trim();
                        if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line.StartsWith(";")) continue;
                        string[] parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2) {
                            string key = parts[0].Trim().ToLowerInvariant();
                            string val = parts[1].Trim();
                            if (key == "api_url") ApiUrl = val;
                            // A non-numeric value makes TryParse store 0, which the timer setup
                            // then raises to 5 seconds.
                            if (key == "interval") int.TryParse(val, out IntervalSeconds);
                        }
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Draws a 32x32 icon: a filled blue circle, a green ring inside it and a white dot in the
        /// centre. It then wraps the bitmap's icon handle in an Icon.
        /// </summary>
        private Icon CreateAppIcon()
        {
            // Koddan ufak bir küre icon çiz
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Clearing to transparent leaves the corners outside the circle see-through.
                g.Clear(Color.Transparent);
                using (Brush b = new SolidBrush(Color.FromArgb(0, 120, 212))) {
                    g.FillEllipse(b, 2, 2, 28, 28);
                }
                using (Pen p = new Pen(Color.FromArgb(16, 185, 129), 2.0f)) {
                    g.DrawEllipse(p, 6, 6, 20, 20);
                }
                using (Brush b2 = new SolidBrush(Color.White)) {
                    g.FillEllipse(b2, 12, 12, 8, 8);
                }
            }
            return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
