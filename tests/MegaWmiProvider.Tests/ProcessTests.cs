/*
 * Checks the processes the provider builds from supervision lines, each keyed by the connection id
 * followed by column 49, and the MEGA_Performance snapshot computed from them. Lines written
 * before Restart are read at start. Lines appended afterwards reach the provider through its
 * watcher, so those tests poll with WaitUntil or Events.Fired, each giving up after about ten
 * seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace melbenex.Tests
{
    /// MEGA_process and MEGA_Performance, from the log read at start and from the lines that follow
    [Collection("Provider")]
    public class ProcessTests
    {
        private readonly ProviderFixture m_fixture;

        public ProcessTests(ProviderFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Builds an S line with CPULOAD in column 47. It is sent ten minutes ago unless said
        /// otherwise, which is outside MEGA_Performance's window but inside the 20 minutes kept at
        /// start.
        /// </summary>
        private static string[] Snapshot(string sConnectionId, string sCpuLoad, int nMinutesAgo = 10)
        {
            string[] sCols = ProviderFixture.Cols("S", sConnectionId, nMinutesAgo);
            sCols[47] = sCpuLoad;
            return sCols;
        }

        [Fact]
        public void MegaProcessListsAProcessPerSnapshotWithTheLinesColumns()
        {
            string[] sCols = Snapshot("listed", "42");
            // Column 50 becomes ProcessType. The key "listedpid" joins connection "listed" with
            // column 49's "pid", and LONGESTMACROS comes from column 40.
            sCols[50] = "O";
            m_fixture.Restart(m_fixture.WriteLog("processes.txt", ProviderFixture.Header, ProviderFixture.Line(sCols)));

            MegaProcessProvider process = MegaProcessProvider.GetMegaProcessList().Cast<MegaProcessProvider>().Single(p => p.MegaProcessKey == "listedpid");

            Assert.Equal("O", process.ProcessType);
            Assert.Equal("listed", process.CONNECTIONID);
            Assert.Equal(42, process.CPULOAD);
            Assert.Equal("macro", process.LONGESTMACROS);
        }

        [Fact]
        public void GetInstanceBindsAProcessByItsKey()
        {
            m_fixture.Restart(m_fixture.WriteLog("bind.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("bound", "7"))));

            Assert.Equal(7, MegaProcessProvider.GetInstance("boundpid").CPULOAD);
            // A key that no line produced gives null instead of throwing.
            Assert.Null(MegaProcessProvider.GetInstance("unknownpid"));
        }

        [Fact]
        public void TestEventFiresAMegaProcessEvent()
        {
            m_fixture.Restart(m_fixture.WriteLog("testevent.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("tested", "1"))));
            using (Events events = new Events())
            {
                MegaProcessProvider.GetInstance("testedpid").TestEvent();

                Assert.True(events.Fired("MegaProcessEvent Details=TestEvent Call"));
            }
        }

        [Fact]
        public void AtStartOnlySnapshotsOfTheLast20MinutesMakeProcessesButLiveLinesAlwaysDo()
        {
            // The lines were sent 19 and 21 minutes ago, and only the first falls inside the 20
            // minutes kept from the log read at start.
            string sLog = m_fixture.WriteLog("twenty.txt", ProviderFixture.Header,
                ProviderFixture.Line(Snapshot("recent", "1", 19)),
                ProviderFixture.Line(Snapshot("stale", "1", 21)));
            m_fixture.Restart(sLog);

            Assert.NotNull(MegaProcessProvider.GetInstance("recentpid"));
            Assert.Null(MegaProcessProvider.GetInstance("stalepid"));

            // This line is sixty minutes old but is appended after the start, so the watcher still
            // makes the process.
            ProviderFixture.Append(sLog, Snapshot("stale", "1", 60));
            Assert.True(ProviderFixture.WaitUntil(() => MegaProcessProvider.GetInstance("stalepid") != null));
        }

        [Fact]
        public void ShortLinesAndUnreadableDatesAreSkippedAndTheLinesAfterThemRead()
        {
            string[] sNoDate = Snapshot("nodate", "1");
            sNoDate[0] = "no date";
            // A line with no tab and a line whose date cannot be read come before a valid one, and
            // reading must go past both.
            string sLog = m_fixture.WriteLog("short.txt", ProviderFixture.Header,
                "short", ProviderFixture.Line(sNoDate), ProviderFixture.Line(Snapshot("afterstart", "1")));
            m_fixture.Restart(sLog);

            Assert.NotNull(MegaProcessProvider.GetInstance("afterstartpid"));

            // The same kind of bad line, appended live in one write with a valid line, must not
            // stop the watcher from reading that valid line.
            ProviderFixture.Append(sLog, new[] { "short" }, Snapshot("afterbatch", "1"));
            Assert.True(ProviderFixture.WaitUntil(() => MegaProcessProvider.GetInstance("afterbatchpid") != null));
        }

        [Fact]
        public void ALogReplacedByAShorterOneIsReadFromItsStart()
        {
            m_fixture.Restart(m_fixture.WriteLog("cut.txt", ProviderFixture.Header,
                ProviderFixture.Line(Snapshot("cut1", "1")), ProviderFixture.Line(Snapshot("cut2", "1"))));

            // Rewrites cut.txt with fewer lines than had been read, so replacingpid appears only
            // if reading starts again from the file's beginning.
            m_fixture.WriteLog("cut.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("replacing", "1")));

            Assert.True(ProviderFixture.WaitUntil(() => MegaProcessProvider.GetInstance("replacingpid") != null));
        }

        [Fact]
        public void NewLinesUpdateTheirProcessAndFireAMegaProcessEvent()
        {
            string sLog = m_fixture.WriteLog("watched.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("watched", "1")));
            m_fixture.Restart(sLog);
            // This line has the same connection and key as the one read at start, so CPULOAD moves
            // from 1 to 77. The event's Details join the event name and column 53 with a bar.
            string[] sCols = Snapshot("watched", "77");
            sCols[3] = "WATCHED";
            sCols[53] = "new snapshot";
            using (Events events = new Events())
            {
                ProviderFixture.Append(sLog, sCols);

                Assert.True(events.Fired("MegaProcessEvent Details=WATCHED|new snapshot"));
                Assert.Equal(77, MegaProcessProvider.GetInstance("watchedpid").CPULOAD);
            }
        }

        [Fact]
        public void ANewProcessDoesNotBreakTheListThatWmiIsEnumerating()
        {
            string sLog = m_fixture.WriteLog("enumerated.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("enumerated", "1")));
            m_fixture.Restart(sLog);
            bool bAppended = false;
            // The watcher adds a process while this enumeration is still open. The loop must still
            // run to its end, and bAppended records that the process did appear.
            foreach (MegaProcessProvider process in MegaProcessProvider.GetMegaProcessList())
            {
                if (!bAppended)
                {
                    ProviderFixture.Append(sLog, Snapshot("added", "1"));
                    bAppended = ProviderFixture.WaitUntil(() => MegaProcessProvider.GetInstance("addedpid") != null);
                }
            }
            Assert.True(bAppended);
        }

        [Fact]
        public void ALogOfAnotherVersionIsNotReadAndTheProviderLogSaysSo()
        {
            // The header names version 2.0, so no line is read. The provider's own log, whose path
            // the registry holds, records ERR008 along with the header.
            m_fixture.Restart(m_fixture.WriteLog("version2.txt", "# Mega Supervision File Version: 2.0", ProviderFixture.Line(Snapshot("version2", "1"))));

            Assert.Null(MegaProcessProvider.GetInstance("version2pid"));
            Assert.Contains("ERR008 - can't read supervision log, invalid version (# Mega Supervision File Version: 2.0)",
                File.ReadAllText(ProviderFixture.ProviderLogFile()));
        }

        [Fact]
        public void MegaPerformanceWeighsTheSiteAndSproProcessesOfTheLast4Minutes()
        {
            string[] sSite = ProviderFixture.Cols("S", "site", 0);
            string[] sSpro = ProviderFixture.Cols("S", "spro", 0);
            string[] sOld = ProviderFixture.Cols("S", "old", 5);
            sSpro[50] = "O";
            sSite[17] = "10";       // GBMM_DATAREAD_CNT
            sSite[18] = "10";       // GBMM_DATAREAD_AVG
            sSpro[17] = "30";
            sSpro[18] = "30";
            sOld[17] = "100";
            sOld[18] = "100";
            string sLog = m_fixture.WriteLog("performance.txt", ProviderFixture.Header,
                ProviderFixture.Line(sSite), ProviderFixture.Line(sSpro), ProviderFixture.Line(sOld));
            m_fixture.Restart(sLog);

            MegaPerformance performance = ProviderFixture.Performance();
            // CNT adds the two recent processes, 10 + 30. With every other indicator left at 1,
            // ERRORS comes to 2.
            Assert.Equal(2, performance.ActiveMegaProcessCount);
            Assert.Equal(1, performance.ActiveSSPSite);
            Assert.Equal(1, performance.ActiveSSPSPro);
            Assert.Equal(40, performance.GBMM_DATAREAD_CNT);
            Assert.Equal(25, performance.GBMM_DATAREAD_AVG);   // (10 * 10 + 30 * 30) / 40
            Assert.Equal(2, performance.ERRORS);

            // sSpro keeps its connection, so appending it updates the spro process in place rather
            // than adding a third one, and CNT becomes 10 + 90 = 100.
            sSpro[17] = "90";
            string[] sNoTime = ProviderFixture.Cols("S", "notime", 0);
            sNoTime[0] = "no time";
            ProviderFixture.Append(sLog, ProviderFixture.Cols("A", "nosnapshot", 0), sNoTime, sSpro);      // a process with no snapshot yet, or no time read, is left out
            Assert.True(ProviderFixture.WaitUntil(() => ProviderFixture.Performance().GBMM_DATAREAD_CNT == 100
                && ProviderFixture.Performance().GBMM_DATAREAD_AVG == 28));     // (10 * 10 + 90 * 30) / 100
        }

        [Fact]
        public void AtMidnightTheWatcherMovesToTheNewDaysLog()
        {
            string sLog = m_fixture.WriteLog("roll.txt", ProviderFixture.Header, ProviderFixture.Line(Snapshot("yesterday", "1")));
            m_fixture.Restart(sLog);
            // Setting the log's last write to yesterday makes it look like the previous day's log.
            File.SetLastWriteTime(sLog, DateTime.Now.AddDays(-1));
            Thread.Sleep(500);      // the watcher handles that change of yesterday's log before midnight comes
            string sNextLog = m_fixture.WriteLog("roll_next.txt", ProviderFixture.Header);

            // Called directly with null instead of waiting for midnight. The process from the line
            // appended only to roll_next.txt shows that the watcher moved to the new log.
            CMegaSprvsData.CheckNextSprvsLogFile(null);
            ProviderFixture.Append(sNextLog, Snapshot("today", "1"));

            Assert.True(ProviderFixture.WaitUntil(() => MegaProcessProvider.GetInstance("todaypid") != null));
        }
    }
}
