/*
 * Writes timestamped diagnostic lines to a randomly named file in the temp folder, and records
 * that file's name and the last message of each kind in a registry key. Init names the file once
 * and reads the verbosity from the same key. Verbose writes only when its level is at or below
 * that verbosity, while Report and ErrorReport always write. WriteToLog serialises all writes
 * through m_csLog and writes a header before the first line.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace melbenex
{
    internal static class ProviderLog
    {
        private static string m_sWmiProviderLog = null;
        private static object m_csLog = new Object();
        /// <summary>
        /// Default threshold. With 50, Verbose(x, 10) writes; if the registry sets 5, the same call
        /// writes nothing.
        /// </summary>
        private static Int64 m_lVerboseLevel = 50;

        /// <summary>
        /// Cleared after the first write, so the header appears once per load.
        /// </summary>
        private static bool m_bHeader = true;

        /// <summary>
        /// Names the log file the first time it is called. After that it returns at once, so a
        /// changed VerboseLevel takes effect only on the next load. The file name is assigned
        /// before any registry access, so a failed registry write or read still leaves logging
        /// usable.
        /// </summary>
        private static bool Init()
        {
            if (m_sWmiProviderLog == null)
            {
                try
                {
                    Monitor.Enter(m_csLog);
                    m_sWmiProviderLog = m_sWmiProviderLog ?? Path.Combine(Path.GetTempPath(), "MWP_" + Path.GetRandomFileName() + ".txt");     // another thread may have named it while this one waited
                    using (RegistryKey loKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mega\WmiProvider"))
                    {
                        if (loKey != null)
                        {
                            loKey.SetValue("LogFileName", m_sWmiProviderLog);
                            object loVerbose = loKey.GetValue("VerboseLevel");
                            if (loVerbose != null)
                            {
                                // Accepts a DWORD or a numeric string. A non-numeric value throws,
                                // is swallowed, and leaves the default in place.
                                m_lVerboseLevel = Convert.ToInt64(loVerbose);
                            }
                        }
                    }
                }
                catch (Exception)
                { }
                finally
                {
                    Monitor.Exit(m_csLog);
                }
            }
            return true;
        }
        private static string GetLogFileName()
        {
            Init();
            return m_sWmiProviderLog;
        }
        public static bool IsVerboseLevel(Int64 lVerbose)
        {
            Init();
            if (lVerbose <= m_lVerboseLevel)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns whether the line was written. The LastVerbose registry value is updated even
        /// when the line was not written.
        /// </summary>
        public static bool Verbose(String sInfo, Int64 lVerbose = 1)
        {
            bool bWritten = false;
            Init();
            if (lVerbose <= m_lVerboseLevel)
            {
                WriteToLog("DIAG-" + sInfo);
                bWritten = true;
            }
            try
            {
                using (RegistryKey loKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mega\WmiProvider"))
                {
                    if (loKey != null)
                    {
                        loKey.SetValue("LastVerbose", sInfo);
                    }
                }
            }
            catch (Exception)
            { }
            return bWritten;
        }

        public static void Report(String sInfo)
        {
            Init();
            WriteToLog("INFO-" + sInfo);
            try
            {
                using (RegistryKey loKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mega\WmiProvider"))
                {
                    if (loKey != null)
                    {
                        loKey.SetValue("LastInfo", sInfo);
                    }
                }
            }
            catch (Exception)
            { }
        }
        public static void ErrorReport(String sError)
        {
            Init();
            WriteToLog("ERROR-" + sError);
            try
            {
                using (RegistryKey loKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mega\WmiProvider"))
                {
                    if (loKey != null)
                    {
                        loKey.SetValue("LastError", sError);
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Takes m_csLog and then calls GetLogFileName, whose Init may take the same lock again.
        /// Monitor is re-entrant for the same thread, so this does not block.
        /// </summary>
        private static void WriteToLog(string sLine)
        {
            try
            {
                try
                {
                    Monitor.Enter(m_csLog);
                    using (StreamWriter sw = new StreamWriter(GetLogFileName(), true))      // closed even when a write fails
                    {
                        if (sw != null)
                        {
                            if (m_bHeader)
                            {
                                sw.WriteLine("#Wmi Provider Plugin For Mega Supervision Data");
                                sw.WriteLine("#Version 0.1");
                                sw.WriteLine("#Verbose level " + m_lVerboseLevel);
                                m_bHeader = false;
                            }
                            sw.WriteLine(DateTime.Now.ToString() + " " + sLine);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is recorded in the WriteToLogException registry value. If
                    // that registry write also fails, the exception is rethrown to the caller
                    // after the lock is released.
                    try
                    {
                        using (RegistryKey loKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mega\WmiProvider"))
                        {
                            if (loKey != null)
                            {
                                loKey.SetValue("WriteToLogException", "log:" + m_sWmiProviderLog + "; exception:" + ex.Message);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_csLog);
            }
        }
    }
}
