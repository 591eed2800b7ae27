// 009 GoHighLevel: contacts through the example host and the fake GoHighLevel API.
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test serves Data() through a FakeApi and runs TDatasourceGoHighLevel, which trades a
    /// refresh token for an access token before reading contacts.
    /// </summary>
    public class GoHighLevelTests
    {
        /// <summary>
        /// Each location accepts its own refresh token. LOC1 holds 205 contacts, number 3 with a
        /// whitespace phone, and LOC2 holds none.
        /// </summary>
        private static object Data()
        {
            var vContacts = Enumerable.Range(1, 205).Select(i => new { id = "c" + i, contactName = "Contact " + i, companyName = "Acme", email = "c" + i + "@acme.example", phone = i == 3 ? " " : "+1555" + i.ToString("D7"), type = "lead", city = "Austin", state = "TX", postalCode = "73301", address1 = i + " Main St", country = "US" });
            return new
            {
                gohighlevel = new
                {
                    locations = new[]
                    {
                        new { id = "LOC1", refresh_tokens = new[] { "refresh-1" }, contacts = vContacts.ToArray() },
                        new { id = "LOC2", refresh_tokens = new[] { "refresh-2" }, contacts = vContacts.Take(0).ToArray() }
                    }
                }
            };
        }

        [Fact]
        public void ImportPagesTheContactsOfTheTokensLocation()
        {
            using (new FakeApi(Data()))
            {
                // The settings name LOC2, but refresh-1 belongs to LOC1. The rows and the active
                // LocationId come from LOC1, so the location follows the token.
                var vRun = new HostRun("TDatasourceGoHighLevel", new { RefreshToken = "refresh-1", LocationId = "LOC2" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "ID", "Phone", "DisplayName", "Email", "Organization", "Type", "City", "State", "PostalCode", "Address", "Country", "PopUpUri" }, vRun.Fields);
                // 205 contacts less contact 3 with its blank phone.
                Assert.Equal(204, vRun.Rows.Count);
                Assert.DoesNotContain(vRun.Rows, r => r[0] == "c3");
                // The phone is "+1555" plus the index padded to seven digits, and the link uses
                // the token's location.
                Assert.Equal(new[] { "c205", "+15550000205", "Contact 205", "c205@acme.example", "Acme", "lead", "Austin", "TX", "73301", "205 Main St", "US", "https://app.gohighlevel.com/v2/location/LOC1/contacts/detail/c205" }, vRun.Rows.Last());

                var vSettings = vRun.Info("ActiveSettings");
                Assert.StartsWith("ghl-LOC1-access-", (string)vSettings["AccessToken"]);
                Assert.Equal("LOC1", (string)vSettings["LocationId"]);
                // The expiry is expected about an hour ahead, as a UTC time.
                Assert.InRange((DateTime)vSettings["ExpireAt"], DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
            }
        }

        [Fact]
        public void BadTokensAndSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceGoHighLevel", new { LocationId = "LOC1" }).AssertError("Missing setting refresh token");
                var vUnknown = new HostRun("TDatasourceGoHighLevel", new { RefreshToken = "unknown" });
                // An unknown refresh token yields no access token, so the contacts request is
                // refused with 401, and the failed refresh is also written to the errors.
                vUnknown.AssertError("Error querying contacts: GoHighLevel returned 401-Unauthorized. The provided access token is invalid");
                Assert.Contains("GoHighLevel refreshing token failed", vUnknown.Errors);

                // A run with a good refresh token yields an access token for LOC1 in its active
                // settings.
                string vToken = (string)new HostRun("TDatasourceGoHighLevel", new { RefreshToken = "refresh-1" }, "--info", "ActiveSettings").Info("ActiveSettings")["AccessToken"];
                // Given that access token with LocationId LOC2, the run asks for LOC2, and the
                // token's lack of access to it gives the 403 message.
                new HostRun("TDatasourceGoHighLevel", new { RefreshToken = "refresh-1", AccessToken = vToken, LocationId = "LOC2" })
                    .AssertError("Error querying contacts: GoHighLevel returned 403 Forbidden. The access token does not have permission to access this location.");
            }
        }
    }
}
