// 002: Dolibarr third parties, contacts, users and members through the example host and the fake Dolibarr API.
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test serves Data() through a FakeApi, which points DATASOURCE_API_REDIRECT at its port,
    /// and runs the TDatasourceDolibarr plug-in through HostRun. Leaving the using block clears
    /// that setting and stops the server.
    /// </summary>
    public class DolibarrTests
    {
        /// <summary>
        /// Builds the JSON the API serves under "dolibarr". Third party 50 has a whitespace phone.
        /// Contact 111 repeats one number in two fields, and contact 112 has its number only under
        /// "phone". The user has a null mobile and an empty name. The member repeats a number and
        /// has an empty phone_pro.
        /// </summary>
        private static object Data()
        {
            // Exactly one full page of third parties, so the next page is the 404 that ends them.
            var vThirdParties = Enumerable.Range(1, 100).Select(i => new { id = i.ToString(), name = "Company " + i, email = "c" + i + "@example.com", country_code = "NL", address = "Street " + i, zip = "1000", town = "Amsterdam", phone = i == 50 ? " " : "+3120" + i.ToString("D6") });
            // Only the key listed in api_keys is accepted, so the run with "wrong" in the second
            // test is refused with 401.
            return new
            {
                dolibarr = new
                {
                    api_keys = new[] { "key" },
                    thirdparties = vThirdParties,
                    contacts = new object[]
                    {
                        new { id = "111", firstname = "Eva", lastname = "Visser", phone_pro = "+3130", phone_perso = "+3130", phone_mobile = "+3161" },
                        new { id = "112", name = "Only Phone", phone = "+3140" }
                    },
                    users = new[] { new { id = "3", name = "", firstname = "Frank", lastname = "Mulder", office_phone = "+3120444", user_mobile = (string)null, personal_mobile = "+3162" } },
                    members = new[] { new { id = "8", name = "Greta Bos", phone = "+3171", phone_pro = "", phone_mobile = "+3163", phone_perso = "+3171" } }
                }
            };
        }

        [Fact]
        public void ImportReadsAllFourEntitiesWithARowPerDistinctPhone()
        {
            using (new FakeApi(Data()))
            {
                // The trailing slash on InstanceDomain does not reach the links: the expected
                // PopUpUri values have a single slash after the domain.
                var vRun = new HostRun("TDatasourceDolibarr", new { InstanceDomain = "erp.example/", ApiKey = "key" });

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "ID", "Phone", "Email", "Country", "Address", "City", "PopUpUri", "PostalCode", "DisplayName", "Type" }, vRun.Fields);
                Assert.Equal(new[] { "Number", "Phone", "Email", "Country", "Address", "City", "URL", "Text", "Text", "Text" }, vRun.FieldTypes);
                // Worked count: 100 third parties less number 50 with its blank phone gives 99.
                // Contact 111 gives 2 distinct numbers and contact 112 none. The user gives 2 (its
                // mobile is null). The member gives 2: the repeated +3171 once, the empty
                // phone_pro skipped.
                Assert.Equal(99 + 2 + 2 + 2, vRun.Rows.Count);
                // Index 98 is the 99th row, which is third party 100 because 50 was skipped; its
                // phone is "+3120" plus 100 padded to six digits, "+3120000100".
                Assert.Equal(new[] { "100", "+3120000100", "c100@example.com", "NL", "Street 100", "Amsterdam", "https://erp.example/societe/card.php?socid=100", "1000", "Company 100", "Third Party" }, vRun.Rows[98]);
                Assert.DoesNotContain(vRun.Records, r => r["ID"] == "50" || r["ID"] == "112");

                // Skip(99) leaves out the third-party rows, so the lookup holds only contacts,
                // users and members, each keyed by its Type value.
                var vByType = vRun.Records.Skip(99).ToLookup(r => r["Type"]);
                Assert.Equal(new[] { "+3130", "+3161" }, vByType["Contact"].Select(r => r["Phone"]));
                Assert.Equal("https://erp.example/contact/card.php?id=111", vByType["Contact"].First()["PopUpUri"]);
                Assert.Equal(new[] { "+3120444", "+3162" }, vByType["User"].Select(r => r["Phone"]));
                // The user's name is empty, so the display name is expected from firstname and
                // lastname joined by a space.
                Assert.Equal("Frank Mulder", vByType["User"].First()["DisplayName"]);
                Assert.Equal("https://erp.example/user/card.php?id=3", vByType["User"].First()["PopUpUri"]);
                Assert.Equal(new[] { "+3171", "+3163" }, vByType["Member"].Select(r => r["Phone"]));
                Assert.Equal("https://erp.example/adherents/card.php?rowid=8", vByType["Member"].First()["PopUpUri"]);
            }
        }

        [Fact]
        public void WrongKeyAndMissingSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // A rejected key shows on the first request, the one for third parties, and the
                // message quotes the start of the server's JSON body.
                new HostRun("TDatasourceDolibarr", new { InstanceDomain = "erp.example", ApiKey = "wrong" })
                    .AssertError("Error querying thirdparties: Dolibarr returned 401-Unauthorized. Please check your API key - Server response: {\"error\":");
                new HostRun("TDatasourceDolibarr", new { ApiKey = "key" }).AssertError("Missing setting: Instance domain");
                // A key of only whitespace counts as missing, like an absent setting.
                new HostRun("TDatasourceDolibarr", new { InstanceDomain = "erp.example", ApiKey = " " }).AssertError("Missing setting: API key");
            }
        }
    }
}
