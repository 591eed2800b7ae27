// 007 Monday: boards, columns and items through the example host and the fake Monday API.
using System.Linq;
using Xunit;

namespace Tests
{
    public class MondayTests
    {
        /// <summary>
        /// Board 7 holds 502 items and four typed columns: name, phone, email and text. Boards 101
        /// to 129 have no columns or items, giving 30 boards in all.
        /// </summary>
        private static object Data()
        {
            // Phones are padded to six digits, so item 502 gets "+3161000502". The company text
            // has surrounding spaces so that trimming can be checked.
            var vItems = Enumerable.Range(1, 502).Select(i => new { id = "" + i, name = "Item " + i, values = new { phone = "+3161" + i.ToString("D6"), text0 = " Acme " } });
            var vOthers = Enumerable.Range(1, 29).Select(i => new { id = "" + (100 + i), name = "Board " + i, columns = new object[0], items = new object[0] });
            return new
            {
                monday = new
                {
                    api_tokens = new[] { "token" },
                    boards = new[]
                    {
                        new
                        {
                            id = "7", name = "Contacts",
                            columns = new object[] { new { id = "name", title = "Name", type = "name" }, new { id = "phone", title = "Phone", type = "phone" }, new { id = "email", title = "Email", type = "email" }, new { id = "text0", title = "Company", type = "text" } },
                            items = (object)vItems
                        }
                    }.Concat(vOthers.Select(b => new { b.id, b.name, b.columns, items = (object)b.items }))
                }
            };
        }

        [Fact]
        public void BoardsInfoListsEveryBoardAndAnEmptyBoardIdRefusesTheData()
        {
            using (new FakeApi(Data()))
            {
                // With no BoardId, the Boards info is still produced while the data request is
                // refused, and the exit code stays 0.
                var vRun = new HostRun("TDatasourceMonday", new { ApiToken = "token", Domain = "acme" }, "--info", "Boards");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Contains("The datasource refused the data request", vRun.Errors);
                Assert.Empty(vRun.Fields);
                var vBoards = vRun.Info("Boards")["Boards"];
                // Boards are keyed by board id and map to their names, so "7" is Contacts and
                // "129" is the last empty board.
                Assert.Equal(30, vBoards.Count());
                Assert.Equal("Contacts", (string)vBoards["7"]);
                Assert.Equal("Board 29", (string)vBoards["129"]);
            }
        }

        [Fact]
        public void ImportGivesTheBoardsColumnsAndARowPerItem()
        {
            using (new FakeApi(Data()))
            {
                // Domain is given as a full URL with a trailing slash, yet PopUpUri below still
                // uses the plain board host, so both forms of the setting are accepted.
                var vRun = new HostRun("TDatasourceMonday", new { ApiToken = "token", Domain = "https://acme.monday.com/", BoardId = "7" }, "--guid", "g");

                Assert.Equal(0, vRun.ExitCode);
                // Fields follow board 7's column ids in column order, with PopUpUri appended last.
                Assert.Equal(new[] { "id", "name", "phone", "email", "text0", "PopUpUri" }, vRun.Fields);
                // The column of type phone is announced with Mobile in the fourth cell of its
                // Field line.
                Assert.Contains(vRun.Lines, l => l[0] == "Field" && l[1] == "phone" && l[3] == "Mobile");
                Assert.Equal(502, vRun.Rows.Count);
                // Row 501 is item 502. Its email cell is empty because items carry no email value,
                // and " Acme " arrives trimmed.
                Assert.Equal(new[] { "502", "Item 502", "+3161000502", "", "Acme", "https://acme.monday.com/boards/7/pulses/502" }, vRun.Rows[501]);
            }
        }

        [Fact]
        public void TheBaseIsGivenTheSuppliedSettings()
        {
            const string cSettings = "{\"ApiToken\":\"token\",\"Domain\":\"acme\",\"BoardId\":\"7\"}";
            var vMonday = new BELMEVIODatasourceMonday.TDatasourceMonday();
            // No FakeApi is set up here, and the test only checks that the raw settings string is
            // kept exactly as passed in.
            vMonday.Initialize(cSettings, true);

            Assert.Equal(cSettings, vMonday.DatasourceSettings);
        }

        [Fact]
        public void BadSettingsGiveTheirMessages()
        {
            using (new FakeApi(Data()))
            {
                new HostRun("TDatasourceMonday", new { Domain = "acme", BoardId = "7" }).AssertError("Missing setting ApiToken");
                new HostRun("TDatasourceMonday", new { ApiToken = "token", BoardId = "7" }).AssertError("Missing setting Domain");
                // A wrong token gives the same authorization message whether items or the Boards
                // info are requested.
                new HostRun("TDatasourceMonday", new { ApiToken = "wrong", Domain = "acme", BoardId = "7" }).AssertError("Authorization failed. Please check your settings");
                new HostRun("TDatasourceMonday", new { ApiToken = "wrong", Domain = "acme" }, "--info", "Boards").AssertError("Authorization failed. Please check your settings");
                // An unknown board id fails at the column query with its own message.
                new HostRun("TDatasourceMonday", new { ApiToken = "token", Domain = "acme", BoardId = "99" }).AssertError("Failed to retrieve board columns. Server returned invalid response");
            }
        }
    }
}
