using System;
using Xunit;

namespace melbenex.Tests
{
    [Collection("Provider")]
    public class SspTests
    {
        private readonly ProviderFixture m_fixture;

        public SspTests(ProviderFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void MegaSspListsTheSspStartedWhenItsLogIsFound()
        {
            string sLog = m_fixture.WriteLog("list.txt", ProviderFixture.Header,
                ProviderFixture.Line(ProviderFixture.Cols("S", "list", DateTime.Now)));
            Assert.Equal("Wmi Provider restarted", m_fixture.Restart(sLog));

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
            Assert.Equal("test2-ok", ssp2.test2("any"));
        }
    }
}
