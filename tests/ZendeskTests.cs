// 010 Zendesk: users and organisations through the example host and the fake Zendesk API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class ZendeskTests
    {
        private const string cZendesk = "BELMEVIODatasourceZendesk.TDatasourceZendesk";

        private static object Data()
        {
            var vOrganizations = Enumerable.Range(1, 120).Select(i => new { id = 5000L + i, name = "Org " + i });
            // Every tenth user has no phone and every seventh no organisation; otherwise user i
            // belongs to organisation 5000 + i % 120 + 1, so user 229 gets 5110, "Org 110".
            var vUsers = Enumerable.Range(1, 230).Select(i => new { id = 900000000000L + i, name = "User " + i, email = "u" + i + "@acme.example", phone = i % 10 == 0 ? null : "+3120" + i.ToString("D6"), organization_id = i % 7 == 0 ? (long?)null : 5000L + i % 120 + 1 });
            return new
            {
                zendesk = new
                {
                    subdomain = "acme",
                    agents = new[] { new { email = "agent@acme.example", password = "secret", api_token = "key" } },
                    organizations = vOrganizations,
                    users = vUsers
                }
            };
        }

        [Fact]
        public void ImportGivesUsersWithAPhoneAndTheirOrganisationOnlyWithAGuid()
        {
            using (new FakeApi(Data()))
            {
                // An API key together with --guid makes an import, which also reads the
                // organisations.
                var vImport = new HostRun(cZendesk, new { Url = "acme", UserName = "agent@acme.example", ApiKey = "key" }, "--guid", "g");

                Assert.Equal(0, vImport.ExitCode);
                Assert.Equal(new[] { "Identifier", "PhoneNumber", "DisplayName", "Organization", "Email", "PopUpUri", "PhoneLabel", "Type" }, vImport.Fields);
                // 230 users less the 23 whose number is divisible by 10 leaves 207 rows.
                Assert.Equal(207, vImport.Rows.Count);
                // User 230 has no phone, so user 229 is last; its pop-up link uses the agent users
                // path.
                Assert.Equal(new[] { "900000000229", "+3120000229", "User 229", "Org 110", "u229@acme.example", "https://acme.zendesk.com/api/v2/agent/users/900000000229/assigned_tickets", "Phone", "User" }, vImport.Rows.Last());
                // User 7 is a multiple of 7 and has no organisation, so the field is empty.
                Assert.Equal("", vImport.Records.Single(r => r["Identifier"] == "900000000007")["Organization"]);

                // A full URL with capitals and a path, and a password in place of the API key, are
                // expected to reach the same subdomain.
                var vPreview = new HostRun(cZendesk, new { Url = "https://ACME.zendesk.com/agent", UserName = "agent@acme.example", Password = "secret" });
                Assert.Equal(0, vPreview.ExitCode);
                Assert.Equal(207, vPreview.Rows.Count);
                // Without --guid no organisations are read, so every row has an empty
                // Organization.
                Assert.All(vPreview.Records, r => Assert.Equal("", r["Organization"]));
            }
        }

        [Fact]
        public void BadCredentialsAndSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // With --guid the organisations are queried first, so bad credentials fail there;
                // without it the users query fails first.
                new HostRun(cZendesk, new { Url = "acme", UserName = "agent@acme.example", Password = "wrong" }, "--guid", "g").AssertError("Error querying organizations: Invalid Zendesk credentials");
                // The API token given as a password is rejected.
                new HostRun(cZendesk, new { Url = "acme", UserName = "agent@acme.example", Password = "key" }).AssertError("Error querying users: Invalid Zendesk credentials");
                new HostRun(cZendesk, "null").AssertError("Invalid Zendesk settings.");
                // Missing settings come out as argument errors that name the parameter.
                Assert.Contains("Parameter name: Url", new HostRun(cZendesk, new { UserName = "a", Password = "b" }).Errors);
                Assert.Contains("Parameter name: UserName", new HostRun(cZendesk, new { Url = "acme", Password = "b" }).Errors);
                Assert.Contains("Parameter name: Password/ApiKey", new HostRun(cZendesk, new { Url = "acme", UserName = "a" }).Errors);
            }
        }
    }
}
