/*
 * Installer classes that installation tooling runs, because of RunInstaller, to register the
 * assembly's WMI instrumentation. Uninstall first tries to delete the provider's WMI class in
 * root\cimv2 and then runs the base uninstall. It swallows errors in each step, so a failure in
 * one does not stop the other.
 */
using System.Collections;
using System.ComponentModel;
using System.Management;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;

namespace melbenex
{
    [RunInstaller(true)]
    public class WmiProviderInstall : DefaultManagementInstaller
    {
        public WmiProviderInstall()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            new RegistrationServices();
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                ManagementClass mc = new ManagementClass("root\\cimv2:MEGA_SSP");
                mc.Delete();
            }
            catch
            { }
            try
            {
                base.Uninstall(savedState);
            }
            catch
            { }
        }
    }

    [RunInstaller(true)]
    public class WmiEventProviderInstaller : DefaultManagementProjectInstaller
    {
        public WmiEventProviderInstaller()
        {
        }
    }
}
