// 001_SysaTor: Podio contacts through the example host and the fake Podio API.
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class PodioTests
    {
        private static object Data()
        {
            // Item i gets the phone "+3120" plus i padded to six digits, so item 510 has
            // +3120000510 and every phone in this app is distinct.
            var vMany = Enumerable.Range(1, 510).Select(i => new { app_item_id = i, title = "Person " + i, email = "p" + i + "@acme.example", phones = new[] { new { type = "work", value = "+3120" + i.ToString("D6") } } });
            // Two of the apps are labelled contacts; the deals app and its item 900 are there to
            // be left out, and app 3 gives one item two phones, one padded with spaces, to check
            // one row per phone and trimming.
            return new
            {
                podio = new
                {
                    refresh_tokens = new[] { "known" },
                    apps = new object[]
                    {
                        new { app_id = 1, url_label = "contacts", org = "acme", items = vMany },
                        new { app_id = 2, url_label = "deals", org = "acme", items = new[] { new { app_item_id = 900, title = "Deal", email = "", phones = new[] { new { type = "work", value = "+3199" } } } } },
                        new { app_id = 3, url_label = "contacts", org = "beta", items = new[] { new { app_item_id = 7000, title = "Two Phones", email = "two@beta.example", phones = new[] { new { type = "mobile", value = " +3161 " }, new { type = "home", value = "+3130" } } } } }
                    }
                }
            };
        }

        [Fact]
        public void ImportPagesEveryContactsAppWithARowPerPhone()
        {
            using (new FakeApi(Data()))
            {
                // Only a refresh token is given, and the host is asked to also print
                // ActiveSettings, which the asserts further down read.
                var vRun = new HostRun("TDatasourcePodio", new { RefreshToken = "known" }, "--info", "ActiveSettings");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(new[] { "Phone", "ID", "DisplayName", "Email", "PhoneType", "PopUpUri" }, vRun.Fields);
                Assert.Equal(new[] { "String", "Integer", "String", "Email", "String", "Uri" }, vRun.FieldTypes);
                // The 510 items of app 1 plus the two phones of item 7000 make 512; the deals item
                // adds none.
                Assert.Equal(512, vRun.Rows.Count);
                // Rows keep the item order, so index 509 is item 510; the pop-up link is built
                // from the org, the app label and the item id.
                Assert.Equal(new[] { "+3120000510", "510", "Person 510", "p510@acme.example", "work", "https://podio.com/acme/contacts/apps/contacts/items/510" }, vRun.Rows[509]);
                Assert.Equal(new[] { "+3161", "+3130" }, vRun.Rows.Where(r => r[1] == "7000").Select(r => r[0]));
                Assert.DoesNotContain(vRun.Rows, r => r[1] == "900");

                var vSettings = vRun.Info("ActiveSettings");
                Assert.StartsWith("podio-access-", (string)vSettings["AccessToken"]);
                // The token is expected to last about an hour, and the window leaves room for the
                // time the run takes.
                Assert.InRange((DateTime)vSettings["TokenExpiresAt"], DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
                // The last line the host writes is expected to carry the new refresh token
                // podio-refresh-1 rather than the known one it started with.
                Assert.Equal(new[] { "RefreshToken", "podio-refresh-1" }, vRun.Lines.Last());
            }
        }

        [Fact]
        public void ASecondDataRequestAfterAPreviewImportsEveryContactOnce()
        {
            using (new FakeApi(Data()))
            {
                // The plug-in is driven in process rather than through the host, so that two data
                // requests share one instance.
                var vPodio = new SysaTor.TDatasourcePodio();
                vPodio.Initialize("{\"RefreshToken\":\"known\"}", true);
                int vIndex = 0;
                Assert.True(vPodio.BeginGetData(new CloudCTI.Datasource2.TDatasourceDataRequest()));
                // The first request reads only 10 rows into a list that is thrown away, as a
                // preview would.
                Assert.True(vPodio.GetData(ref vIndex, 10, null, new List<string[]>()));

                var vRows = new List<string[]>();
                // vIndex is not reset, so 512 distinct phones only come out if this second
                // BeginGetData starts the listing over and drops what the first request left
                // behind.
                Assert.True(vPodio.BeginGetData(new CloudCTI.Datasource2.TDatasourceDataRequest()));
                // GetData returns true while rows remain, and the loop ends at the first false.
                while (vPodio.GetData(ref vIndex, 1000, null, vRows)) { }

                Assert.Equal(512, vRows.Count);
                Assert.Equal(512, vRows.Select(r => r[0]).Distinct().Count());
            }
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                // An access token alone is not enough: the refresh token is required.
                new HostRun("TDatasourcePodio", new { AccessToken = "x" }).AssertError("Missing setting refresh token");
                // The JSON literal null is rejected as settings.
                new HostRun("TDatasourcePodio", "null").AssertError("Invalid Podio Datasource settings");
                var vUnknown = new HostRun("TDatasourcePodio", new { RefreshToken = "unknown" });
                // A refresh token the fake API does not know fails at the token refresh, which
                // goes to Errors, and then at the application query.
                vUnknown.AssertError("Failed to retrieve applications, The provided token is invalid. Error:");
                Assert.Contains("Podio refreshing token failed", vUnknown.Errors);
            }
        }
    }
}
