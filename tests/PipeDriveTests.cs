// 013 PipeDrive: persons with their latest deal and lead, then users, through the example host and the fake Pipedrive API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class PipeDriveTests
    {
        private static object Data()
        {
            // 1001 leads of person 2, the newest one last, so it only comes with the second page.
            var vLeads = Enumerable.Range(0, 1001).Select(i => new { id = "lead-" + i, person_id = (int?)2, update_time = "2024-03-01T10:00:00.000Z" }).ToList();
            // The list element is replaced with an object of the same shape, so it stays the same
            // anonymous type. ToList is what allows the index assignment.
            vLeads[1000] = new { id = "lead-newest", person_id = (int?)2, update_time = "2024-03-02T10:00:00.000Z" };
            // Person 1 has a repeated number and two deals, person 2 owns all 1001 leads, and
            // person 3 has only a blank number. Deal 73 has no person, and user 9002 has no phone.
            // Deal times use a space-separated form, while lead times use ISO 8601 with a trailing
            // Z.
            return new
            {
                pipedrive = new
                {
                    company = "acme",
                    api_tokens = new[] { "token" },
                    persons = new object[]
                    {
                        new { id = 1, first_name = "Lena", last_name = "Fischer", phone = new[] { new { value = "+491" }, new { value = "+492" }, new { value = "+491" } }, primary_email = "lena@fischer.example", org_name = "Fischer GmbH", postal_address_route = "Hauptstrasse 1", postal_address_sublocality = "Mitte", postal_address_country = "Germany" },
                        new { id = 2, first_name = "Max", last_name = "", phone = new[] { new { value = "+493" } } },
                        new { id = 3, first_name = "No", last_name = "Phone", phone = new[] { new { value = "" } } }
                    },
                    deals = new object[]
                    {
                        new { id = 71, person_id = (int?)1, update_time = "2024-02-20 15:30:00" },
                        new { id = 72, person_id = (int?)1, update_time = "2024-01-10 09:00:00" },
                        new { id = 73, person_id = (int?)null, update_time = "2024-03-01 12:00:00" }
                    },
                    leads = vLeads,
                    users = new object[] { new { id = 9001, name = "Sales Desk", email = "sales@acme.example", phone = "+4930" }, new { id = 9002, name = "No Phone", email = "x@acme.example", phone = (string)null } }
                }
            };
        }

        [Fact]
        public void ImportGivesPersonsWithTheirLatestDealAndLeadThenUsers()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourcePipeDrive", new { Url = "acme", ApiToken = "token" }, "--guid", "g1");

                Assert.Equal(0, vRun.ExitCode);
                // The deal and lead links follow PopUpUri, and ID and Type come last.
                Assert.Equal(new[] { "Phone", "DisplayName", "Organization", "Email", "Address", "City", "Country", "PopUpUri", "LastDealPopUpUri", "LastLeadPopUpUri", "ID", "Type" }, vRun.Fields);
                // Only the Field lines for ID and Type end with AlwaysEnabled.
                Assert.Equal(new[] { "ID", "Type" }, vRun.Lines.Where(l => l.Last() == "AlwaysEnabled").Select(l => l[1]));
                // Person 1 gives two rows, since its repeated number is dropped, and deal 71 beats
                // deal 72 on update time. Person 2, with an empty last name, shows just the first
                // name with no trailing space, has no deal link and gets the newest lead. Person 3
                // and user 9002 give no rows. The single user row comes after the persons, with
                // its own link form and Type User.
                Assert.Equal(new[]
                {
                    "+491|Lena Fischer|Fischer GmbH|lena@fischer.example|Hauptstrasse 1|Mitte|Germany|https://acme.pipedrive.com/person/1|https://acme.pipedrive.com/deal/71||1|Person",
                    "+492|Lena Fischer|Fischer GmbH|lena@fischer.example|Hauptstrasse 1|Mitte|Germany|https://acme.pipedrive.com/person/1|https://acme.pipedrive.com/deal/71||1|Person",
                    "+493|Max||||||https://acme.pipedrive.com/person/2||https://acme.pipedrive.com/leads/inbox/lead-newest|2|Person",
                    "+4930|Sales Desk||sales@acme.example||||https://acme.pipedrive.com/users/details/9001|||9001|User"
                }, vRun.Rows.Select(r => string.Join("|", r)));
            }
        }

        [Fact]
        public void PagesThatTheServiceCutsShortAreReadToTheEnd()
        {
            // 600 persons, deals and leads: more than the 500 a page that the service gives at most.
            var vIds = Enumerable.Range(1, 600);
            // Each of the 600 persons has one deal, with id 1000 + i, and one lead, lead-i, both
            // tied to the person by person_id.
            using (new FakeApi(new
            {
                pipedrive = new
                {
                    company = "acme",
                    api_tokens = new[] { "token" },
                    persons = vIds.Select(i => new { id = i, first_name = "P" + i, last_name = "", phone = new[] { new { value = "+49" + i } } }),
                    deals = vIds.Select(i => new { id = 1000 + i, person_id = (int?)i, update_time = "2024-01-01 10:00:00" }),
                    leads = vIds.Select(i => new { id = "lead-" + i, person_id = (int?)i, update_time = "2024-03-01T10:00:00.000Z" }),
                    users = new object[0]
                }
            }))
            {
                var vRun = new HostRun("TDatasourcePipeDrive", new { Url = "acme", ApiToken = "token" }, "--guid", "g1");

                Assert.Equal(0, vRun.ExitCode);
                // Six hundred rows show that every person was read past the service's page limit.
                Assert.Equal(600, vRun.Rows.Count);
                var vLast = vRun.Records.Single(r => r["ID"] == "600");
                // Person 600 comes last yet still gets deal 1600 and lead-600, so deals and leads
                // were also read to the end.
                Assert.Equal(new[] { "+49600", "https://acme.pipedrive.com/deal/1600", "https://acme.pipedrive.com/leads/inbox/lead-600" }, new[] { vLast["Phone"], vLast["LastDealPopUpUri"], vLast["LastLeadPopUpUri"] });
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // A wrong token fails the person query with a 401 message that goes on to quote
                // the server's JSON response.
                new HostRun("TDatasourcePipeDrive", new { Url = "acme", ApiToken = "wrong" }).AssertError("Error querying persons: returned 401-Unauthorized. The provided API key or the URL is invalid - Server response: {");
                new HostRun("TDatasourcePipeDrive", new { ApiToken = "token" }).AssertError("Missing setting Url");
                new HostRun("TDatasourcePipeDrive", new { Url = "acme" }).AssertError("Missing setting ApiToken");
                // The literal "null" gives no settings object and its own message.
                new HostRun("TDatasourcePipeDrive", "null").AssertError("Invalid settings");
            }
        }
    }
}
