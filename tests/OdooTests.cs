// 018 Odoo: partners and leads through the example host and the fake Odoo JSON-RPC API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class OdooTests
    {
        /// <summary>
        /// aMobile decides whether "mobile" appears in the field lists of both models, so one test
        /// can run against models that lack it.
        /// </summary>
        private static object Data(bool aMobile)
        {
            // The empty array used when aMobile is false leaves both field lists unchanged when
            // concatenated.
            string[] vMobile = aMobile ? new[] { "mobile" } : new string[0];
            // 5003 partners: a full page of 5000 and a short one.
            var vPartners = new object[]
            {
                new { id = 1, display_name = " Deco Addict ", street = "Santa Barbara Rd", street2 = "77", zip = "94523", city = "Pleasant Hill", phone = "+15555555555", mobile = "+15555551234", country_code = "US", function = "Owner", email = "deco@example.com", user_id = 2 },
                new { id = 2, display_name = "Archived", phone = "+15550000002", active = false },
                new { id = 3, display_name = "No Phone", email = "nophone@example.com" }
            }.Concat(Enumerable.Range(4, 5000).Select(i => new { id = i, display_name = "Partner " + i, phone = "+3220" + i.ToString("D6") }));
            // Lead 31 is active, has both numbers and has a salesperson. Lead 32 is archived.
            var vLeads = new object[]
            {
                new { id = 31, display_name = "Office Design", email_normalized = "lead@example.com", function = "Buyer", phone = "+3224445566", mobile = "+32470112233", city = "Brussels", user_id = 6 },
                new { id = 32, display_name = "Lost Quote", phone = "+3225550000", active = false }
            };
            // The single database "demo" has two users. Each user's id is what partners and leads
            // reference in user_id.
            return new
            {
                odoo = new
                {
                    databases = new
                    {
                        demo = new
                        {
                            users = new[] { new { id = 2, login = "admin", password = "pw", name = "Mitchell Admin" }, new { id = 6, login = "marc", password = "marc-pw", name = "Marc Demo" } },
                            models = new JsonModels
                            {
                                Partner = new { fields = new[] { "id", "display_name", "type", "street", "street2", "zip", "city", "phone", "country_code", "function", "email", "user_id", "active" }.Concat(vMobile), records = vPartners },
                                Lead = new { fields = new[] { "id", "display_name", "email_normalized", "function", "phone", "street", "street2", "zip", "city", "user_id", "active" }.Concat(vMobile), records = vLeads }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Odoo model names contain dots, which C# field names cannot. The Newtonsoft.Json
        /// attributes therefore give the serialized keys res.partner and crm.lead.
        /// </summary>
        private class JsonModels
        {
            [Newtonsoft.Json.JsonProperty("res.partner")] public object Partner;
            [Newtonsoft.Json.JsonProperty("crm.lead")] public object Lead;
        }

        /// <summary>
        /// url has no scheme and has a trailing slash. The ActiveSettings check below shows it
        /// becomes an https host without the slash.
        /// </summary>
        private static readonly object cSettings = new { url = "acme.odoo.com/", database = "demo", user = "admin", password = "pw" };

        [Fact]
        public void ImportGivesPartnersThenLeadsWithTheirSalesperson()
        {
            using (new FakeApi(Data(true)))
            {
                var vRun = new HostRun("TDatasourceOdoo", cSettings, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber", "Mobile", "PopUpUri", "JobTitle", "City", "Address", "PostalCode", "Country", "Email", "SalesPerson" }, vRun.Fields);
                // Partners give 5002 rows: partner 3 has no phone and is skipped, while archived
                // partner 2 is kept. Lead 31 adds one more row. Archived lead 32 is not among the
                // 5003 rows.
                Assert.Equal(5003, vRun.Rows.Count);
                // The display name is trimmed, street and street2 are joined with a space, and
                // user_id 2 is resolved to that user's name for SalesPerson.
                Assert.Equal(new[] { "1", "Deco Addict", "+15555555555", "+15555551234", "https://acme.odoo.com/web#id=1&model=res.partner", "Owner", "Pleasant Hill", "Santa Barbara Rd 77", "94523", "US", "deco@example.com", "Mitchell Admin" }, vRun.Rows[0]);
                // Archived partner 2 still gives a row, and every field it lacks comes out as an
                // empty string.
                Assert.Equal(new[] { "2", "Archived", "+15550000002", "", "https://acme.odoo.com/web#id=2&model=res.partner", "", "", "", "", "", "", "" }, vRun.Rows[1]);
                // Because partner 3 is skipped, index 2 holds partner 4 and index k holds partner
                // k + 2, so index 5001 is partner 5003.
                Assert.Equal("5003", vRun.Rows[5001][0]);
                // The lead row comes after every partner. Its Email comes from email_normalized,
                // SalesPerson is the name of user 6, and Address is empty because the lead has no
                // street.
                Assert.Equal(new[] { "31", "Office Design", "+3224445566", "+32470112233", "https://acme.odoo.com/web#id=31&model=crm.lead", "Buyer", "Brussels", "", "", "", "lead@example.com", "Marc Demo" }, vRun.Rows.Last());

                var vSettings = vRun.Info("ActiveSettings");
                Assert.Equal("https://acme.odoo.com", (string)vSettings["HostUrl"]);
                Assert.Equal("demo", (string)vSettings["DatabaseName"]);
                // UserId is the id of the user who logged in, admin.
                Assert.Equal(2, (int)vSettings["UserId"]);
            }
        }

        [Fact]
        public void WithoutAMobileFieldTheImportRunsWithoutIt()
        {
            using (new FakeApi(Data(false)))
            {
                var vRun = new HostRun("TDatasourceOdoo", cSettings);

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(5003, vRun.Rows.Count);
                // Columns 2 and 3 are PhoneNumber and Mobile. The Mobile column stays in the
                // output but is empty when the model has no such field.
                Assert.Equal(new[] { "+15555555555", "" }, vRun.Rows[0].Skip(2).Take(2));
                // Leads are still read without the mobile field, and their Mobile value is empty
                // too.
                Assert.Equal(new[] { "31", "" }, new[] { vRun.Records.Last()["Identifier"], vRun.Records.Last()["Mobile"] });
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data(true)))
            {
                // A wrong password makes the login return false. An unknown database instead
                // returns an error, which is quoted after the database name.
                new HostRun("TDatasourceOdoo", new { url = "acme.odoo.com", database = "demo", user = "admin", password = "wrong" }).AssertError("Login failed. Odoo returned false (wrong domain, database, or credentials).");
                new HostRun("TDatasourceOdoo", new { url = "acme.odoo.com", database = "other", user = "admin", password = "pw" }).AssertError("Received an error while logging in to Odoo for Database: other, Error message:");
                new HostRun("TDatasourceOdoo", new { database = "demo", user = "admin", password = "pw" }).AssertError("Missing setting: URL");
                new HostRun("TDatasourceOdoo", new { url = "acme.odoo.com", user = "admin", password = "pw" }).AssertError("Missing setting: Database");
                new HostRun("TDatasourceOdoo", new { url = "acme.odoo.com", database = "demo", password = "pw" }).AssertError("Missing setting: User");
                new HostRun("TDatasourceOdoo", new { url = "acme.odoo.com", database = "demo", user = "admin" }).AssertError("Missing setting: Password");
                // The literal "null" gives no settings object and its own message.
                new HostRun("TDatasourceOdoo", "null").AssertError("Invalid Odoo Datasource settings");
            }
        }
    }
}
