using Microsoft.Win32;
using Xunit;

namespace BeldeLix.Tests
{
    public class RegistryHelperTests
    {
        private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        private static object RunValue() => Registry.GetValue(RunKey, "BeldeLix", null);

        [Fact]
        public void InstallUninstallAndEnsureAutoStart()
        {
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            RegistryHelper.Uninstall();

            RegistryHelper.Install("/opt/Ajan Dizini/BeldeLix.exe");
            Assert.Equal("\"/opt/Ajan Dizini/BeldeLix.exe\"", RunValue());
            Assert.True(RegistryHelper.IsInstalled());

            RegistryHelper.Uninstall();
            Assert.Null(RunValue());
            Assert.False(RegistryHelper.IsInstalled());

            Registry.SetValue(RunKey, "BeldeLix", "\"/baska/yer.exe\"");
            RegistryHelper.EnsureAutoStart("/opt/BeldeLix.exe");
            Assert.Equal("\"/baska/yer.exe\"", RunValue());
            RegistryHelper.Uninstall();
        }
    }
}
