// 016 Autoflex: contacts with their plates through the example host and the fake Autoflex API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class AutoflexTests
    {
        /// <summary>
        /// A fixed GUID passed with --guid. The run without it is treated as a preview and stops
        /// early.
        /// </summary>
        private const string cGuid = "4a7e0b8c-1f2d-4c3b-9a5e-016000000001";

        /// <summary>
        /// Builds one communication entry from a communication type id and its value.
        /// </summary>
        private static object Comm(string aType, string aValue) => new { type = aType, value = aValue };

        /// <summary>
        /// page_size 2 splits the five contacts into pages of two, two and one. In the expected
        /// rows, types 1 and 2 become phone rows, type 3 supplies the email and type 4 adds
        /// nothing. Plate v3 is blank and v9 does not exist. The tester account has test set.
        /// </summary>
        private static object Data()
        {
            return new
            {
                autoflex = new
                {
                    page_size = 2,
                    accounts = new object[] { new { username = "garage", password = "secret" }, new { username = "tester", password = "secret", test = true } },
                    communication_types = new object[]
                    {
                        new { contact_communication_type_id = "1", contact_communication_category = 1 },
                        new { contact_communication_type_id = "2", contact_communication_category = 2 },
                        new { contact_communication_type_id = "3", contact_communication_category = 4 },
                        new { contact_communication_type_id = "4", contact_communication_category = 3 }
                    },
                    vehicles = new[] { new { vehicle_id = "v1", formatted_license_plate = "1-ABC-123" }, new { vehicle_id = "v2", formatted_license_plate = "2-DEF-456" }, new { vehicle_id = "v3", formatted_license_plate = " " } },
                    contacts = new object[]
                    {
                        new { contact_id = "101", firstname = "Jan", middlename = " ", lastname = "Mertens", company_name = "Transport", address = "Stationsstraat", city = "Leuven", vehicle_ids = new[] { "v1", "v2" },
                              communications = new[] { Comm("3", "jan@mertens.example"), Comm("1", "+3216123456"), Comm("3", "other@mertens.example"), Comm("2", "+32478111222"), Comm("1", "+3216123456"), Comm("4", "www.mertens.example") } },
                        new { contact_id = "104", firstname = "Koen", vehicle_ids = new[] { "v2" }, communications = new[] { Comm("2", "+32499333444") } },
                        new { contact_id = "102", firstname = "No", lastname = "Phones", vehicle_ids = new string[0], communications = new[] { Comm("3", "no@phones.example") } },
                        new { contact_id = "103", firstname = "No", lastname = "Communications", vehicle_ids = new string[0] },
                        new { contact_id = "105", lastname = "Peeters", vehicle_ids = new[] { "v3", "v9", "v1" }, communications = new[] { Comm("1", "+3232000000") } }
                    }
                }
            };
        }

        [Fact]
        public void FullImportLoadsEveryPlateFirstAndGivesARowPerPhone()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceAutoflex", new { Username = "garage", Password = "secret" }, "--guid", cGuid, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                // LicensePlates comes last, after PopUpUri.
                Assert.Equal(new[] { "Phone", "DisplayName", "ID", "Organization", "City", "Address", "Email", "PopUpUri", "LicensePlates" }, vRun.Fields);
                // Contact 101 gets one row per distinct phone: +3216123456 appears twice but
                // yields one row, and the mobile yields another. The first email is used and the
                // blank middle name drops out. Contact 102 has only an email and 103 has no
                // communications, so neither gets a row. Contact 105 lists v3, v9 and v1, but only
                // v1 has a plate to show.
                Assert.Equal(new[]
                {
                    new[] { "+3216123456", "Jan Mertens", "101", "Transport", "Leuven", "Stationsstraat", "jan@mertens.example", "", "1-ABC-123 / 2-DEF-456" },
                    new[] { "+32478111222", "Jan Mertens", "101", "Transport", "Leuven", "Stationsstraat", "jan@mertens.example", "", "1-ABC-123 / 2-DEF-456" },
                    new[] { "+32499333444", "Koen", "104", "", "", "", "", "", "2-DEF-456" },
                    new[] { "+3232000000", "Peeters", "105", "", "", "", "", "", "1-ABC-123" }
                }, vRun.Rows);

                var vSettings = vRun.Info("ActiveSettings");
                // The token comes from the sign-in with the garage account.
                Assert.StartsWith("autoflex-token-", (string)vSettings["Token"]);
                // Without TestEnvironment the production host is kept in the settings.
                Assert.Equal("https://api.autoflex10.eu/v2", (string)vSettings["ApiBaseDomain"]);
            }
        }

        [Fact]
        public void PreviewLooksUpPlatesAndStopsAfterTheFirstPageWithRows()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceAutoflex", new { Username = "garage", Password = "secret" });

                Assert.Equal(0, vRun.ExitCode);
                // The first page holds 101 and 104. It already yields rows, so the preview stops
                // there with three records: two for 101 and one for 104.
                Assert.Equal(new[] { "101", "101", "104" }, vRun.Records.Select(r => r["ID"]));
                // Plates are looked up even in a preview and are joined with " / ".
                Assert.Equal("1-ABC-123 / 2-DEF-456", vRun.Records[0]["LicensePlates"]);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // A wrong password fails at the token request, before any contact is read.
                new HostRun("TDatasourceAutoflex", new { Username = "garage", Password = "wrong" }).AssertError("Failed to retrieve the token, Please check your settings. Error:");
                new HostRun("TDatasourceAutoflex", new { Password = "secret" }).AssertError("Missing setting: username");
                // A password of only whitespace counts as missing.
                new HostRun("TDatasourceAutoflex", new { Username = "garage", Password = " " }).AssertError("Missing setting: password");
                new HostRun("TDatasourceAutoflex", "null").AssertError("Invalid Autoflex Datasource settings");
            }
        }

        [Fact]
        public void TestEnvironmentLogsInOnTheTestHost()
        {
            using (new FakeApi(Data()))
            {
                // With TestEnvironment the tester account signs in on the .work host. Without
                // --guid this is a preview, so it gives the same three rows as the preview above.
                var vRun = new HostRun("TDatasourceAutoflex", new { Username = "tester", Password = "secret", TestEnvironment = true }, "--info", "ActiveSettings");
                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal("https://api.autoflex10.work/v2", (string)vRun.Info("ActiveSettings")["ApiBaseDomain"]);
                Assert.Equal(3, vRun.Rows.Count);

                // Without TestEnvironment the same account is refused, because the sign-in then
                // goes to the production host.
                new HostRun("TDatasourceAutoflex", new { Username = "tester", Password = "secret" }).AssertError("Failed to retrieve the token, Please check your settings.");
            }
        }
    }
}
