// 014 LawVu: users through the example host and the fake LawVu API, live and sandbox.
using System;
using Xunit;

namespace Tests
{
    public class LawVuTests
    {
        /// <summary>
        /// The live tenant holds four users that cover the phone cases. The nested sandbox block
        /// has its own refresh token and user, so each token belongs to one environment.
        /// </summary>
        private static object Data() => new
        {
            lawvu = new
            {
                refresh_tokens = new[] { "live" },
                users = new object[]
                {
                    new { id = "u-1", userFullName = "Grace Hopper", organisationName = "Legal Ops", email = "grace@legalops.example", directPhone = "+6494", mobilePhone = "+6421" },
                    new { id = "u-2", userFullName = "Alan Turing", directPhone = "+6495", mobilePhone = "+6495" },
                    new { id = "u-3", userFullName = "No Phones", directPhone = (string)null, mobilePhone = " " },
                    new { id = "", userFullName = "No Id", directPhone = "+6496" }
                },
                sandbox = new { refresh_tokens = new[] { "sandbox" }, users = new[] { new { id = "s-1", userFullName = "Demo User", directPhone = "+6490" } } }
            }
        };

        [Fact]
        public void ImportGivesARowPerPhoneMobileFirst()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceLawVu", new { RefreshToken = "live" }, "--guid", "g1", "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "Organization", "Email", "DisplayName", "PopUpUri" }, vRun.Fields);
                // u-1 gives two rows and u-2 one, since its two numbers are equal. u-3, with a
                // null and a blank number, gives none, and so does the user with an empty id: 3
                // rows in all.
                Assert.Equal(3, vRun.Rows.Count);
                // The mobile number comes before the direct one. PopUpUri is built from the live
                // host and the user id.
                Assert.Equal(new[] { "+6421", "u-1", "Legal Ops", "grace@legalops.example", "Grace Hopper", "https://go.lawvu.com/#/people/u-1/details/profile" }, vRun.Rows[0]);
                Assert.Equal(new[] { "+6494", "+6495" }, new[] { vRun.Rows[1][0], vRun.Rows[2][0] });
                // Row 2 belongs to u-2, which has no organisation or email, so both cells are
                // empty strings.
                Assert.Equal(new[] { "", "" }, new[] { vRun.Rows[2][2], vRun.Rows[2][3] });

                var vSettings = vRun.Info("ActiveSettings");
                Assert.StartsWith("lawvu-access-", (string)vSettings["AccessToken"]);
                // Token expiry is checked against a window of roughly one hour from now, with
                // slack for the time the run takes.
                Assert.InRange((DateTime)vSettings["TokenExpiresAt"], DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
            }
        }

        [Fact]
        public void SandboxSettingUsesTheSandboxHosts()
        {
            using (new FakeApi(Data()))
            {
                // SandboxEnvironment sends both the token refresh and the user query to the
                // sandbox hosts. The last test shows the same token is refused when this flag is
                // absent.
                var vRun = new HostRun("TDatasourceLawVu", new { RefreshToken = "sandbox", SandboxEnvironment = true });

                Assert.Equal(0, vRun.ExitCode);
                // The single sandbox user gives a single row, whose PopUpUri uses the demo host.
                Assert.Equal(new[] { new[] { "+6490", "s-1", "", "", "Demo User", "https://demo.lawvu.com/#/people/s-1/details/profile" } }, vRun.Rows);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceLawVu", new { AccessToken = "x" }).AssertError("Missing setting refresh token");
                // The literal "null" yields no settings object at all, which gets its own message
                // instead of a missing-setting one.
                new HostRun("TDatasourceLawVu", "null").AssertError("Invalid LawVu Datasource settings");
                var vUnknown = new HostRun("TDatasourceLawVu", new { RefreshToken = "sandbox" });
                // Sending the sandbox token to the live host fails. The token error reaches the
                // host, and the refresh failure is also logged.
                vUnknown.AssertError("Failed to retrieve the token, Please check your settings. Error:");
                Assert.Contains("LawVu refreshing token failed", vUnknown.Errors);
            }
        }
    }
}
