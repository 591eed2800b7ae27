// 015 AdminPulse: relations and users through the example host and the fake AdminPulse API.
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AdminPulseTests
    {
        /// <summary>
        /// Builds the data that FakeApi serves. The caller supplies the companies, so a test can
        /// pass none, one, or one with an empty id. Every relation except r1 points at company c9,
        /// which no test supplies.
        /// </summary>
        private static object Data(params object[] aCompanies)
        {
            // Two full pages of relations, so paging ends on the empty third page.
            var vRelations = Enumerable.Range(1, 200).Select(i => new
            {
                id = "r" + i,
                companyId = i == 1 ? "c1" : "c9",
                type = (i - 1) % 4,
                displayName = " Relation " + i,
                addressStreet = i == 1 ? "Kerkstraat 1" : null,
                addressStreet2 = i == 1 ? "bus 2" : null,
                phone = i == 2 ? null : "+3291" + i.ToString("D6"),
                mobile = i == 1 ? "+32470000001" : null
            });
            // The only accepted refresh token is "known". User u2 has an empty phone, so only u1
            // should add a user row.
            return new
            {
                adminpulse = new
                {
                    refresh_tokens = new[] { "known" },
                    companies = aCompanies,
                    relations = vRelations,
                    users = new[] { new { id = "u1", name = "Sofie", phone = "+3292000001", email = "sofie@kantoor.example", companyId = "c1" }, new { id = "u2", name = "No Phone", phone = "", email = "", companyId = "c1" } }
                }
            };
        }

        [Fact]
        public void ImportGivesRelationsThenUsersWithTheirCompany()
        {
            // A company with an empty id is passed next to c1, and the import is still expected to
            // end with exit code 0.
            using (new FakeApi(Data(new { id = "c1", name = "Kantoor" }, new { id = "", name = "Nameless" })))
            {
                // --info ActiveSettings asks the host for the settings as they stand after the
                // run, which Info reads back below.
                var vRun = new HostRun("TDatasourceAdminPulse", new { RefreshToken = "known" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                // 201 rows: r1 has a mobile and a phone and gives two, r2 has neither and gives
                // none, the other 198 relations give one each, u1 adds one and u2 adds none.
                Assert.Equal(201, vRun.Rows.Count);
                // The mobile row of r1 comes before its phone row. The display name has lost its
                // leading space, the two street lines are joined with a space, and the pop-up link
                // ends in the relation id.
                Assert.Equal(new[] { "+32470000001", "r1", "Kantoor", "Company", "Relation 1", "", "Kerkstraat 1 bus 2", "", "", "", "https://app.adminpulse.be/#/relations/detail/r1" }, vRun.Rows[0]);
                Assert.Equal(new[] { "+3291000001", "r1" }, vRun.Rows[1].Take(2));
                Assert.DoesNotContain(vRun.Rows, r => r[1] == "r2");
                // Types come from (i - 1) % 4 in Data: r6 has 1, r7 has 2 and r8 has 3. Type 3
                // maps to an empty label, and r1 with 0 shows as Company above.
                Assert.Equal(new[] { "Sole proprietor", "Person", "" }, new[] { "r6", "r7", "r8" }.Select(id => vRun.Records.Single(r => r["ID"] == id)["Type"]));
                // r6 belongs to c9, which is not in the companies list, so its Organization is
                // empty.
                Assert.Equal("", vRun.Records.Single(r => r["ID"] == "r6")["Organization"]);
                Assert.Equal(new[] { "+3292000001", "u1", "Kantoor", "User", "Sofie", "", "", "", "", "sofie@kantoor.example", "https://app.adminpulse.be/#/employees/u1" }, vRun.Rows.Last());

                var vSettings = vRun.Info("ActiveSettings");
                Assert.StartsWith("adminpulse-access-", (string)vSettings["AccessToken"]);
                // The window of 55 to 61 minutes from now leaves room for the run's own duration
                // around an expiry set about an hour ahead.
                Assert.InRange((DateTime)vSettings["ExpireAt"], DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data(new { id = "c1", name = "Kantoor" })))
            {
                // A refresh token of only whitespace counts as missing, even when an access token
                // is present.
                new HostRun("TDatasourceAdminPulse", new { AccessToken = "x", RefreshToken = " " }).AssertError("Missing setting refresh token");
                new HostRun("TDatasourceAdminPulse", "null").AssertError("Invalid Admin Pulse Datasource settings");
                var vUnknown = new HostRun("TDatasourceAdminPulse", new { RefreshToken = "unknown" });
                // An unknown refresh token shows up as a failed companies request, and the refresh
                // failure is also written to Errors.
                vUnknown.AssertError("Admin Pulse get companies failed. Error=");
                Assert.Contains("Admin Pulse refreshing token failed", vUnknown.Errors);
            }
        }

        [Fact]
        public void AnImportNeedsAtLeastOneCompany()
        {
            using (new FakeApi(Data()))
            {
                // With an empty companies list the import stops with this message instead of going
                // on to relations.
                new HostRun("TDatasourceAdminPulse", new { RefreshToken = "known" }).AssertError("Received a null or empty response when retrieving companies. At least one company was expected");
            }
        }
    }
}
