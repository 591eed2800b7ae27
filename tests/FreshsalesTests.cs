// 017 Freshsales: contacts and accounts through the example host and the fake Freshsales API.
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test serves Data() through a FakeApi and runs the TDatasourceFreshsales plug-in through
    /// HostRun; rows come as contacts first, then sales accounts.
    /// </summary>
    public class FreshsalesTests
    {
        /// <summary>
        /// aAccountsView names the one account view. The default matches the name the plug-in looks
        /// for, and passing other casing makes that lookup fail.
        /// </summary>
        private static object Data(string aAccountsView = "All Accounts")
        {
            // 150 contacts: a full page of 100, a page of 50 and the empty page that ends paging.
            var vContacts = Enumerable.Range(1, 150).Select(i => new
            {
                id = i,
                display_name = "Contact " + i,
                job_title = i == 1 ? "CTO" : null,
                city = i == 1 ? "Arlington" : null,
                email = "c" + i + "@example.org",
                work_number = i == 2 ? " " : "+1703555" + i.ToString("D4"),
                mobile_number = i == 1 ? "+17035559999" : null
            });
            // Contact 1 has a mobile and a work number, while contact 2 has only a whitespace work
            // number. The "My Contacts" view lists contact 150 alone and "All Contacts" has no id
            // list, yet all 150 contacts reach the rows. Account 32 has an empty phone and gives
            // no row.
            return new
            {
                freshsales = new
                {
                    api_keys = new[] { "key" },
                    contact_views = new object[] { new { id = 11, name = "My Contacts", ids = new[] { 150 } }, new { id = 12, name = "All Contacts" } },
                    account_views = new[] { new { id = 21, name = aAccountsView } },
                    contacts = vContacts,
                    sales_accounts = new object[]
                    {
                        new { id = 31, name = "Acme Corp", city = "Springfield", state = "IL", zipcode = "62701", country = "USA", phone = " +12175550111 ", address = "12 Main St" },
                        new { id = 32, name = "No Phone Inc", phone = "" }
                    }
                }
            };
        }

        [Fact]
        public void ImportGivesContactsThenAccounts()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceFreshsales", new { InstanceUrl = " acme.myfreshsales.com/ ", ApiKey = "key" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "DisplayName", "JobTitle", "City", "State", "PostalCode", "Country", "Email", "Address", "PopUpUri" }, vRun.Fields);
                Assert.Equal(new[] { "PHONE", "INT", "STRING", "STRING", "ADDRESS", "STRING", "STRING", "COUNTRY", "EMAIL", "LONGSTRING", "URI" }, vRun.FieldTypes);
                // Worked count: contact 1 gives two rows, contact 2 none, and contacts 3 to 150
                // give one each, 150 in all. Account 31 adds one more, and account 32 adds
                // nothing.
                Assert.Equal(151, vRun.Rows.Count);
                // A contact's mobile number comes before its work number, and fields the contact
                // lacks are empty strings.
                Assert.Equal(new[] { "+17035559999", "1", "Contact 1", "CTO", "Arlington", "", "", "", "c1@example.org", "", "https://acme.myfreshsales.com/crm/sales/contacts/1" }, vRun.Rows[0]);
                Assert.Equal(new[] { "+17035550001", "1" }, vRun.Rows[1].Take(2));
                Assert.DoesNotContain(vRun.Rows, r => r[1] == "2");
                // Index 149 is the last contact row: rows 0 and 1 are contact 1, so from contact 3
                // on, contact n sits at index n - 1.
                Assert.Equal("150", vRun.Rows[149][1]);
                // The account's phone arrives with spaces around it and is expected trimmed; the
                // contact-only columns are empty.
                Assert.Equal(new[] { "+12175550111", "31", "Acme Corp", "", "Springfield", "IL", "62701", "USA", "", "12 Main St", "https://acme.myfreshsales.com/crm/sales/accounts/31" }, vRun.Rows.Last());

                var vSettings = vRun.Info("ActiveSettings");
                Assert.Equal("https://acme.myfreshsales.com", (string)vSettings["InstanceUrl"]);
                Assert.Equal("key", (string)vSettings["ApiKey"]);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceFreshsales", new { ApiKey = "key" }).AssertError("Missing setting: Instance URL");
                new HostRun("TDatasourceFreshsales", new { InstanceUrl = "acme.myfreshsales.com", ApiKey = " " }).AssertError("Missing setting: API key");
                // HostRun writes a string setting as is, so the settings file holds the JSON
                // literal null.
                new HostRun("TDatasourceFreshsales", "null").AssertError("Invalid Freshsales Datasource settings");
                var vWrongKey = new HostRun("TDatasourceFreshsales", new { InstanceUrl = "acme.myfreshsales.com", ApiKey = "wrong" });
                // An empty message checks only exit code 1 and an "Error: " prefix; the 401 text
                // is checked in the full error output below.
                vWrongKey.AssertError("");
                Assert.Contains("(401) Unauthorized", vWrongKey.Errors);
            }
        }

        [Fact]
        public void ViewsAreFoundByTheirExactName()
        {
            // The served view is named "all accounts", which is not the exact name, so the account
            // view is not found.
            using (new FakeApi(Data("all accounts")))
            {
                var vRun = new HostRun("TDatasourceFreshsales", new { InstanceUrl = "acme.myfreshsales.com", ApiKey = "key" });

                // The run still exits with 0 but gives no rows at all, contacts included, and
                // reports both errors.
                Assert.Equal(0, vRun.ExitCode);
                Assert.Empty(vRun.Rows);
                Assert.Contains("Unable to get account views ID", vRun.Errors);
                Assert.Contains("The datasource refused the data request", vRun.Errors);
            }
        }
    }
}
