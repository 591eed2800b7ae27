// 006: MYOB Acumatica contacts through the example host and the fake MYOB Acumatica API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class MyobAcumaticaTests
    {
        /// <summary>
        /// The secret and password can be overridden, so a test can give the fake credentials that
        /// contain characters with a meaning in form bodies.
        /// </summary>
        private static object Data(string aSecret = "csecret", string aPassword = "pw")
        {
            // 101 contacts: two pages of $top=100. Contact 5 has no phone, 6 one number twice and a second.
            var vContacts = Enumerable.Range(1, 101).Select(i => new
            {
                ContactID = i, DisplayName = "Person " + i, CompanyName = "Company " + i, Email = "p" + i + "@example.com", JobTitle = "Buyer",
                Phone1 = i == 5 ? null : "+6129" + i.ToString("D6"), Phone2 = i == 6 ? "+6129000006" : null, Phone3 = i == 6 ? "+61400000006" : null
            });
            // The fake knows one client, one user "admin" with the given password, and one refresh
            // token, "known".
            return new { myob = new { client_id = "client", client_secret = aSecret, users = new { admin = aPassword }, refresh_tokens = new[] { "known" }, contacts = vContacts } };
        }

        /// <summary>
        /// Parameters come in a different order from Data: password, then refresh token, then
        /// secret. A null refresh token leaves the password grant as the only way to get a token.
        /// </summary>
        private static object Settings(string aPassword = "pw", string aRefreshToken = null, string aSecret = "csecret")
        {
            return new { InstanceUrl = "acme", Username = "admin", Password = aPassword, ClientId = "client", ClientSecret = aSecret, RefreshToken = aRefreshToken };
        }

        [Fact]
        public void ImportWithThePasswordGrant()
        {
            using (new FakeApi(Data()))
            {
                var vRun = new HostRun("TDatasourceMYOBAcumatica", Settings(), "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "Organization", "DisplayName", "Email", "JobTitle", "PopUpUri" }, vRun.Fields);
                // Ninety-nine contacts give one row each. Contact 6 gives two, because its Phone2
                // repeats Phone1 and Phone3 is a new number. Contact 5, with no phone, gives none.
                Assert.Equal(99 + 2, vRun.Rows.Count);
                // The last row is contact 101, which arrives alone on the second page. Its
                // PopUpUri is built from the expanded instance host, a screen id and the contact
                // id.
                Assert.Equal(new[] { "+6129000101", "101", "Company 101", "Person 101", "p101@example.com", "Buyer", "https://acme.myobadvanced.com/Main?ScreenId=CR302000&ContactID=101" }, vRun.Rows.Last());
                Assert.Equal(new[] { "+6129000006", "+61400000006" }, vRun.Records.Where(r => r["ID"] == "6").Select(r => r["Phone"]));
                Assert.DoesNotContain(vRun.Records, r => r["ID"] == "5");

                var vSettings = vRun.Info("ActiveSettings");
                // The bare instance name "acme" is expanded to a full https host in the active
                // settings.
                Assert.Equal("https://acme.myobadvanced.com", (string)vSettings["InstanceUrl"]);
                Assert.StartsWith("myob-access-", (string)vSettings["AccessToken"]);
            }
        }

        [Fact]
        public void ImportFromARefreshTokenFallsBackToThePasswordGrant()
        {
            using (new FakeApi(Data()))
            {
                // A known refresh token needs no password.
                var vRefreshed = new HostRun("TDatasourceMYOBAcumatica", Settings("wrong", "known"), "--info", "ActiveSettings");
                // The wrong password does no harm here, since the known refresh token already gets
                // an access token.
                Assert.Equal(0, vRefreshed.ExitCode);
                Assert.Equal(101, vRefreshed.Rows.Count);
                Assert.StartsWith("myob-access-", (string)vRefreshed.Info("ActiveSettings")["AccessToken"]);

                // The stale refresh token is refused and logged. The correct password then gets a
                // token, so the run still returns every row.
                var vStale = new HostRun("TDatasourceMYOBAcumatica", Settings("pw", "stale"));
                Assert.Equal(0, vStale.ExitCode);
                Assert.Equal(101, vStale.Rows.Count);
                Assert.Contains("MYOB Acumatica refreshing token failed", vStale.Errors);
            }
        }

        [Fact]
        public void CredentialsWithFormCharactersReachTheServiceIntactInEveryGrant()
        {
            // The secret and password contain &, =, +, % and a space. Any of these left unescaped
            // in a form body would split the value or change it.
            using (new FakeApi(Data("c&s=+%", "p&w=+% 1")))
            {
                // Password grant alone, carrying both the secret and the password.
                Assert.Equal(101, new HostRun("TDatasourceMYOBAcumatica", Settings("p&w=+% 1", null, "c&s=+%")).Rows.Count);
                // A refused refresh followed by the password grant, each of which sends the
                // secret.
                Assert.Equal(101, new HostRun("TDatasourceMYOBAcumatica", Settings("p&w=+% 1", "stale", "c&s=+%")).Rows.Count);
                // The refresh grant alone with a wrong password, so here only the secret has to
                // reach the service unchanged.
                Assert.Equal(101, new HostRun("TDatasourceMYOBAcumatica", Settings("wrong", "known", "c&s=+%")).Rows.Count);
            }
        }

        [Fact]
        public void MissingSettingsAndAWrongPasswordFailAtInitialisation()
        {
            using (new FakeApi(Data()))
            {
                // Each of these five runs leaves out one required setting and expects that
                // setting's own message.
                new HostRun("TDatasourceMYOBAcumatica", new { InstanceUrl = "acme", Username = "admin", Password = "pw", ClientSecret = "csecret" }).AssertError("Missing setting client ID");
                new HostRun("TDatasourceMYOBAcumatica", new { InstanceUrl = "acme", Username = "admin", Password = "pw", ClientId = "client" }).AssertError("Missing setting client secret");
                new HostRun("TDatasourceMYOBAcumatica", new { InstanceUrl = "acme", Password = "pw", ClientId = "client", ClientSecret = "csecret" }).AssertError("Missing setting username");
                new HostRun("TDatasourceMYOBAcumatica", new { InstanceUrl = "acme", Username = "admin", ClientId = "client", ClientSecret = "csecret" }).AssertError("Missing setting password");
                new HostRun("TDatasourceMYOBAcumatica", new { Username = "admin", Password = "pw", ClientId = "client", ClientSecret = "csecret" }).AssertError("Missing setting instance URL");

                var vWrong = new HostRun("TDatasourceMYOBAcumatica", Settings("wrong"));
                // With no refresh token, a wrong password fails the password grant with a 400.
                // invalid_grant shows in the errors, and no output lines are written.
                vWrong.AssertError("The remote server returned an error: (400) Bad Request.");
                Assert.Contains("invalid_grant", vWrong.Errors);
                Assert.Empty(vWrong.Lines);
            }
        }
    }
}
