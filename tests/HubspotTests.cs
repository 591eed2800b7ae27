// 019_DrateDor: HubSpot companies and contacts with their latest deals, through the example host and the fake HubSpot API.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test keeps the plug-in's stored state in a TempRegistry of its own, serves Data()
    /// through a FakeApi and runs TDatasourceHubspot. Runs that share a --guid value see the same
    /// stored state.
    /// </summary>
    public class HubspotTests
    {
        private const string cHost = "TDatasourceHubspot";

        /// <summary>
        /// Mono's file registry in a temp folder while a test runs. Mono reads MONO_REGISTRY_PATH once
        /// a process, so the folder is one per process and each test uses a guid of its own.
        /// </summary>
        private sealed class TempRegistry : IDisposable
        {
            /// <summary>
            /// Kept so Dispose can put back whatever value the process had before.
            /// </summary>
            private readonly string mOld = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            /// <summary>
            /// The process id in the name gives each test process its own folder under the temp
            /// path.
            /// </summary>
            private readonly string mPath = Path.Combine(Path.GetTempPath(), "HubspotTests-" + Process.GetCurrentProcess().Id);

            public TempRegistry() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", mPath);

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", mOld);
                // Deleting the folder recursively drops what the runs stored, so the next test
                // starts without it.
                if (Directory.Exists(mPath)) Directory.Delete(mPath, true);
            }
        }

        /// <summary>
        /// A fresh guid per run means no stored state from an earlier run in the same process is
        /// found.
        /// </summary>
        private static string Guid() => System.Guid.NewGuid().ToString();

        /// <summary>
        /// DatasourceVersion "3" selects the field set most tests check; the older set is tested
        /// with "1".
        /// </summary>
        private static object Settings(string aRefreshToken, string aAccessToken = null) => new { RefreshToken = aRefreshToken, AccessToken = aAccessToken, DatasourceVersion = "3" };

        /// <summary>
        /// The deal's id and name are the same, so the LatestDeal column shows that one value
        /// either way.
        /// </summary>
        private static object Deal(string aName, string aUpdated, string[] aContacts, string[] aCompanies) =>
            new { id = aName, updatedAt = aUpdated, properties = new { dealname = aName }, contacts = aContacts, companies = aCompanies };

        /// <summary>
        /// aRequestsPerToken caps the requests one access token serves, and aFillers adds contacts
        /// from 1000 upward with one phone each. Company 203 has no phone, 201 a null type and 202
        /// type VENDOR. Contact 101 has an empty company and associated company 203, and contact
        /// 102 has equal phone and mobile. Deal "new" links 101 and 201, and "old" links both
        /// contacts and both companies. So 201 and 101 get "new", and 202 and 102 get "old".
        /// </summary>
        private static object Data(string[] aRefreshTokens, int? aRequestsPerToken = null, int aFillers = 150) => new
        {
            hubspot = new
            {
                refresh_tokens = aRefreshTokens,
                requests_per_access_token = aRequestsPerToken,
                account = new { portalId = 7, uiDomain = "app.hubspot.com" },
                companies = new object[]
                {
                    new { id = "201", properties = new { name = "Acme", phone = "+3120", city = "Gent", type = (string)null } },
                    new { id = "202", properties = new { name = "Beta", phone = "+3210", city = "", type = "VENDOR" } },
                    new { id = "203", properties = new { name = "NoPhone", phone = "", city = "", type = "" } }
                },
                contacts = new object[]
                {
                    new { id = "101", properties = new { firstname = "Anna", lastname = "Smit", phone = "+3161", mobilephone = "+3162", company = "", associatedcompanyid = "203" } },
                    new { id = "102", properties = new { firstname = "Bart", lastname = "Bos", phone = "+3163", mobilephone = "+3163", company = "Own", associatedcompanyid = "201" } }
                }.Concat(Enumerable.Range(1000, aFillers).Select(i => new { id = i.ToString(), properties = new { firstname = "F", lastname = i.ToString(), phone = "+31" + i } })),
                // The deals that count come after a first page of others, the later one first.
                deals = Enumerable.Range(1, 100).Select(i => Deal("other" + i, "2024-01-01T00:00:00.000Z", new string[0], new string[0]))
                    .Concat(new[]
                    {
                        Deal("new", "2024-06-01T10:00:00.000Z", new[] { "101" }, new[] { "201" }),
                        Deal("old", "2024-05-01T10:00:00.000Z", new[] { "101", "102" }, new[] { "201", "202" })
                    })
            }
        };

        [Fact]
        public void FullImportReadsTheDealsFirstAndGivesEachRowItsLatestDeal()
        {
            using (new TempRegistry())
            using (new FakeApi(Data(new[] { "known" })))
            {
                var vRun = new HostRun(cHost, Settings("known"), "--guid", Guid(), "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "DisplayName", "Organization", "Email", "Street", "City", "Country", "PopUpUri", "LatestDeal", "JobTitle", "Type", "ID" }, vRun.Fields);
                // Worked count: companies 201 and 202 (203 has no phone), two numbers of contact
                // 101, one row for contact 102 whose numbers match, and 150 fillers.
                Assert.Equal(2 + 3 + 150, vRun.Rows.Count);
                // A company with a null type is expected as "Company", and its latest deal is
                // "new", the later of its two.
                Assert.Equal(new[] { "+3120", "Acme", "", "", "", "Gent", "", "https://app.hubspot.com/contacts/7/company/201", "new", "", "Company", "201" }, vRun.Rows[0]);
                // Records[1] is company 202, whose own type VENDOR is kept and whose only deal is
                // "old".
                Assert.Equal(new[] { "202", "VENDOR", "old" }, new[] { vRun.Records[1]["ID"], vRun.Records[1]["Type"], vRun.Records[1]["LatestDeal"] });
                var vAnna = vRun.Records.Where(r => r["ID"] == "101").ToList();
                Assert.Equal(new[] { "+3161", "+3162" }, vAnna.Select(r => r["Phone"]));
                // Contact 101's company is empty, so Organization comes from associated company
                // 203's name, even though that company gives no row.
                Assert.All(vAnna, r => Assert.Equal(new[] { "Anna Smit", "NoPhone", "new", "Contact" }, new[] { r["DisplayName"], r["Organization"], r["LatestDeal"], r["Type"] }));
                // Contact 102's own company field is used, and its only deal is "old".
                Assert.Equal(new[] { "+3163", "Own", "old" }, vRun.Records.Where(r => r["ID"] == "102").Select(r => new[] { r["Phone"], r["Organization"], r["LatestDeal"] }).Single());
                // The last filler, 1000 + 149, ends the rows.
                Assert.Equal("1149", vRun.Records.Last()["ID"]);

                var vSettings = vRun.Info("ActiveSettings");
                Assert.Equal("hubspot-access-1", (string)vSettings["AccessToken"]);
                // The run's first access token is expected, with its lifetime of 3600 seconds.
                Assert.Equal(3600, (int)vSettings["AccessTokenExpiresIn"]);
            }
        }

        [Fact]
        public void PreviewSearchesTheLatestDealOfTheFirstCompanyAndContactOnly()
        {
            using (new TempRegistry())
            using (new FakeApi(Data(new[] { "known" }, aFillers: 0)))
            {
                // Without --guid the run is a preview.
                var vRun = new HostRun(cHost, Settings("known"));

                Assert.Equal(0, vRun.ExitCode);
                // Only the first company, 201, and the first contact, 101 (both rows), get a
                // latest deal; 202 and 102 have one but show it empty.
                Assert.Equal(new[] { "201:new", "202:", "101:new", "101:new", "102:" }, vRun.Records.Select(r => r["ID"] + ":" + r["LatestDeal"]));
            }
        }

        [Fact]
        public void AnOlderVersionGivesItsOwnFieldsWithARowPerNumber()
        {
            using (new TempRegistry())
            using (new FakeApi(Data(new[] { "known" }, aFillers: 0)))
            {
                var vRun = new HostRun(cHost, new { RefreshToken = "known", DatasourceVersion = "1" }, "--guid", Guid());

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "ID", "DisplayName", "Phone", "TelephoneNumberType", "Type", "PopUpUri" }, vRun.Fields);
                Assert.Equal(new[] { "201", "Acme", "+3120", "phone", "Company", "https://app.hubspot.com/contacts/7/company/201" }, vRun.Rows[0]);
                // Version 1 gives one row per number, with TelephoneNumberType naming the source
                // property. Rows 0 and 1 are the companies and row 2 is contact 101's phone, so
                // index 3 is its mobilephone.
                Assert.Equal(new[] { "101", "Anna Smit", "+3162", "mobilephone", "Contact" }, vRun.Rows[3].Take(5));
            }
        }

        [Fact]
        public void ASecondImportRefreshesFromTheStoredRotatedTokenUnlessTheSettingsBringANewOne()
        {
            // One guid for the three runs whose stored state is shared; the TempRegistry spans all
            // three servers, so that state outlives each one.
            string vGuid = Guid();
            using (new TempRegistry())
            {
                using (new FakeApi(Data(new[] { "first" }, aFillers: 0)))
                {
                    // This first refresh with "first" hands out hubspot-refresh-1, which the
                    // plug-in stores under vGuid.
                    Assert.Equal(0, new HostRun(cHost, Settings("first"), "--guid", vGuid).ExitCode);
                }
                // A service that knows only the token handed out above (its first): "first" is revoked.
                using (new FakeApi(Data(new[] { "hubspot-refresh-1" }, aFillers: 0)))
                {
                    // The settings still say "first", yet the run succeeds with its 5 rows (2
                    // companies, 2 numbers of 101, 1 of 102) by using the stored token.
                    Assert.Equal(5, new HostRun(cHost, Settings("first"), "--guid", vGuid).Rows.Count);
                    // A fresh guid has nothing stored, so "first" itself is sent and refused.
                    new HostRun(cHost, Settings("first"), "--guid", Guid()).AssertError("{\"status\":\"BAD_REFRESH_TOKEN\"");
                }
                using (new FakeApi(Data(new[] { "second" }, aFillers: 0)))
                {
                    // A refresh token in the settings that differs from the first one is used
                    // instead of the stored token, and the service that knows only "second"
                    // accepts it.
                    Assert.Equal(5, new HostRun(cHost, Settings("second"), "--guid", vGuid).Rows.Count);
                }
            }
        }

        [Fact]
        public void AnAccessTokenThatExpiresDuringTheImportIsRefreshedOnceAndTheRequestSentAgain()
        {
            using (new TempRegistry())
            using (new FakeApi(Data(new[] { "known" }, aRequestsPerToken: 4)))
            {
                // Account, two pages of deals and the companies use up the first token; the contacts need a second.
                var vRun = new HostRun(cHost, Settings("known"), "--guid", Guid(), "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(2 + 3 + 150, vRun.Rows.Count);
                // Exactly one renewal is expected for the whole import, and the rows still match
                // the first test, so the refused request was sent again.
                Assert.Single(Regex.Matches(vRun.Errors, "Attempting to retrieve new token"));
                Assert.Equal("hubspot-access-2", (string)vRun.Info("ActiveSettings")["AccessToken"]);

                // An access token from the settings comes without a refresh token: it can't be renewed.
                new HostRun(cHost, Settings("known", "hubspot-access-2"), "--guid", Guid())
                    .AssertError("Error querying Companies: Failed to retrieve new token.");
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new TempRegistry())
            using (new FakeApi(Data(new[] { "known" }, aFillers: 0)))
            {
                // An access token alone is not enough; RefreshToken is required.
                new HostRun(cHost, new { AccessToken = "x", DatasourceVersion = "3" }).AssertError("Missing setting RefreshToken");
                // The settings file holds the JSON literal null.
                new HostRun(cHost, "null").AssertError("Invalid Hubspot settings");
                // The service's JSON error body is passed through into the message.
                new HostRun(cHost, Settings("unknown")).AssertError("{\"status\":\"BAD_REFRESH_TOKEN\",\"message\":\"missing or unknown refresh token\"}");
            }
        }
    }
}
