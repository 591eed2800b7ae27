// 008 SupportPal: users, organisations and operators through the example host and the fake SupportPal API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class SupportPalTests
    {
        /// <summary>
        /// aPhoneFieldName names organisation custom field 7, which holds the phone of organisation
        /// 3; the tests vary it to see whether organisation rows appear.
        /// </summary>
        private static object Data(string aPhoneFieldName)
        {
            // User 2 has no phone numbers and so no row; the other phones carry spaces that the
            // import is expected to trim.
            var vUsers = Enumerable.Range(1, 150).Select(i => new { id = i, formatted_name = "User " + i, email = "u" + i + "@acme.example", organisation = "Acme", country = "NL", phonenumbers = i == 2 ? new object[0] : new object[] { new { number = " +3120" + i.ToString("D6") + " " } } });
            // Operator 9 lists the same number twice and an empty one, and is expected to give
            // just one row.
            return new
            {
                supportpal = new
                {
                    api_tokens = new[] { "token" },
                    organisationcustomfield = new[] { new { id = 6, name = "Website" }, new { id = 7, name = aPhoneFieldName } },
                    user = vUsers,
                    organisation = new[]
                    {
                        new { id = 3, name = "Acme", country = "NL", customfields = new[] { new { field_id = 6, value = "acme.example" }, new { field_id = 7, value = "+31200000003" } } },
                        new { id = 4, name = "Beta", country = "BE", customfields = new[] { new { field_id = 6, value = "beta.example" } } }
                    },
                    @operator = new[] { new { id = 9, formatted_name = "Op Nine", email = "op@support.example", country = "BE", phonenumbers = new[] { new { number = "+32470000009" }, new { number = "" }, new { number = "+32470000009" } } } }
                }
            };
        }

        [Fact]
        public void ImportGivesUsersOrganisationsAndOperatorsWithARowPerPhone()
        {
            using (var vApi = new FakeApi(Data("Main Phone")))
            {
                // The domain is passed with a trailing slash, and ActiveSettings is expected to
                // report it without one.
                var vRun = new HostRun("TDatasourceSupportPal", new { ApiToken = "token", InstanceDomain = vApi.Url + "/" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "DisplayName", "Organization", "Email", "Country", "Type", "PopUpUri" }, vRun.Fields);
                // 149 users with a phone, organisation 3 (Beta has no value in field 7) and one
                // operator row: 149 + 1 + 1 = 151.
                Assert.Equal(151, vRun.Rows.Count);
                // With user 2 skipped, user 150 is the 149th row, at index 148.
                Assert.Equal(new[] { "+3120000150", "150", "User 150", "Acme", "u150@acme.example", "NL", "User", vApi.Url + "/admin/user/manage/150/edit" }, vRun.Rows[148]);
                Assert.DoesNotContain(vRun.Rows, r => r[1] == "2");
                // Organisation rows follow the users and leave Organization and Email empty.
                Assert.Equal(new[] { "+31200000003", "3", "Acme", "", "", "NL", "Organization", vApi.Url + "/admin/user/organisation/3/edit" }, vRun.Rows[149]);
                // Operators come last, with a pop-up path of their own.
                Assert.Equal(new[] { "+32470000009", "9", "Op Nine", "", "op@support.example", "BE", "Operator", vApi.Url + "/admin/user/operator/manage/9/edit" }, vRun.Rows[150]);
                Assert.Equal(vApi.Url, (string)vRun.Info("ActiveSettings")["InstanceDomain"]);
            }
        }

        [Fact]
        public void WithoutAPhoneCustomFieldNoOrganisationIsRead()
        {
            using (new FakeApi(Data("phone number")))
            {
                // A domain without a scheme is expected to get https in the pop-up links.
                var vRun = new HostRun("TDatasourceSupportPal", new { ApiToken = "token", InstanceDomain = "support.acme.example" });

                Assert.Equal(0, vRun.ExitCode);
                // With the field named "phone number" no organisation rows are produced, although
                // organisation 3 still has a value in field 7.
                Assert.DoesNotContain(vRun.Rows, r => r[6] == "Organization");
                Assert.Equal("https://support.acme.example/admin/user/operator/manage/9/edit", vRun.Rows.Last()[7]);
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (var vApi = new FakeApi(Data("Phone")))
            {
                new HostRun("TDatasourceSupportPal", "null").AssertError("Invalid SupportPal Datasource settings");
                // A domain of only whitespace counts as missing.
                new HostRun("TDatasourceSupportPal", new { ApiToken = "token", InstanceDomain = " " }).AssertError("Missing setting: Instance domain");
                new HostRun("TDatasourceSupportPal", new { InstanceDomain = vApi.Url }).AssertError("Missing setting: API token");
                // A wrong token fails on the first request, the custom field query, and the
                // message quotes the 401 and the start of the server response.
                new HostRun("TDatasourceSupportPal", new { ApiToken = "wrong", InstanceDomain = vApi.Url })
                    .AssertError("Error querying organisationcustomfields: SupportPal returned 401-Unauthorized. Please check your API token - Server response: {");
            }
        }
    }
}
