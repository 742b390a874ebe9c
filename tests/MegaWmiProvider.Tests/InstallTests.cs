using System.Collections;
using System.Configuration.Install;
using Xunit;

namespace melbenex.Tests
{
    /// the installers that installutil runs on MegaWmiProvider.dll
    [Collection("Provider")]
    public class InstallTests
    {
        [Fact]
        public void TheInstallersRegisterAndRemoveTheProvidersClassesAndEvents()
        {
            InstallContext context = new InstallContext(null, new[] { "LogToConsole=true" });
            using (Events events = new Events())
            {
                // Each call gets an empty Hashtable as the installer's saved state, and Uninstall
                // runs on a new WmiProviderInstall.
                new WmiProviderInstall { Context = context }.Install(new Hashtable());
                new WmiEventProviderInstaller { Context = context }.Install(new Hashtable());
                new WmiProviderInstall { Context = context }.Uninstall(new Hashtable());

                string sLog = events.Text();
                foreach (string sClass in new[] { "MEGA_SSP", "MEGA_process", "MEGA_Performance", "MEGA_SSP2" })
                {
                    Assert.Contains(@"WMI class root\cimv2:" + sClass + " registered", sLog);
                    Assert.Contains(@"WMI class root\cimv2:" + sClass + " removed", sLog);
                }
                Assert.Contains("WMI event class MegaAlertEvent registered", sLog);
                Assert.Contains("WMI event class MegaProcessEvent registered", sLog);
                Assert.Contains(@"WMI class root\cimv2:MEGA_SSP deleted", sLog);
            }
        }
    }
}
