// 005_VellaVia: onOffice addresses and their deep links through the example host and the fake onOffice API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class OnOfficeTests
    {
        private static object Data()
        {
            // 101 addresses: two pages of 100. Address 7 has no phone, 8 the same one twice, 9 two.
            var vAddresses = Enumerable.Range(1, 101).Select(i => new
            {
                id = i, Vorname = "First" + i, Name = "Last" + i, Zusatz1 = "Org" + i, Strasse = "Str. " + i, Plz = "10115", Ort = "Berlin", Land = "DEU", Email = "a" + i + "@example.com",
                Telefon1 = i == 7 || i == 101 ? "" : "+4930" + i.ToString("D6"),
                Telefon2 = i == 8 ? "+4930000008" : i == 9 ? "+49170000009" : i == 101 ? "+49171000101" : null
            });
            // link is the base onto which each address id is appended for the deep links. Address
            // 101 has an empty Telefon1 but a Telefon2, which tests that a blank first number does
            // not hide the second.
            return new { onoffice = new { token = "token", secret = "secret", link = "https://smart.example/address/", addresses = vAddresses } };
        }

        [Fact]
        public void ImportPagesAddressesWithTheirPhonesAndDeepLinks()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceOnOffice", new { ApiToken = "token", Secret = "secret" });

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "DisplayName", "Organization", "Address", "PostalCode", "City", "Country", "Email", "PopUpUri" }, vRun.Fields);
                // All addresses except 7 have a phone, which makes 100. Ninety-nine of them give
                // one row and address 9 gives two, 101 in all.
                Assert.Equal(99 + 1 + 1, vRun.Rows.Count);
                // DisplayName joins Vorname and Name with a space, and Organization comes from
                // Zusatz1.
                Assert.Equal(new[] { "+4930000001", "1", "First1 Last1", "Org1", "Str. 1", "10115", "Berlin", "DEU", "a1@example.com", "https://smart.example/address/1" }, vRun.Rows[0]);
                Assert.All(vRun.Records, r => Assert.Equal("https://smart.example/address/" + r["ID"], r["PopUpUri"]));
                Assert.Equal(new[] { "+4930000009", "+49170000009" }, vRun.Records.Where(r => r["ID"] == "9").Select(r => r["Phone"]));
                // Address 8's number is repeated in Telefon2 but yields only one row.
                Assert.Single(vRun.Records, r => r["ID"] == "8");
                Assert.DoesNotContain(vRun.Records, r => r["ID"] == "7");
                // Address 101 comes last, and its row uses Telefon2 because Telefon1 is empty.
                Assert.Equal("+49171000101", vRun.Records.Last()["Phone"]);
            }
        }

        [Fact]
        public void WrongSecretAndMissingSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceOnOffice", new { ApiToken = "token", Secret = "wrong" })
                    .AssertError("Error querying addresses: OnOffice returned with not authenticated, please check your API token and secret. ");
                new HostRun("TDatasourceOnOffice", new { Secret = "secret" }).AssertError("Missing setting: API token");
                // An empty secret counts as missing, just as an absent one does.
                new HostRun("TDatasourceOnOffice", new { ApiToken = "token", Secret = "" }).AssertError("Missing setting: Secret");
            }
        }
    }
}
