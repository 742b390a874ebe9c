// Stand-in for WMI: a WMI class at a path, that the provider's uninstaller deletes.
using System;

namespace System.Management
{
    public class ManagementClass
    {
        private string m_sPath;

        public ManagementClass(string sPath)
        {
            m_sPath = sPath;
        }

        public void Delete()
        {
            Console.WriteLine("WMI class " + m_sPath + " deleted");
        }
    }
}
