/*
 * Drives the provider through its log watcher. Each test restarts the provider on a fresh log that
 * names one connection, starts capturing console output with Events, appends W, E, A or S lines,
 * and waits for the events fired. It then reads back the MegaLog entries that Mono's local event
 * log writes. Restart names a domain file in the registry when one is given; a null one removes
 * the value, so a later test starts with no domain.
 */
using System;
using System.Linq;
using Xunit;

namespace melbenex.Tests
{
    /// MegaAlertEvent and the MegaLog entries of the lines that follow the start
    [Collection("Provider")]
    public class AlertTests
    {
        private readonly ProviderFixture m_fixture;

        public AlertTests(ProviderFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Returns the line's columns rather than its text, so a test can change more columns
        /// before appending; column 3 holds the event name.
        /// </summary>
        private static string[] Line(string sType, string sConnectionId, string sEventName)
        {
            string[] sCols = ProviderFixture.Cols(sType, sConnectionId);
            sCols[3] = sEventName;
            return sCols;
        }

        /// <summary>
        /// Writes "&lt;connection&gt;.txt" with the header and one S line, then restarts the
        /// provider on it. The path is returned so the test can append lines that arrive after the
        /// start.
        /// </summary>
        private string StartWith(string sConnectionId, string sDomainFile = null)
        {
            string sLog = m_fixture.WriteLog(sConnectionId + ".txt", ProviderFixture.Header,
                ProviderFixture.Line(ProviderFixture.Cols("S", sConnectionId)));
            m_fixture.Restart(sLog, sDomainFile);
            return sLog;
        }

        [Fact]
        public void WAndELinesFireAnAlertOrAnErrorAndWriteTheirMegaLogEntries()
        {
            string sLog = StartWith("alerted");
            using (Events events = new Events())
            {
                // Both lines go out in one write. The W line yields AlertType=Alert with its event
                // name as Details, while the E line yields AlertType=Error with empty Details.
                ProviderFixture.Append(sLog, Line("W", "alerted", "DISKFULL"), Line("E", "alerted", "CRASHED"));

                Assert.True(events.Fired("MegaAlertEvent AlertType=Alert Details=DISKFULL EVENTSENDTIME="));
                Assert.True(events.Fired("MegaAlertEvent AlertType=Error Details= EVENTSENDTIME="));
            }
            string sAlert = m_fixture.MegaLogEntry("Supervision Alert : \nDISKFULL");
            Assert.Contains("InstanceID: 1000", sAlert);
            Assert.Contains("EntryType: 2", sAlert);     // Warning
            // The error entry is found by its connection id and event name set between semicolons.
            string sError = m_fixture.MegaLogEntry(";alerted;CRASHED;");
            Assert.Contains("InstanceID: 2000", sError);
            Assert.Contains("EntryType: 1", sError);     // Error
            Assert.Contains("Mega Error occured", sError);
        }

        [Fact]
        public void IndicatorsOutOfTheDomainRaiseAnAlertNamingTheirColumns()
        {
            string[] sMax = ProviderFixture.Cols("S", "domain");
            string[] sOpenMax = Line("A", "domain", "OPEN");
            // Columns 5 to 48 are set to 50 on both an S/EVT line and an A/OPEN line. The domain
            // file uses connection "domain" while the log uses "indomain", so the domain is
            // matched on type and event name, not on connection.
            for (int nCol = 5; nCol < 49; nCol++)
            {
                sMax[nCol] = sOpenMax[nCol] = "50";
            }
            string sDomain = m_fixture.WriteLog("alertdomain.txt", ProviderFixture.Header, ProviderFixture.Line(sMax), ProviderFixture.Line(sOpenMax));
            string sLog = StartWith("indomain", sDomain);
            string[] sOut = ProviderFixture.Cols("S", "indomain");
            // Of this S line's indicators, only these two leave the domain learnt from 50: 51 lies
            // above it and -1 below it. The alert lists them as NAME(column); in column order.
            sOut[41] = "51";     // HANDLES
            sOut[47] = "-1";     // CPULOAD
            using (Events events = new Events())
            {
                ProviderFixture.Append(sLog, Line("A", "indomain", "OPEN"), sOut);

                Assert.True(events.Fired("MegaAlertEvent AlertType=Supervision indicator is out of supervision domain Details=HANDLES(41);CPULOAD(47); "));
                // The A/OPEN line keeps its indicators at 1 and must raise nothing, so exactly one
                // captured line starts with MegaAlertEvent.
                Assert.Equal(1, events.Text().Split('\n').Count(sEvent => sEvent.StartsWith("MegaAlertEvent")));   // none for the A line
            }
            string sEntry = m_fixture.MegaLogEntry("HANDLES(41);CPULOAD(47);");
            Assert.Contains("InstanceID: 3000", sEntry);
            Assert.Contains("EntryType: 2", sEntry);
        }

        [Fact]
        public void WithoutADomainFileOrForAnEventItDoesNotKnowTheDomainRaisesNothing()
        {
            string[] sOpenMax = Line("A", "domain", "OPEN");
            string sDomain = m_fixture.WriteLog("opendomain.txt", ProviderFixture.Header, ProviderFixture.Line(sOpenMax));
            // CPULOAD 1000 is far above anything learnt here. The domain file knows only A/OPEN,
            // though, so this A/CLOSE line must pass without an alert.
            string[] sFar = Line("A", "unknownevent", "CLOSE");
            sFar[47] = "1000";
            string sLog = StartWith("unknownevent", sDomain);
            using (Events events = new Events())
            {
                ProviderFixture.Append(sLog, sFar);
                Assert.True(events.Fired("MegaProcessEvent Details=CLOSE|data"));

                // Restarting without a domain file removes the registry value. The same far line,
                // now an S line of connection nodomain, still raises no alert.
                sLog = StartWith("nodomain");
                sFar[2] = "nodomain";
                sFar[51] = "S";
                ProviderFixture.Append(sLog, sFar);
                // Text keeps everything captured since Events was created, so the second event
                // shows as a second line after the first.
                Assert.True(events.Fired("MegaProcessEvent Details=CLOSE|data" + Environment.NewLine + "MegaProcessEvent Details=CLOSE|data"));

                Assert.DoesNotContain("MegaAlertEvent", events.Text());
            }
        }
    }
}
