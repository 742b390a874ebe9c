/*
 * Holds the allowed values ("domain") of each column: one set for snapshot S lines and one per
 * event code for A lines. They are learned from a domain file in the same tab-separated format as
 * the supervision log. LoadDomain takes the file path from the registry and parses the file
 * through UpdateDomain, and SaveDomain writes the domains back to that path. IsValueInDomain
 * accepts every value unless a domain was loaded, the column is flagged for checking, and the
 * matching domain rejects the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace melbenex
{
    public class SprvsDomain
    {
        private Dictionary<string, SprvsEventDomain> m_diEventsDomain;
        /// <summary>
        /// One domain shared by all S lines, whatever their event code.
        /// </summary>
        private SprvsEventDomain m_sdScheduledEvent;
        private bool m_bLoaded;

        public SprvsDomain()
        {
            m_diEventsDomain = new Dictionary<string, SprvsEventDomain>();
            m_sdScheduledEvent = new SprvsEventDomain("Snapshot", "S");
            m_bLoaded = false;
        }
        /// <summary>
        /// Returns sDefValue when the subkey or value is missing or anything throws. A missing
        /// parent key makes the inner OpenSubKey throw, which is caught, and a non-string value
        /// fails the cast the same way.
        /// </summary>
        public static string CfgRead(string sSubKey, string sName, string sDefValue)
        {
            string sRes = sDefValue;
            try
            {
                using (RegistryKey hMegaKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Mega"))
                using (RegistryKey hCfgKey = hMegaKey.OpenSubKey(sSubKey))
                {
                    if (hCfgKey != null)
                    {
                        sRes = (string)hCfgKey.GetValue(sName, sDefValue);
                    }
                }
            }
            catch (Exception)
            { }
            return sRes;
        }
        /// <summary>
        /// Returns true when a path is configured and sets bFound only when the file exists. An
        /// empty or missing setting returns false.
        /// </summary>
        private bool GetDomainFile(ref string sDomainFileName, ref bool bFound, bool bAsk)
        {
            bool bRet = false;
            bFound = false;

            sDomainFileName = SprvsDomain.CfgRead("supervision", "domain", "");

            if (sDomainFileName != null && sDomainFileName.Length > 0)
            {
                if (File.Exists(sDomainFileName))
                {
                    bFound = true;
                    bRet = true;
                }
                else
                {
                    bRet = true;
                }
            }
            return bRet;
        }
        /// <summary>
        /// Returns true when no file exists at the configured path, even though nothing is loaded.
        /// Returns false when no path is configured. In both cases m_bLoaded stays false, so every
        /// value passes the check.
        /// </summary>
        public bool LoadDomain(bool bNotif)
        {
            bool bRet = false;

            string sDomainFileName = null;
            bool bFound = false;

            if (GetDomainFile(ref sDomainFileName, ref bFound, false))
            {
                if (bFound)
                {
                    bRet = UpdateDomain(sDomainFileName);
                }
                else
                {
                    bRet = true;
                }
            }
            return bRet;
        }
        /// <summary>
        /// Overwrites the configured file with a version header, then the S domain, then each A
        /// domain. Returns false when no path is configured. Errors from opening the writer are not
        /// caught here.
        /// </summary>
        public bool SaveDomain(bool bAsk)
        {
            bool bRet = false;

            string sDomainFileName = null;
            bool bFileFound = false;

            if (GetDomainFile(ref sDomainFileName, ref bFileFound, bAsk))
            {
                StreamWriter sw = new StreamWriter(sDomainFileName, false);
                if (sw != null)
                {
                    sw.WriteLine("# Mega Supervision File Version: 1.0");

                    m_sdScheduledEvent.SaveDomain(ref sw);
                    foreach (SprvsEventDomain ed in m_diEventsDomain.Values)
                    {
                        ed.SaveDomain(ref sw);
                    }
                    sw.Flush();
                    sw.Close();
                    bRet = true;
                }
            }
            return bRet;
        }
        /// <summary>
        /// Reads until end of file, or until it meets a header with another version or a data line
        /// before any valid header. S lines extend the shared snapshot domain. A lines with a
        /// non-empty code extend that code's domain, which is created the first time the code is
        /// seen. Domains accumulate across calls, and the result, also stored in m_bLoaded, is
        /// whether a valid header was seen.
        /// </summary>
        public bool UpdateDomain(string sSprvsFileData)
        {
            bool bRet = false;

            FileStream fs = null;
            if (File.Exists(sSprvsFileData))
            {
                fs = File.Open(sSprvsFileData, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs != null)
                {
                    StreamReader sr = null;
                    string sLine = null;
                    sr = new StreamReader(fs);
                    if (sr != null)
                    {
                        bool bStopReading = false;
                        do
                        {
                            sLine = sr.ReadLine();
                            if (sLine != null)
                            {
                                if (sLine.StartsWith("#"))
                                {
                                    if (sLine.Equals("# Mega Supervision File Version: 1.0"))
                                    {
                                        bRet = true;
                                    }
                                    else if (sLine.StartsWith("# Mega Supervision File Version:") && !bStopReading)
                                    {
                                        bStopReading = true;
                                    }
                                }
                                else if (bRet)
                                {
                                    string[] sCols = sLine.Split('\t');
                                    // Lines with too few columns are skipped without stopping the
                                    // read.
                                    if (sCols.Count() >= (int)CDefs.SPRVS_MAX)
                                    {
                                        if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("S"))
                                        {
                                            m_sdScheduledEvent.UpdateDomain(ref sCols);
                                        }
                                        else if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("A"))
                                        {
                                            string sEvtCode = sCols[(int)CDefs.SPRVS_EVENT_CODE];
                                            if (sEvtCode != null && sEvtCode.Length > 0)
                                            {
                                                SprvsEventDomain ed = null;
                                                if (m_diEventsDomain.ContainsKey(sEvtCode))
                                                {
                                                    m_diEventsDomain.TryGetValue(sEvtCode, out ed);
                                                }
                                                else
                                                {
                                                    ed = new SprvsEventDomain(sEvtCode, "A");
                                                    m_diEventsDomain.Add(sEvtCode, ed);
                                                }
                                                if (ed != null)
                                                {
                                                    ed.UpdateDomain(ref sCols);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (!bStopReading)
                                    bStopReading = true;
                            }
                        } while (sLine != null && !bStopReading);
                        sr.Close();
                    }
                    fs.Close();
                }
            }
            m_bLoaded = bRet;
            return bRet;
        }
        /// <summary>
        /// Defaults to true. A column is checked only when a domain is loaded and its
        /// SPRVSCOLINFO_DOMAIN flag is set. An A code without a learned domain passes, and event
        /// types other than S and A always pass.
        /// </summary>
        public bool IsValueInDomain(string sEventType, string sEventCode, int nCol, string sValue)
        {
            bool bRet = true;

            if (m_bLoaded && (bool)SprvsUtil.SPRVSCOLS_INFOS[nCol, SprvsUtil.SPRVSCOLINFO_DOMAIN])
            {
                if (sEventType.Equals("S"))
                {
                    bRet = m_sdScheduledEvent.IsValueInDomain(nCol, sValue);
                }
                else if (sEventType.Equals("A") && sEventCode != null && sEventCode.Length > 0)
                {
                    if (m_diEventsDomain.ContainsKey(sEventCode))
                    {
                        SprvsEventDomain ed = null;
                        m_diEventsDomain.TryGetValue(sEventCode, out ed);
                        if (ed != null)
                        {
                            bRet = ed.IsValueInDomain(nCol, sValue);
                        }
                    }
                }
            }
            return bRet;
        }
    }
}
