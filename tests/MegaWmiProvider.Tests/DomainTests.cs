/*
 * Exercises SprvsDomain directly, without the watcher. A domain is loaded from the file the
 * registry names, widened by UpdateDomain with another file, saved to the file named next, and
 * reloaded. Both copies must then answer IsValueInDomain alike.
 */
using System.IO;
using Xunit;

namespace melbenex.Tests
{
    /// SprvsDomain: the supervision domain that the indicators are checked against
    [Collection("Provider")]
    public class DomainTests
    {
        private readonly ProviderFixture m_fixture;

        public DomainTests(ProviderFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Makes a line of connection "domain" with the chosen event name and CPULOAD (column 47);
        /// the other indicators stay at 1.
        /// </summary>
        private static string Line(string sType, string sEventName, string sCpuLoad)
        {
            string[] sCols = ProviderFixture.Cols(sType, "domain");
            sCols[3] = sEventName;
            sCols[47] = sCpuLoad;
            return ProviderFixture.Line(sCols);
        }

        [Fact]
        public void TheDomainIsLearntFromFilesAndSavedSoThatItLoadsAgain()
        {
            ProviderFixture.SetValue(@"SOFTWARE\Mega\supervision", "domain",
                m_fixture.WriteLog("learnt.txt", ProviderFixture.Header, Line("S", "EVT", "50"), Line("S", "EVT", "-5"), Line("A", "OPEN", "20")));
            // Loading learns S/EVT from 50 and -5, and A/OPEN from 20. The update with 60 then
            // widens S/EVT so that it runs from -5 to 60.
            SprvsDomain domain = new SprvsDomain();
            Assert.True(domain.LoadDomain(false));
            Assert.True(domain.UpdateDomain(m_fixture.WriteLog("more.txt", ProviderFixture.Header, Line("S", "EVT", "60"))));

            string sSaved = Path.Combine(m_fixture.m_sDir, "saved.txt");
            ProviderFixture.SetValue(@"SOFTWARE\Mega\supervision", "domain", sSaved);
            Assert.True(domain.SaveDomain(false));
            string[] sLines = File.ReadAllLines(sSaved);
            SprvsDomain saved = new SprvsDomain();
            saved.LoadDomain(false);

            // The saved file holds the header, an S line with the high bound 60, an S line with
            // the low bound -5 (both named Snapshot), and the A/OPEN line. The fifth line is
            // counted, but its columns are not checked.
            Assert.Equal(5, sLines.Length);
            Assert.Equal(ProviderFixture.Header, sLines[0]);
            Assert.Equal(new[] { "Snapshot", "60", "S" }, Columns(sLines[1]));
            Assert.Equal(new[] { "Snapshot", "-5", "S" }, Columns(sLines[2]));
            Assert.Equal(new[] { "OPEN", "20", "A" }, Columns(sLines[3]));
            foreach (SprvsDomain d in new[] { domain, saved })
            {
                // S lines are saved under the name Snapshot, yet asking with EVT still finds the
                // reloaded bounds. Each bound is inclusive, and one past it is outside.
                Assert.True(d.IsValueInDomain("S", "EVT", 47, "60"));
                Assert.True(d.IsValueInDomain("S", "EVT", 47, "-5"));
                Assert.False(d.IsValueInDomain("S", "EVT", 47, "61"));
                Assert.False(d.IsValueInDomain("S", "EVT", 47, "-6"));
                Assert.True(d.IsValueInDomain("A", "OPEN", 47, "20"));
                Assert.False(d.IsValueInDomain("A", "OPEN", 47, "21"));
                Assert.True(d.IsValueInDomain("S", "EVT", 49, "999"));     // PID_CREATIONDATE is no indicator
            }

            ProviderFixture.SetValue(@"SOFTWARE\Mega\supervision", "domain", null);
            Assert.False(domain.SaveDomain(false));     // no domain file named: nothing to write to
        }

        /// <summary>
        /// Picks the event name, CPULOAD and type out of a saved tab-separated line.
        /// </summary>
        private static string[] Columns(string sLine)
        {
            string[] sCols = sLine.Split('\t');
            return new[] { sCols[3], sCols[47], sCols[51] };
        }

        [Fact]
        public void ADomainFileOfAnotherVersionIsNotRead()
        {
            SprvsDomain domain = new SprvsDomain();

            Assert.False(domain.UpdateDomain(m_fixture.WriteLog("domain2.txt", "# Mega Supervision File Version: 2.0", Line("S", "EVT", "50"))));
            // The file was refused, so nothing was learnt, and even 999 counts as inside the
            // domain.
            Assert.True(domain.IsValueInDomain("S", "EVT", 47, "999"));
        }
    }
}
