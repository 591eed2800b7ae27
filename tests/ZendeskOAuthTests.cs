// 020_BELMEVIODatasourceZendeskOAuth: Zendesk users signed in with OAuth, through the example host and the fake Zendesk API.
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class ZendeskOAuthTests
    {
        private const string cHost = "BELMEVIODatasourceZendeskOAuth.TDatasourceZendesk";

        /// <summary>
        /// The trailing slash in InstanceUrl is expected to be dropped from ApiBaseDomain and from
        /// the pop-up links.
        /// </summary>
        private static object Settings(string aRefreshToken) => new { InstanceUrl = "acme.zendesk.com/", RefreshToken = aRefreshToken };

        // The plug-in keeps the organisations it loads for the whole process: each test has ids of its own.
        private static object Data(int aOrganization) => new
        {
            zendesk_oauth = new
            {
                refresh_tokens = new[] { "known" },
                organizations = Enumerable.Range(1, 150).Select(i => new { id = aOrganization + i, name = "Org " + i }),
                users = new object[]
                {
                    new { id = 1, name = "Anna", email = "anna@x.example", phone = " +3161 ", organization_id = (int?)aOrganization + 150 },
                    new { id = 2, name = "No Phone", email = "", phone = "", organization_id = (int?)null }
                }.Concat(Enumerable.Range(100, 150).Select(i => new { id = i, name = (string)null, email = (string)null, phone = "+31" + i, organization_id = (int?)null }))
            }
        };

        /// <summary>
        /// Organisation ids run from aOrganization + 1 to aOrganization + 150, so Anna's
        /// organisation is Org 150; No Phone has an empty phone, and users 100 to 249 have phones
        /// but null names and emails.
        /// </summary>
        [Fact]
        public void ImportLoadsTheOrganisationsFirstAndGivesEachUserWithAPhoneARow()
        {
            using (new FakeApi(Data(10000)))
            {
                // --guid marks the run as an import, which loads the organisations; without it the
                // run is a preview.
                var vRun = new HostRun(cHost, Settings("known"), "--guid", "g", "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "ID", "Phone", "DisplayName", "Organization", "Email", "PopUpUri", "PhoneLabel", "Type" }, vRun.Fields);
                // Anna plus the 150 users numbered 100 to 249; the user with an empty phone gives
                // no row.
                Assert.Equal(1 + 150, vRun.Rows.Count);
                // Anna's phone is trimmed, and her organisation name is found through
                // organization_id.
                Assert.Equal(new[] { "1", "+3161", "Anna", "Org 150", "anna@x.example", "https://acme.zendesk.com/1/assigned_tickets", "Phone", "User" }, vRun.Rows[0]);
                // Null name and email come out as empty strings, and user 249 is the last row.
                Assert.Equal(new[] { "249", "+31249", "", "", "", "https://acme.zendesk.com/249/assigned_tickets", "Phone", "User" }, vRun.Rows.Last());

                var vSettings = vRun.Info("ActiveSettings");
                // The access token handed out for the known refresh token is reported with an
                // expiry about an hour ahead.
                Assert.Equal("zendesk-access-1", (string)vSettings["AccessToken"]);
                Assert.Equal("https://acme.zendesk.com", (string)vSettings["ApiBaseDomain"]);
                Assert.InRange((DateTime)vSettings["ExpireAt"], DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
            }
        }

        [Fact]
        public void PreviewLoadsNoOrganisations()
        {
            using (new FakeApi(Data(20000)))
            {
                var vRun = new HostRun(cHost, Settings("known"));

                Assert.Equal(0, vRun.ExitCode);
                // Without --guid the organisation column stays empty, even for Anna.
                Assert.Equal(new[] { "1", "+3161", "Anna", "" }, vRun.Rows[0].Take(4));
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data(30000)))
            {
                // Each missing setting gives its own message.
                new HostRun(cHost, new { RefreshToken = "known" }).AssertError("Missing setting instance URL");
                new HostRun(cHost, new { InstanceUrl = "acme.zendesk.com" }).AssertError("Missing setting refresh token");
                // The underscore makes the subdomain invalid, and the message shows the URL with
                // https added.
                new HostRun(cHost, new { InstanceUrl = "acme_help.zendesk.com", RefreshToken = "known" })
                    .AssertError("Invalid Zendesk instance URL: https://acme_help.zendesk.com. Invalid Zendesk subdomain: 'acme_help'");
                var vUnknown = new HostRun(cHost, Settings("unknown"));
                // The refresh failure is logged to Errors, and the user query then fails with a
                // 401.
                vUnknown.AssertError("Error querying users: Zendesk returned 401-Unauthorized. The provided access token is invalid - Server response: {\"error\":\"invalid_token\"");
                Assert.Contains("Zendesk refreshing token failed", vUnknown.Errors);
            }
        }
    }
}
