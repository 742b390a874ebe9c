using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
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
        public const string Header = "# Mega Supervision File Version: 1.0";

        public readonly string m_sDir;
        public readonly string m_sEventLogDir;
        public readonly int m_nSspPort;

        public ProviderFixture()
        {
            m_sDir = Path.Combine(Path.GetTempPath(), "MegaWmiProviderTests_" + Guid.NewGuid().ToString("N"));
            m_sEventLogDir = Path.Combine(m_sDir, "eventlog");
            Directory.CreateDirectory(m_sDir);
            // Both variables are set before any test touches the registry or the event log, so
            // every provider read and write lands under m_sDir.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_sDir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_sEventLogDir);

            // Port 0 lets the system pick a free port. The listener is stopped at once so
            // stubs/Ssp can bind the port, and nothing listens there until a test starts one.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_nSspPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The key where SSPIPC looks up the SSP's port and address.
            RegistryKey sspKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\MEGA\WEB ACCESS SERVER\7.1");
            sspKey.SetValue("SocketPort", m_nSspPort);
            sspKey.SetValue("SocketAddress", "127.0.0.1");
        }

        public void Dispose()
        {
            Directory.Delete(m_sDir, true);
            // The key exists only once the provider has run. Without it, ProviderLogFile would
            // call GetValue on null.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mega\WmiProvider") != null)
            {
                File.Delete(ProviderLogFile());
            }
        }

        /// the 54 columns of a supervision line, every indicator 1; sent 10 minutes ago unless said
        /// otherwise, so that only the MEGA_Performance tests have processes in its 4-minute window
        public static string[] Cols(string sType, string sConnectionId, int nMinutesAgo = 10)
        {
            // Indices 0 to 53. The columns not set here keep "1", so every indicator counts once
            // per line.
            string[] sCols = Enumerable.Repeat("1", 54).ToArray();
            // Local time, seconds precision, for example "2000-01-02 03:04:05" for a line sent ten
            // minutes before that.
            sCols[0] = DateTime.Now.AddMinutes(-nMinutesAgo).ToString("yyyy-MM-dd HH:mm:ss");
            sCols[1] = "HOST";
            sCols[2] = sConnectionId;
            sCols[3] = "EVT";
            sCols[40] = "macro";
            sCols[49] = "pid";
            sCols[50] = "I";
            sCols[51] = sType;
            sCols[52] = "session";
            sCols[53] = "data";
            return sCols;
        }

        public static string Line(string[] sCols)
        {
            // Each column is followed by a tab, the last one too, so 54 columns give 54 tabs.
            return string.Join("\t", sCols) + "\t";
        }

        /// writes a file under the tests' folder and returns its path
        public string WriteLog(string sName, string sHeader, params string[] sLines)
        {
            string sPath = Path.Combine(m_sDir, sName);
            File.WriteAllLines(sPath, new[] { sHeader }.Concat(sLines));
            return sPath;
        }

        /// appends lines in one write, shared as the SSP's writer shares the log with the provider's reader
        public static void Append(string sPath, params string[][] sLines)
        {
            // FileShare.ReadWrite keeps this open from failing while the provider holds the log
            // open.
            using (StreamWriter sw = new StreamWriter(new FileStream(sPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                sw.Write(string.Concat(sLines.Select(sCols => Line(sCols) + Environment.NewLine)));
            }
        }

        /// names the log and the domain file in the registry, then restarts the provider as WMI would
        public string Restart(string sLogFile, string sDomainFile = null)
        {
            // A null value deletes the registry value, so a previous test's log or domain file is
            // never reused.
            SetValue(@"SOFTWARE\MEGA\LOGS", "supervision", sLogFile);
            SetValue(@"SOFTWARE\Mega\supervision", "domain", sDomainFile);
            return Ssp().WMIProviderRestart();
        }

        public static void SetValue(string sKey, string sName, string sValue)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(sKey);
            if (sValue == null)
            {
                // With false, an absent value is not an error.
                key.DeleteValue(sName, false);
            }
            else
            {
                key.SetValue(sName, sValue);
            }
        }

        public static MegaSSPProvider Ssp()
        {
            // Single throws unless the provider lists exactly one SSP.
            return MegaSSPProvider.GetMegaSSPList().Cast<MegaSSPProvider>().Single();
        }

        public static MegaPerformance Performance()
        {
            return MegaPerformance.GetMegaSnapshot().Cast<MegaPerformance>().Single();
        }

        public static bool WaitUntil(Func<bool> fDone)
        {
            // Up to 100 tries 100 ms apart, about 10 seconds. The check after the loop still
            // counts a condition met during the last sleep.
            for (int i = 0; i < 100 && !fDone(); i++)
            {
                Thread.Sleep(100);
            }
            return fDone();
        }

        public static string ProviderLogFile()
        {
            return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mega\WmiProvider").GetValue("LogFileName");
        }

        /// the MegaLog entry that holds a text, as Mono's local event log writes it, or null
        public string MegaLogEntry(string sText)
        {
            string sDir = Path.Combine(m_sEventLogDir, "MegaLog");
            string sEntry = null;
            // The assignment inside the lambda keeps the last entry read. The result is null while
            // the MegaLog folder does not exist.
            WaitUntil(() => (sEntry = Directory.Exists(sDir)
                ? Directory.GetFiles(sDir, "*.log").Select(File.ReadAllText).FirstOrDefault(s => s.Contains(sText))
                : null) != null);
            return sEntry;
        }
    }

    /// what the provider writes on standard output, where stubs/Wmi delivers the events it fires
    public sealed class Events : IDisposable
    {
        private readonly TextWriter m_twConsole = Console.Out;
        private readonly StringWriter m_swEvents = new StringWriter();

        public Events()
        {
            Console.SetOut(m_swEvents);
        }

        public bool Fired(string sEvent)
        {
            return ProviderFixture.WaitUntil(() => Text().Contains(sEvent));
        }

        public string Text()
        {
            // Console.Out is the synchronized writer SetOut installed, so this takes the lock its
            // writes take and never reads half a line.
            lock (Console.Out)
            {
                return m_swEvents.ToString();
            }
        }

        public void Dispose()
        {
            // Restores the real console for the tests that follow.
            Console.SetOut(m_twConsole);
        }
    }

    /// stubs/Ssp, started on the tests' SSP port: it plays MEGA's SSP on 127.0.0.1
    public sealed class SspStandIn : IDisposable
    {
        private readonly Process m_process;

        public SspStandIn(string sLogFile, int nPort)
        {
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ssp.exe");
            // The paths are quoted so that spaces in them survive; the port is a plain number.
            m_process = Process.Start(new ProcessStartInfo("mono", "\"" + sExe + "\" \"" + sLogFile + "\" " + nPort)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("SSP stand-in listening", NextLine());
        }

        public string NextLine()
        {
            Task<string> tLine = m_process.StandardOutput.ReadLineAsync();
            return tLine.Wait(10000) ? tLine.Result : null;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone and the port is free before the next test
            // starts one.
            m_process.Kill();
            m_process.WaitForExit();
        }
    }
}
