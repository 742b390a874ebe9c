/*
 * Reads a tab-separated supervision log and turns its lines into per-process provider objects,
 * alert events and performance snapshots for a WMI provider. Init runs under a lock and does its
 * work only while m_bReady is false. It finds today's log, either in the local folder or by asking
 * the SSP over IPC, replays the whole file once, and then hands later growth to a
 * FileSystemWatcher whose handler reads only the bytes past m_lFileLen. Every line goes through
 * ComputeSprvsData, which first requires a version header and then either builds process state or
 * publishes events. A timer polls for a newer log file, and each public getter calls Init first,
 * so the first request of any kind triggers setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;

using Microsoft.Win32;
using System.Collections;

namespace melbenex
{
    public static class CMegaSprvsData
    {
        /// <summary>
        /// True only once the watcher and the timer exist. Init skips all setup while it is set,
        /// and ReInitialize clears it to force a full rerun.
        /// </summary>
        static private Boolean m_bReady = false;
        /// <summary>
        /// OnSprvsLogChanged ignores change events until this is set, which happens in the same
        /// step as m_bReady.
        /// </summary>
        static private Boolean m_bLogWatcher = false;

        /// <summary>
        /// Path of the log being followed. It is passed by ref into getSupervisionFile during Init,
        /// and CheckNextSprvsLogFile replaces it when a different file is found.
        /// </summary>
        static private String m_sSprvsLogFile = null;
        static private FileSystemWatcher m_fsw = null;
        /// <summary>
        /// Fires first at the next midnight and then every 10 seconds until CheckNextSprvsLogFile
        /// finds a new file and pushes it back to the following midnight.
        /// </summary>
        static private Timer m_timerNextLog = null;

        /// <summary>
        /// Serialises Init, so that concurrent getter calls cannot run setup twice or build two
        /// watchers.
        /// </summary>
        static private Object m_csInit = new Object();

        /// <summary>
        /// Byte offset already consumed from the log. The change handler seeks here and then moves
        /// it to the file's current length, and it is reset to 0 when a new file is followed.
        /// </summary>
        static private Int64 m_lFileLen = 0;

        /// <summary>
        /// Keyed by the GUID column followed by the PID column. Every read and write locks on the
        /// dictionary itself, because Init, the watcher thread and the WMI getters all use it.
        /// </summary>
        static private Dictionary<String, MegaProcessProvider> m_diMgProcessProvider = new Dictionary<String, MegaProcessProvider>();
        /// <summary>
        /// Set only by a header line that exactly matches version 1.0. Until then, data lines are
        /// dropped.
        /// </summary>
        static private Boolean m_bVersionOk = false;
        /// <summary>
        /// Ensures that a bad or missing version is reported to the log only once per
        /// initialization.
        /// </summary>
        static private Boolean m_bVersionSignaled = false;

        static private MegaSSPProvider m_MgSSPProvider = null;

        static private MegaPerformance m_MgProcessPerf = null;
        static private Boolean m_bUpdateProcessPerf = false;

        static private SprvsDomain m_domain = null;

        /// <summary>
        /// Clears the readiness and version flags so that Init reloads the domain, replays the log
        /// from its start and rebuilds the watcher and the timer. The process dictionary is not
        /// cleared, so replayed lines update the entries that already exist. The returned text only
        /// reports whether m_bReady ended up true.
        /// </summary>
        public static String ReInitialize()
        {
            ProviderLog.Verbose("Reinitiliazing the provider", 10);
            m_bReady = false;
            m_bVersionOk = false;           // the log's version is read again
            m_bVersionSignaled = false;
            Init();
            if (!m_bReady)
            {
                return "Wmi Provider restart failed";
            }
            return "Wmi Provider restarted";
        }

        private static void ad_DomainUnload(object sender, EventArgs e)
        {
            ProviderLog.Verbose("Unload the wmi provider", 10);
        }
        /// <summary>
        /// Starts from the "supervision" value of the LOGS registry key, falling back to
        /// SSPSPRVS.TXT in the temp folder. It then searches that directory for files matching
        /// base*ext that were last written today. Returns true only when such a file exists, taking
        /// the first one the listing returns. When the registry key is missing, the incoming value
        /// is kept, so on a rerun of Init the previous file's own name becomes the search base.
        /// </summary>
        static private Boolean getSupervisionFile(ref String sSprvsLog)
        {
            bool bRet = false;
            try
            {
                RegistryKey rkLogsKey;
                rkLogsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MEGA\\LOGS");
                if (rkLogsKey != null)
                {
                    sSprvsLog = (String)rkLogsKey.GetValue("supervision");
                }
            }
            catch (Exception)
            { }

            if (sSprvsLog == null)
            {
                String sTempDir;
                sTempDir = Path.GetTempPath();
                if (sTempDir == null || sTempDir.Length == 0)
                {
                    // Used only when the runtime reports no temp path at all.
                    sTempDir = @"c:\temp\";
                }
                sSprvsLog = Path.Combine(sTempDir, "SSPSPRVS.TXT");
            }

            String sSprvsLogDir = Path.GetDirectoryName(sSprvsLog);
            if (Directory.Exists(sSprvsLogDir))
            {
                DirectoryInfo infSprvsLogDir = new DirectoryInfo(sSprvsLogDir);
                if (infSprvsLogDir != null && infSprvsLogDir.Exists)
                {
                    // For SSPSPRVS.TXT the pattern is SSPSPRVS*.TXT, so files named with a suffix
                    // on the same base also match.
                    FileInfo[] cSprvsLogs = infSprvsLogDir.GetFiles(Path.GetFileNameWithoutExtension(sSprvsLog) + "*" + Path.GetExtension(sSprvsLog))
                                            .Where(x => {
                                                DateTime date;
                                                FileInfo infSprvsLog = new FileInfo(x.FullName);
                                                date = infSprvsLog.LastWriteTime;
                                                // Compares only the calendar date of the last write,
                                                // so a log last written before midnight no longer
                                                // counts after it.
                                                return date.Date == DateTime.Today.Date;
                                            }
                                        )
                .ToArray();
                    if (cSprvsLogs.Length >= 1)
                    {
                        sSprvsLog = cSprvsLogs[0].FullName;
                        bRet = true;
                    }
                }
            }
            return bRet;
        }
        /// <summary>
        /// Runs the whole setup: it loads the value domain, locates the log, replays it, then
        /// starts the watcher and the timer. Returns m_bReady, which stays false on any failure, so
        /// the next getter call tries again.
        /// </summary>
        static private bool Init()
        {
            lock (m_csInit)
            {
                // This check runs on every call, even after setup has succeeded.
                if (!EventLog.SourceExists("Mega"))
                {
                    EventLog.CreateEventSource("Mega", "MegaLog");
                }

                if (!m_bReady)
                {
                    // A fresh domain is loaded on each setup, before any line is read, because
                    // ComputeSprvsData checks values against it.
                    m_domain = new SprvsDomain();
                    m_domain.LoadDomain(false);

                    ProviderLog.Verbose("Init the wmi provider", 10);
                    try
                    {
                        if (!m_bReady)
                        {
                            var ad = AppDomain.CurrentDomain;

                            ad.DomainUnload -= ad_DomainUnload;     // subscribed once, however often Init runs
                            ad.DomainUnload += ad_DomainUnload;

                            bool bSSPFound = false;
                            if (getSupervisionFile(ref m_sSprvsLogFile))
                            {
                                bSSPFound = true;
                            }
                            else
                            {
                                // Asks the SSP for its log path. bSSPFound becomes true whenever a
                                // listener exists, even if no reply came back. A null reply then
                                // fails File.Exists and ends in ERR001.
                                m_sSprvsLogFile = SSPIPC.SendSSPIPCCommand("#sprvslogfile", ref bSSPFound);
                            }

                            // The SSP status text reflects only whether a log path was obtained.
                            m_MgSSPProvider = new MegaSSPProvider("SSP", bSSPFound ? "started" : "not found");
                            m_MgProcessPerf = new MegaPerformance();

                            if (bSSPFound)
                            {
                                if (File.Exists(m_sSprvsLogFile))
                                {
                                    // Read file
                                    FileStream fs = null;
                                    try
                                    {
                                        // FileShare.ReadWrite lets the log be opened while its
                                        // writer still has it open.
                                        fs = File.Open(m_sSprvsLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    }
                                    catch (Exception e)
                                    {
                                        ProviderLog.ErrorReport("ERR012 - fail to open supervision log version : " + e.Message);
                                    }
                                    try
                                    {
                                        if (fs != null)
                                        {
                                            // The length is captured before replay and becomes the
                                            // watcher's starting offset.
                                            Int64 lFileLen = 0;

                                            try
                                            {
                                                StreamReader tr = null;
                                                string sLine = null;
                                                lFileLen = fs.Length;
                                                try
                                                {
                                                    tr = new StreamReader(fs);
                                                }
                                                catch (Exception e)
                                                {
                                                    ProviderLog.ErrorReport("ERR013 - fail to initialize stream on supervision log version : " + e.Message);
                                                }
                                                if (tr != null)
                                                {
                                                    do
                                                    {
                                                        try
                                                        {
                                                            sLine = tr.ReadLine();
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            ProviderLog.ErrorReport("ERR014 - fail to read supervision log version : " + e.Message);
                                                            sLine = null;
                                                        }
                                                        if (sLine != null)
                                                        {
                                                            // Data lines in the replay always go in init mode.
                                                            // This means alerts from the past are not
                                                            // republished, and only recent snapshot lines create
                                                            // process state.
                                                            if (sLine.StartsWith("#") && !m_bVersionOk && !m_bVersionSignaled)
                                                            {
                                                                ComputeSprvsData(sLine, false);
                                                            }
                                                            else
                                                            {
                                                                ComputeSprvsData(sLine, true);
                                                            }
                                                        }
                                                    } while (sLine != null);

                                                    // Refreshes the performance snapshot once, after the
                                                    // whole file has been replayed.
                                                    if (m_MgProcessPerf != null)
                                                    {
                                                        lock (m_diMgProcessProvider)
                                                        {
                                                            m_MgProcessPerf.Update(ref m_diMgProcessProvider);
                                                        }
                                                    }

                                                    tr.Close();
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                ProviderLog.ErrorReport("ERR007 - fail to find supervision log version : " + e.Message);
                                            }

                                            m_lFileLen = lFileLen;
                                            fs.Close();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        ProviderLog.ErrorReport("ERR005 - fail to get current position in the supervision data file : " + e.Message);
                                    }

                                    try
                                    {
                                        String sDir;
                                        String sFileName;

                                        sDir = Path.GetDirectoryName(m_sSprvsLogFile);
                                        sFileName = Path.GetFileName(m_sSprvsLogFile);

                                        if (m_fsw != null)
                                        {
                                            m_fsw.Dispose();        // a restart watches with the new watcher only
                                        }
                                        // Watches only the log's own file name inside its
                                        // directory. Last-write and last-access changes both raise
                                        // Changed.
                                        m_fsw = new FileSystemWatcher(sDir, sFileName);
                                        m_fsw.Filter = sFileName;
                                        m_fsw.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess;

                                        m_fsw.Changed += new FileSystemEventHandler(OnSprvsLogChanged);

                                        m_fsw.EnableRaisingEvents = true;

                                        m_bLogWatcher = true;
                                        // m_bReady becomes true only here, so a failure anywhere
                                        // earlier leaves setup to be retried.
                                        m_bReady = true;

                                        DateTime tomorrow = DateTime.Today.AddDays(1);

                                        TimeSpan timeLeft = tomorrow - DateTime.Now;
                                        // Example: at 23:59:50 the due time is 10,000 ms. Clamping
                                        // to zero avoids handing a negative due time to the timer.
                                        if (timeLeft < TimeSpan.Zero) timeLeft = TimeSpan.Zero;

                                        if (m_timerNextLog != null)
                                        {
                                            m_timerNextLog.Dispose();       // a restart checks for the next log with the new timer only
                                        }
                                        // After the first midnight, the check repeats every 10
                                        // seconds until a new file name is found.
                                        m_timerNextLog = new Timer(new TimerCallback(CheckNextSprvsLogFile),
                                                   null,
                                                   (int)timeLeft.TotalMilliseconds,
                                                   10000);


                                    }
                                    catch (Exception e)
                                    {
                                        ProviderLog.ErrorReport("ERR002 - fail to setup the file watcher on supervision log file " + m_sSprvsLogFile + " : " + e.Message);
                                    }
                                }
                                else
                                {
                                    ProviderLog.ErrorReport("ERR001 - supervision log file error : " + m_sSprvsLogFile);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ProviderLog.ErrorReport("ERR002 - fail to setup the file watcher on supervision log file " + m_sSprvsLogFile + " : " + e.Message);
                    }
                }

                return m_bReady;
            }
        }
        /// <summary>
        /// Timer callback. It locates the log the same way Init does, but starts from a null path,
        /// so the registry or temp-folder default is the search base rather than the current file.
        /// When the path differs from the followed one, it retargets the watcher and resets the
        /// offset. When the path is unchanged, polling continues every 10 seconds.
        /// </summary>
        public static void CheckNextSprvsLogFile(Object stateInfo)
        {
            bool bSSPFound = false;
            String sSprvsLogFile = null;
            if (getSupervisionFile(ref sSprvsLogFile))
            {
                bSSPFound = true;
            }
            else
            {
                sSprvsLogFile = SSPIPC.SendSSPIPCCommand("#sprvslogfile", ref bSSPFound);
            }
            if (bSSPFound && sSprvsLogFile != null)
            {
                // The comparison is an exact, case-sensitive string match.
                if (!sSprvsLogFile.Equals(m_sSprvsLogFile))
                {
                    // Offset 0 makes the first change event on the new file read that file from
                    // its start.
                    m_lFileLen = 0;
                    m_fsw.EnableRaisingEvents = false;     // Mono's watcher takes a new filter only when it starts again
                    m_fsw.Filter = Path.GetFileName(sSprvsLogFile);
                    m_fsw.EnableRaisingEvents = true;
                    m_sSprvsLogFile = sSprvsLogFile;

                    DateTime tomorrow = DateTime.Today.AddDays(1);

                    TimeSpan timeLeft = tomorrow - DateTime.Now;
                    if (timeLeft < TimeSpan.Zero) timeLeft = TimeSpan.Zero;

                    // Moves the next check to the following midnight while keeping the 10-second
                    // period.
                    m_timerNextLog.Change((int)timeLeft.TotalMilliseconds, 10000);

                }
            }
        }
        /// <summary>
        /// Calls Init first, so this getter can trigger setup. The result is null if setup failed
        /// before the providers were created.
        /// </summary>
        public static MegaSSPProvider GetSSPProvider()
        {
            Init();
            return m_MgSSPProvider;
        }
        public static MegaPerformance GetProcessSnap()
        {
            Init();
            return m_MgProcessPerf;
        }
        /// <summary>
        /// The id must be the GUID column followed by the PID column, exactly as built in
        /// ComputeSprvsData. Returns null for an unknown id.
        /// </summary>
        public static MegaProcessProvider GetProcessProvider(String sProcessId)
        {
            Init();
            MegaProcessProvider iMegaProcessProvider = null;

            lock (m_diMgProcessProvider)
            {
                m_diMgProcessProvider.TryGetValue(sProcessId, out iMegaProcessProvider);
            }

            return iMegaProcessProvider;
        }
        public static IEnumerable GetEnumerableProcessList()
        {
            ProviderLog.Verbose("GetProcessProvider list", 10);
            Init();

            lock (m_diMgProcessProvider)
            {
                return m_diMgProcessProvider.Values.ToList();      // WMI enumerates a copy while the watcher adds processes
            }
        }
        /// <summary>
        /// Handles one log line. Header lines set or reject the version. After a valid header, data
        /// lines are split into columns and either publish events (live mode) or build process
        /// state, subject to age and type rules in init mode. Returns true for header lines and for
        /// lines applied to a process, and false otherwise.
        /// </summary>
        static private Boolean ComputeSprvsData(String sLine, Boolean bInit)
        {
            bool bRet = false;
            if (sLine.StartsWith("#"))
            {
                if (sLine.Equals("# Mega Supervision File Version: 1.0"))
                {
                    m_bVersionOk = true;
                }
                else if (sLine.StartsWith("# Mega Supervision File Version:") && !m_bVersionSignaled)
                {
                    ProviderLog.ErrorReport("ERR008 - can't read supervision log, invalid version (" + sLine + "), required version is : # Mega Supervision File Version: 1.0");
                    m_bVersionSignaled = true;
                }
                // Any line starting with # counts as handled, even if it is not a version header.
                bRet = true;
            }
            else if (m_bVersionOk)
            {
                String[] sCols;
                Boolean bProcessAnalysis;

                sCols = sLine.Split('\t');
                // By default, live lines are analysed and replayed lines are not.
                bProcessAnalysis = !bInit;
                if (sCols.Length < (int)CDefs.SPRVS_MAX)
                {
                    bProcessAnalysis = false;       // a short or partly written line holds no event
                }
                else if (bInit)
                {
                    // In the replay, only S lines whose date is at most 20 minutes old feed
                    // process state. For example, a snapshot stamped 25 minutes ago is skipped and
                    // one from 5 minutes ago is used. Lines of other types publish nothing during
                    // replay.
                    if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("S"))
                    {
                        DateTime tsSSPDateTime;
                        DateTime.TryParse(sCols[(int)CDefs.SPRVS_DATE], out tsSSPDateTime);     // a date that can't be read is no recent one
                        ProviderLog.ErrorReport("(DateTime.Now - timeStamp).TotalMinutes = " + (DateTime.Now - tsSSPDateTime).TotalMinutes);
                        if ((DateTime.Now - tsSSPDateTime).TotalMinutes <= 20)
                        {
                            bProcessAnalysis = true;
                        }
                    }
                }
                else if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("W"))
                {
                    MegaAlertEvent.Publish(MegaAlertEvent.MEGAALERTEVENTTYPE_ALERT, sCols[(int)CDefs.SPRVS_EVENT_CODE], ref sCols);
                }
                else if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("E"))
                {
                    MegaAlertEvent.Publish(MegaAlertEvent.MEGAALERTEVENTTYPE_ERROR, "", ref sCols);
                }
                else if (sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("A") || sCols[(int)CDefs.SPRVS_EVENT_TYPE].Equals("S"))
                {
                    Boolean bBadDomain = false;
                    String sCols_ndx = "";
                    // Checks every column against the domain and lists each failing column's name
                    // followed by its index. For example, if columns 2 and 5 fail, the text is the
                    // first name plus "(2);" and the second name plus "(5);".
                    for (int i = 0; i < (int)CDefs.SPRVS_MAX; i++)
                    {
                        if (!m_domain.IsValueInDomain(sCols[(int)CDefs.SPRVS_EVENT_TYPE], sCols[(int)CDefs.SPRVS_EVENT_CODE], i, sCols[i]))
                        {
                            bBadDomain = true;
                            sCols_ndx += SprvsUtil.SPRVSCOLS_INFOS[i, SprvsUtil.SPRVSCOLINFO_NAME];
                            sCols_ndx += "("+i+");";
                        }
                    }
                    if (bBadDomain) {
                        MegaAlertEvent.Publish(MegaAlertEvent.MEGAALERTEVENTTYPE_OUTOFDOMAIN, sCols_ndx, ref sCols);
                    }
                }

                if (bProcessAnalysis)
                {
                    String sProcessProviderId;
                    // Same key format that GetProcessProvider expects.
                    sProcessProviderId = sCols[(int)CDefs.SPRVS_GUID] + sCols[(int)CDefs.SPRVS_PID];

                    MegaProcessProvider iMegaProcessProvider = null;

                    lock (m_diMgProcessProvider)
                    {
                        if (m_diMgProcessProvider.ContainsKey(sProcessProviderId))
                        {
                            m_diMgProcessProvider.TryGetValue(sProcessProviderId, out iMegaProcessProvider);
                        }
                        else
                        {
                            // A new provider is built from the first line seen for its process.
                            // That same line is then also applied to it just below.
                            iMegaProcessProvider = new MegaProcessProvider(sProcessProviderId, ref sCols);
                            m_diMgProcessProvider.Add(sProcessProviderId, iMegaProcessProvider);
                        }
                    }
                    if (iMegaProcessProvider == null)
                    {
                        ProviderLog.ErrorReport("ERR008 - fail to retrieve MegaProcess instance");
                    }
                    else
                    {
                        // m_bReady is false during the replay in Init and true for lines read by
                        // the watcher.
                        iMegaProcessProvider.ComputeSprvsData(ref sCols, m_bReady);

                        m_bUpdateProcessPerf = true;

                        // The SSP provider receives every line that reached a process provider.
                        m_MgSSPProvider.ComputeSprvsData(ref sCols, m_bReady);

                        bRet = true;
                    }
                }
            }
            else if (!m_bVersionSignaled)
            {
                ProviderLog.ErrorReport("ERR006 - can't read supervision log, invalid version, required version is : # Mega Supervision File Version: 1.0");
                m_bVersionSignaled = true;
            }

            return bRet;
        }
        /// <summary>
        /// Reads only the part of the log appended since the last event and feeds each line through
        /// ComputeSprvsData in live mode. It then refreshes the performance snapshot. Errors are
        /// logged rather than thrown back to the watcher.
        /// </summary>
        public static void OnSprvsLogChanged(Object source, FileSystemEventArgs e)
        {
            if (m_bLogWatcher)
            {
                FileStream fs = null;
                StreamReader tr = null;
                try
                {
                    fs = File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    Int64 lFileLen = fs.Length;
                    if (m_lFileLen > lFileLen)
                        m_lFileLen = 0;         // a log cut or replaced by a shorter one is read from its start
                    // Example: with 1,000 bytes already read and a current length of 1,500, it
                    // seeks to 1,000, reads the new 500 bytes and stores 1,500.
                    fs.Seek(m_lFileLen, SeekOrigin.Begin);
                    m_lFileLen = lFileLen;

                    tr = new StreamReader(fs);
                    String sLine;

                    while ((sLine = tr.ReadLine()) != null)
                    {
                        ComputeSprvsData(sLine, false);
                    }

                    if (m_MgProcessPerf != null)
                    {
                        lock (m_diMgProcessProvider)        // watcher events come on pool threads
                        {
                            m_MgProcessPerf.Update(ref m_diMgProcessProvider);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProviderLog.ErrorReport("ERR003 - error while reading supervision data from " + m_sSprvsLogFile + " : " + ex.Message);
                }
                // Closing runs whether or not reading failed.
                try
                {
                    if (tr != null)
                        tr.Close();
                    fs.Close();
                }
                catch (Exception ex)
                {
                    ProviderLog.ErrorReport("ERR004 - error while closing supervision file " + m_sSprvsLogFile + " : " + ex.Message);
                }
            }
        }
    }
}
