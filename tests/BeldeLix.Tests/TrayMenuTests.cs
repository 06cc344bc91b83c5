/*
 * Drives the agent's tray menu by item text once its startup cycle has finished: manual scan, the
 * status window with its log and stats, and exit.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BeldeLix.Tests
{
    public class TrayMenuTests
    {
        [Fact]
        public void ManualScanReportsAtOnce()
        {
            using (FakePanel panel = new FakePanel())
            {
                AgentAppContext agent = Agent.StartAndWaitCycle(panel);
                Agent.Click(agent, "⚡ Şimdi Tara ve Ping'le");
                // The startup cycle posted report 1, so a second report shows that the click ran
                // its own scan.
                Agent.WaitUntil(() => panel.Reports == 2, "elle tarama raporlanmadı");
            }
        }

        [Fact]
        public void StatusWindowShowsLogAndStatsAndHidesOnClose()
        {
            using (FakePanel panel = new FakePanel())
            {
                AgentAppContext agent = Agent.StartAndWaitCycle(panel);
                Agent.Click(agent, "📊 Ajan Durum Penceresi");
                AgentForm form = Agent.Field<AgentForm>(agent, "mainForm");
                ListBox log = Agent.Field<ListBox>(form, "logListBox");
                Assert.True(form.Visible);
                // The log is expected to already hold the startup cycle's ping summary line.
                Assert.Contains(log.Items.Cast<string>(), l => l.Contains("kayıtlı cihaz pinglendi"));

                // The log held startup lines before these 100, so the asserts expect the oldest
                // entries to be dropped and the list to stay at 100.
                for (int i = 1; i <= 100; i++) form.AppendLog("satır " + i);
                Assert.Equal(100, log.Items.Count);
                Assert.Equal("satır 1", log.Items[0]);
                Assert.Equal("satır 100", log.Items[99]);

                form.UpdateStats(2, 1, 0, new DateTime(2026, 12, 16, 14, 5, 9));
                // The check time is shown as HH:mm:ss, so 14:05:09 keeps its leading zeros.
                Assert.Equal("Kayıtlı: 2 | Ağda Bulunan: 1 | Yeni Keşif: +0 | Son Kontrol: 14:05:09", Agent.Field<Label>(form, "lblStats").Text);

                // Closing is expected to hide the form rather than dispose it, so the same
                // instance can be shown again.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void ExitStopsTimerAndHidesTrayIcon()
        {
            using (FakePanel panel = new FakePanel())
            {
                AgentAppContext agent = Agent.StartAndWaitCycle(panel);
                Agent.Click(agent, "✖ Ajanı Kapat");
                // Exit must stop the scan timer and hide the tray icon.
                Assert.False(Agent.Field<Timer>(agent, "scanTimer").Enabled);
                Assert.False(Agent.Field<NotifyIcon>(agent, "trayIcon").Visible);
            }
        }
    }
}
