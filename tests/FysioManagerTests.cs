// 011 FysioManager: the phone list export through the example host and the fake FysioManager API.
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test serves Data() through a FakeApi and runs TDatasourceFysioManager with the shared
    /// settings, unless it tests bad ones.
    /// </summary>
    public class FysioManagerTests
    {
        /// <summary>
        /// The trailing slash on Domain is dropped: the expected links put the domain straight
        /// before the host suffix.
        /// </summary>
        private static readonly object Settings = new { Username = "fm", Password = "secret", Domain = "praktijk/" };

        private static object Data()
        {
            // Twelve patients with one number each, "02001" to "020012", and identifiers 101 to
            // 112.
            var vMany = Enumerable.Range(1, 12).Select(i => new { name = "Patient " + i, phones = new[] { "0200" + i }, identifier = (100 + i).ToString() });
            // Edge cases are served first: a repeated and an empty number, an empty identifier,
            // and no numbers at all.
            var vOdd = new[]
            {
                new { name = "Jansen, Bart", phones = new[] { "0101", "", "0101", "0602" }, identifier = "7" },
                new { name = "No Id", phones = new[] { "0303" }, identifier = "" },
                new { name = "No Phone", phones = new string[0], identifier = "8" }
            };
            return new { fysiomanager = new { clients = new[] { new { username = "fm", password = "secret" } }, patients = vOdd.Concat(vMany) } };
        }

        [Fact]
        public void FullImportGivesEveryDistinctNumberWithLinksFromTheDomain()
        {
            using (new FakeApi(Data()))
            {
                // With --guid the run is a full import; the preview test below runs without it and
                // stops at ten rows.
                var vRun = new HostRun("TDatasourceFysioManager", Settings, "--guid", "g1");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "DisplayName", "PopUpUri", "Identifier", "PopUpUriAgenda" }, vRun.Fields);
                // Worked count: the first patient gives 0101 and 0602, with the repeat and the
                // empty number dropped. The patients without identifier or numbers give none, and
                // the twelve give one each: 2 + 12 = 14.
                Assert.Equal(14, vRun.Rows.Count);
                Assert.Equal(new[] { "0101", "Jansen, Bart", "https://praktijk.fysiomanager.nl/app/redirect/patient-kaart/l/7", "7", "https://praktijk.fysiomanager.nl/app/redirect/patient-agenda/l/7" }, vRun.Rows[0]);
                Assert.Equal("0602", vRun.Rows[1][0]);
                Assert.Equal(new[] { "02001", "Patient 1" }, vRun.Rows[2].Take(2));
                Assert.Equal("112", vRun.Rows[13][3]);
            }
        }

        [Fact]
        public void PreviewStopsAtTheRequestSize()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceFysioManager", Settings);

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(10, vRun.Rows.Count);
                // Rows 0 and 1 are the first patient, so index 9 is the eighth of the twelve,
                // "02008".
                Assert.Equal("02008", vRun.Rows[9][0]);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceFysioManager", new { Username = "fm", Password = "wrong", Domain = "praktijk" }).AssertError("Invalid username or password");
                new HostRun("TDatasourceFysioManager", new { Password = "secret", Domain = "praktijk" }).AssertError("No username found");
                new HostRun("TDatasourceFysioManager", new { Username = "fm", Domain = "praktijk" }).AssertError("No password found");
                // Each of the three settings is required, and each missing one has its own
                // message.
                new HostRun("TDatasourceFysioManager", new { Username = "fm", Password = "secret" }).AssertError("No domain found");
            }
        }
    }
}
