// 012 Apex27: contacts and users through the example host and the fake Apex27 API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class Apex27Tests
    {
        /// <summary>
        /// Serves 100 contacts with a single phone each. Then come contact 501, whose phone and
        /// workPhone repeat the same number, and contact 502, whose numbers are blank or null.
        /// </summary>
        private static object Data()
        {
            // Each of these contacts has only phone set, so each gives exactly one row.
            var vMany = Enumerable.Range(1, 100).Select(i => new { id = i, firstName = "Contact", lastName = i.ToString(), phone = "0113" + i, mobile = (string)null, workPhone = (string)null });
            var vLast = new object[]
            {
                new { id = 501, firstName = "Oliver", lastName = "Smith", companyName = "Smith Lettings", address1 = "1 High Street", address2 = "Flat 2", city = "Leeds", county = "West Yorkshire", postalCode = "LS1 1AA", email = "oliver@smith.example", phone = "0113 1", mobile = "07700", workPhone = "0113 1" },
                new { id = 502, firstName = "No", lastName = "Phone", phone = " ", mobile = (string)null, workPhone = "" }
            };
            // Only api key "key" is accepted. User 12 has no phone and no mobile, so it should
            // give no row.
            return new
            {
                apex27 = new
                {
                    api_keys = new[] { "key" },
                    contacts = vMany.Cast<object>().Concat(vLast),
                    users = new object[] { new { id = 11, firstName = "Sophie", lastName = "Taylor", email = "sophie@agency.example", phone = "0114", mobile = "07711" }, new { id = 12, firstName = "Jack", phone = (string)null } }
                }
            };
        }

        [Fact]
        public void ImportPagesContactsThenUsersWithARowPerPhone()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceApex27", new { ApiKey = "key", InstanceDomain = "agency.example/" }, "--guid", "g1", "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "DisplayName", "City", "Country", "PostalCode", "Email", "Address", "PopUpUri", "Organization" }, vRun.Fields);
                // Index 5 is PostalCode, which is typed as a string field.
                Assert.Equal("DATASOURCE_FIELDTYPE_STRING", vRun.FieldTypes[5]);
                // 104 = 100 single-phone contacts + 2 for contact 501 (0113 1 and 07700, with
                // workPhone repeating 0113 1) + 0 for 502 + 2 for user 11 + 0 for user 12.
                Assert.Equal(104, vRun.Rows.Count);
                // Row 100 is the first row of contact 501. The name joins first and last name,
                // address1 and address2 are joined with a space, and companyName fills
                // Organization.
                Assert.Equal(new[] { "0113 1", "501", "Oliver Smith", "Leeds", "West Yorkshire", "LS1 1AA", "oliver@smith.example", "1 High Street Flat 2", "https://agency.example/contacts/501/update", "Smith Lettings" }, vRun.Rows[100]);
                Assert.Equal("07700", vRun.Rows[101][0]);
                // User rows keep the contact columns, leave the place fields empty, and link to
                // the users admin page by id.
                Assert.Equal(new[] { "0114", "11", "Sophie Taylor", "", "", "", "sophie@agency.example", "", "https://agency.example/admin/users/update?id=11", "" }, vRun.Rows[102]);
                Assert.Equal("07711", vRun.Rows[103][0]);
                Assert.Equal("https://agency.example", (string)vRun.Info("ActiveSettings")["InstanceDomain"]);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // A wrong key yields the 401 message followed by the start of the server's JSON
                // response.
                new HostRun("TDatasourceApex27", new { ApiKey = "wrong", InstanceDomain = "agency.example" }).AssertError("Error querying contacts: Apex27 returned 401-Unauthorized. Please check your API key - Server response: {");
                new HostRun("TDatasourceApex27", new { ApiKey = "key" }).AssertError("Missing setting: Instance domain");
                new HostRun("TDatasourceApex27", new { InstanceDomain = "agency.example" }).AssertError("Missing setting: API key");
                new HostRun("TDatasourceApex27", "null").AssertError("Invalid Apex27 Datasource settings");
            }
        }
    }
}
