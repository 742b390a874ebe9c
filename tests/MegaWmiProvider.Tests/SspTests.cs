using System;
using System.IO;
using Xunit;

namespace melbenex.Tests
{
    /// MEGA_SSP, MEGA_SSP2, SSPIPC and where the provider finds the supervision log
    [Collection("Provider")]
    public class SspTests
    {
        private readonly ProviderFixture m_fixture;

        public SspTests(ProviderFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Writes a log with one S line, so the process key for connection x becomes "xpid".
        /// </summary>
        private string LogOf(string sName, string sConnectionId)
        {
            return m_fixture.WriteLog(sName, ProviderFixture.Header, ProviderFixture.Line(ProviderFixture.Cols("S", sConnectionId)));
        }

        [Fact]
        public void MegaSspListsTheSspStartedWhenItsLogIsFound()
        {
            m_fixture.Restart(LogOf("list.txt", "list"));

            MegaSSPProvider ssp = ProviderFixture.Ssp();

            Assert.Equal("SSP", ssp.Name);
            Assert.Equal("started", ssp.Status);
        }

        [Fact]
        public void MegaSsp2AnswersItsTasks()
        {
            MegaSSPWmi ssp2 = new MegaSSPWmi();

            Assert.Equal("SSP", ssp2.Name);
            Assert.Equal("test-ok", ssp2.test());
            // Both tasks answer fixed strings, and the argument given to test2 does not change its
            // answer.
            Assert.Equal("test2-ok", ssp2.test2("any"));
        }

        [Fact]
        public void InternalRestartSendsRestartToTheSsp()
        {
            m_fixture.Restart(LogOf("internal.txt", "internal"));
            using (SspStandIn ssp = new SspStandIn("internal.txt", m_fixture.m_nSspPort))
            {
                ProviderFixture.Ssp().InternalRestart();

                Assert.Equal("received #restart", ssp.NextLine());
            }
        }

        [Fact]
        public void WmiProviderRestartReadsTheRegistryAndTheLogAgain()
        {
            m_fixture.Restart(LogOf("first.txt", "first"));
            Assert.Null(MegaProcessProvider.GetInstance("secondpid"));

            // The second log's process appears only because the restart reads the registry and the
            // log again.
            Assert.Equal("Wmi Provider restarted", m_fixture.Restart(LogOf("second.txt", "second")));

            Assert.NotNull(MegaProcessProvider.GetInstance("secondpid"));
        }

        [Fact]
        public void SendSspIpcCommandReturnsTheSspsAnswerOnItsRegistryPortAndAddress()
        {
            string sLog = LogOf("answer.txt", "answer");
            using (SspStandIn ssp = new SspStandIn(sLog, m_fixture.m_nSspPort))
            {
                Assert.Equal(sLog, SSPIPC.SendSSPIPCCommand("#sprvslogfile"));
                Assert.Equal("received #sprvslogfile", ssp.NextLine());
            }
        }

        [Fact]
        public void SendSspIpcCommandSaysSoWhenNothingListensOnThePort()
        {
            // The fixture's port was free when it was chosen, and nothing is started on it here,
            // so the connection fails and the message names the port.
            Assert.Equal("ssp is not running or not listening on port " + m_fixture.m_nSspPort, SSPIPC.SendSSPIPCCommand("#restart"));
        }

        [Fact]
        public void TheLogIsFoundInTheTempFolderWhenTheRegistryNamesNone()
        {
            // The name matches SSPSPRVS_*.TXT in the temp folder. The file is deleted in finally
            // so later tests do not find it.
            string sTempLog = Path.Combine(Path.GetTempPath(), "SSPSPRVS_" + Guid.NewGuid().ToString("N") + ".TXT");
            File.Copy(LogOf("temp.txt", "temp"), sTempLog);
            try
            {
                Assert.Equal("Wmi Provider restarted", m_fixture.Restart(null));

                Assert.NotNull(MegaProcessProvider.GetInstance("temppid"));
            }
            finally
            {
                File.Delete(sTempLog);
            }
        }

        [Fact]
        public void TheLogIsAskedOfTheSspWhenNoneIsFoundOnThisMachine()
        {
            using (SspStandIn ssp = new SspStandIn(LogOf("fromssp.txt", "fromssp"), m_fixture.m_nSspPort))
            {
                Assert.Equal("Wmi Provider restarted", m_fixture.Restart(null));

                Assert.Equal("received #sprvslogfile", ssp.NextLine());
                Assert.Equal("started", ProviderFixture.Ssp().Status);
                Assert.NotNull(MegaProcessProvider.GetInstance("fromssppid"));
            }
        }

        [Fact]
        public void WithoutALogWrittenTodayAndAnSspTheSspIsNotFoundAndTheRestartFails()
        {
            string sLog = LogOf("yesterday.txt", "yesterday");
            File.SetLastWriteTime(sLog, DateTime.Now.AddDays(-1));

            Assert.Equal("Wmi Provider restart failed", m_fixture.Restart(sLog));

            Assert.Equal("not found", ProviderFixture.Ssp().Status);
        }
    }
}
