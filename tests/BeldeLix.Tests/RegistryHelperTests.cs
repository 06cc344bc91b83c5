/*
 * Tests the per-user Run registry value named BeldeLix, both through RegistryHelper directly and
 * through the agent's tray item and status-window checkbox. Each test clears the value first, so
 * leftovers from earlier runs cannot satisfy or break the asserts.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BeldeLix.Tests
{
    public class RegistryHelperTests
    {
        private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        private static object RunValue() => Registry.GetValue(RunKey, "BeldeLix", null);

        private static void ClearRunValue()
        {
            // Creates the Run key if it is absent, so it exists before Uninstall, and disposes the
            // returned handle at once.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            RegistryHelper.Uninstall();
        }

        [Fact]
        public void InstallUninstallAndEnsureAutoStart()
        {
            ClearRunValue();

            RegistryHelper.Install("/opt/Ajan Dizini/BeldeLix.exe");
            // Install is expected to store the path wrapped in double quotes, spaces kept.
            Assert.Equal("\"/opt/Ajan Dizini/BeldeLix.exe\"", RunValue());
            Assert.True(RegistryHelper.IsInstalled());

            RegistryHelper.Uninstall();
            Assert.Null(RunValue());
            Assert.False(RegistryHelper.IsInstalled());

            // A value pointing elsewhere is planted to show that EnsureAutoStart leaves an
            // existing entry untouched.
            Registry.SetValue(RunKey, "BeldeLix", "\"/baska/yer.exe\"");
            RegistryHelper.EnsureAutoStart("/opt/BeldeLix.exe");
            Assert.Equal("\"/baska/yer.exe\"", RunValue());
            RegistryHelper.Uninstall();
        }

        [Fact]
        public void AutoStartToggleFromTrayAndForm()
        {
            ClearRunValue();
            // The agent is expected to register its own assembly location, quoted.
            string value = "\"" + typeof(AgentAppContext).Assembly.Location + "\"";
            using (FakePanel panel = new FakePanel())
            {
                AgentAppContext agent = Agent.StartAndWaitCycle(panel);
                // The same item is clicked twice, so it acts as a toggle: first write, then
                // remove.
                Agent.Click(agent, "✔ Windows Açılışında Başlat (Regedit)");
                Assert.Equal(value, RunValue());
                Agent.Click(agent, "✔ Windows Açılışında Başlat (Regedit)");
                Assert.Null(RunValue());

                // Setting Checked on the form's checkbox must write and remove the value just as
                // the tray item does.
                CheckBox box = Agent.Field<CheckBox>(Agent.Field<AgentForm>(agent, "mainForm"), "chkRegedit");
                box.Checked = true;
                Assert.Equal(value, RunValue());
                box.Checked = false;
                Assert.Null(RunValue());
            }
        }
    }
}
