// 004_PriroTix: Jobber clients through the example host and the fake Jobber API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class JobberTests
    {
        /// <summary>
        /// Builds the fake Jobber state from 21 plain clients, three edge-case clients and one
        /// refresh token. Below, a run with "known" succeeds and one with "unknown" fails.
        /// </summary>
        private static object Data()
        {
            // Clients 1 to 21 each get one phone and one property, with the number padded to four
            // digits: client 1 gets "+14165550001" and client 21 "+14165550021". Client 22 is both
            // company and lead, with a repeated number, a blank one and no property. Client 23 is
            // a lead with two numbers and two properties. Client 24 has an empty phone list.
            var vClients = Enumerable.Range(1, 21).Select(i => (object)new
            {
                id = i, name = "Client " + i, email = "c" + i + "@example.com",
                phones = new[] { new { description = "Main", number = "+1416555" + i.ToString("D4") } },
                properties = new[] { new { street = i + " King St", postalCode = "M5H", city = "Toronto", province = "ON", country = "Canada" } }
            }).Concat(new object[]
            {
                new { id = 22, name = "Both", companyName = "Roofing", isCompany = true, isLead = true, phones = new[] { new { description = "A", number = "+1999" }, new { description = "B", number = "+1999" }, new { description = "C", number = " " } } },
                new { id = 23, name = "Lead", isLead = true, phones = new[] { new { description = "A", number = "+1888" }, new { description = "B", number = "+1777" } },
                    properties = new[] { new { street = "First St", postalCode = "1", city = "Ottawa", province = "ON", country = "Canada" }, new { street = "Second St", postalCode = "2", city = "Quebec", province = "QC", country = "Canada" } } },
                new { id = 24, name = "No Phones", phones = new object[0] }
            });
            return new { jobber = new { refresh_tokens = new[] { "known" }, clients = vClients } };
        }

        [Fact]
        public void ImportPagesClientsWithPhonesAndFirstPropertyAddress()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceJobber", new { RefreshToken = "known" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "Type", "DisplayName", "Organization", "Address", "PostalCode", "City", "Country", "Email", "PopUpUri" }, vRun.Fields);
                // The 21 plain clients give one row each. Client 22 gives one, because its
                // repeated number collapses and the blank one is dropped. Client 23 gives two and
                // client 24 none.
                Assert.Equal(21 + 1 + 2, vRun.Rows.Count);
                var vFirst = vRun.Records[0];
                // ID is left out of the compared columns. Organization is empty because plain
                // clients have no company name, and PopUpUri ends in the client id.
                Assert.Equal(new[] { "+14165550001", "Contact", "Client 1", "", "1 King St", "M5H", "Toronto", "Canada", "c1@example.com", "https://secure.getjobber.com/clients/1" },
                    new[] { "Phone", "Type", "DisplayName", "Organization", "Address", "PostalCode", "City", "Country", "Email", "PopUpUri" }.Select(f => vFirst[f]));

                var vBoth = vRun.Records.Single(r => r["DisplayName"] == "Both");
                // A client flagged as both company and lead is typed Company and takes its company
                // name as Organization. Having no property, its Address is empty.
                Assert.Equal(new[] { "+1999", "Company", "Roofing", "" }, new[] { vBoth["Phone"], vBoth["Type"], vBoth["Organization"], vBoth["Address"] });
                var vLead = vRun.Records.Where(r => r["DisplayName"] == "Lead").ToList();
                Assert.Equal(new[] { "+1888", "+1777" }, vLead.Select(r => r["Phone"]));
                // Both rows of client 23 carry its first property, so the second property never
                // reaches a row.
                Assert.All(vLead, r => Assert.Equal(new[] { "Lead", "First St", "Ottawa" }, new[] { r["Type"], r["Address"], r["City"] }));
                Assert.DoesNotContain(vRun.Records, r => r["DisplayName"] == "No Phones");

                // The ActiveSettings info requested with --info reports the access token gained
                // from the refresh token.
                Assert.StartsWith("jobber-access-", (string)vRun.Info("ActiveSettings")["AccessToken"]);
            }
        }

        [Fact]
        public void MissingOrUnknownRefreshTokenGivesItsMessage()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceJobber", new { AccessToken = "x" }).AssertError("Missing setting refresh token");
                var vUnknown = new HostRun("TDatasourceJobber", new { RefreshToken = "unknown" });
                // A refused refresh is logged separately, and the run then fails on the client
                // query with a 401 message, so both texts are checked.
                vUnknown.AssertError("Error querying clients: Jobber returned 401-Unauthorized. The provided access token is invalid - Server response: ");
                Assert.Contains("Jobber refreshing token failed", vUnknown.Errors);
            }
        }
    }
}
