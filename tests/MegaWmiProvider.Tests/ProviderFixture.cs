using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace melbenex.Tests
{
    /// CMegaSprvsData and SSPIPC are static: every test that touches them runs in this one collection
    [CollectionDefinition("Provider")]
    public class ProviderCollection : ICollectionFixture<ProviderFixture>
    {
    }

    /// points the registry and the event log at the tests' own folders before the provider touches them
    public class ProviderFixture : IDisposable
    {
        public readonly string m_sDir;
        public readonly string m_sEventLogDir;
        public readonly int m_nSspPort;

        public ProviderFixture()
        {
            m_sDir = Path.Combine(Path.GetTempPath(), "MegaWmiProviderTests_" + Guid.NewGuid().ToString("N"));
            m_sEventLogDir = Path.Combine(m_sDir, "eventlog");
            Directory.CreateDirectory(m_sDir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_sDir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_sEventLogDir);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_nSspPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            RegistryKey sspKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\MEGA\WEB ACCESS SERVER\7.1");
            sspKey.SetValue("SocketPort", m_nSspPort);
            sspKey.SetValue("SocketAddress", "127.0.0.1");
        }

        public void Dispose()
        {
            File.Delete((string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mega\WmiProvider").GetValue("LogFileName"));
            Directory.Delete(m_sDir, true);
        }

        /// the 54 columns of a supervision line, every indicator 1
        public static string[] Cols(string sType, string sConnectionId, DateTime dtSent)
        {
            string[] sCols = Enumerable.Repeat("1", BrimeRoUtilColumns).ToArray();
            sCols[0] = dtSent.ToString("yyyy-MM-dd HH:mm:ss");
            sCols[1] = "HOST";
            sCols[2] = sConnectionId;
            sCols[3] = "EVT";
            sCols[40] = "macro";
            sCols[49] = "4242_20261210";
            sCols[50] = "I";
            sCols[51] = sType;
            sCols[52] = "session";
            sCols[53] = "data";
            return sCols;
        }

        public const int BrimeRoUtilColumns = 54;

        public static string Line(string[] sCols)
        {
            return string.Join("\t", sCols) + "\t";
        }

        /// writes a supervision log under the tests' folder and returns its path
        public string WriteLog(string sName, string sHeader, params string[] sLines)
        {
            string sPath = Path.Combine(m_sDir, sName);
            File.WriteAllLines(sPath, new[] { sHeader }.Concat(sLines));
            return sPath;
        }

        public const string Header = "# Mega Supervision File Version: 1.0";

        /// names the log and the domain file in the registry, then restarts the provider as WMI would
        public string Restart(string sLogFile, string sDomainFile = null)
        {
            SetValue(@"SOFTWARE\MEGA\LOGS", "supervision", sLogFile);
            SetValue(@"SOFTWARE\Mega\supervision", "domain", sDomainFile);
            return Ssp().WMIProviderRestart();
        }

        public static void SetValue(string sKey, string sName, string sValue)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(sKey);
            if (sValue == null)
            {
                key.DeleteValue(sName, false);
            }
            else
            {
                key.SetValue(sName, sValue);
            }
        }

        public static MegaSSPProvider Ssp()
        {
            return MegaSSPProvider.GetMegaSSPList().Cast<MegaSSPProvider>().Single();
        }
    }
}
