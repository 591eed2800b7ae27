/*
 * Stand-in for the Monday GraphQL API (POST api.monday.com/v2), computed from the "monday" part of
 * the data file:
 *   { "api_tokens": [..], "boards": [ { "id": "1001", "name": "..", "columns": [ { "id": "phone", "title": "Phone", "type": "phone" } ],
 *       "items": [ { "id": "11", "name": "..", "values": { "phone": "..", "email": ".." } } ] } ] }
 * It knows the queries by their shape: the boards list (page: P, 25 a page), a board's columns,
 * a board's items_page and next_items_page (cursor paging, a null cursor on the last page).
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Monday : ApiService
    {
        private const int cBoardsPerPage = 25;

        private JToken Mondays => Data["monday"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.monday.com")
            {
                return false;
            }
            if (!aRequest.Is("POST", "/v2"))
            {
                aRequest.Reply(404, new JObject { ["error_message"] = "Not found" });
                return true;
            }
            string vToken = aRequest.Headers["Authorization"];
            if (vToken == null || !(Mondays?["api_tokens"] ?? new JArray()).Any(t => (string)t == vToken))
            {
                aRequest.Reply(401, new JObject { ["errors"] = new JArray(new JObject { ["message"] = "Not Authenticated" }) });
                return true;
            }

            string vQuery = (string)aRequest.JsonBody["query"] ?? "";
            var vBoards = (Mondays?["boards"] ?? new JArray()).ToList();
            Match vMatch;
            JObject vData;
            // Queries are matched by regular expressions on their text rather than parsed as
            // GraphQL the way monday.com does, so a query with other fields, other field order or
            // other arguments gets the parse error below.
            if ((vMatch = Regex.Match(vQuery, @"\bboards\s*\(page:\s*(\d+)\)\s*\{\s*id name\b")).Success)
            {
                var vPage = Page(vBoards, (int.Parse(vMatch.Groups[1].Value) - 1) * cBoardsPerPage, cBoardsPerPage);
                vData = new JObject { ["boards"] = new JArray(vPage.Select(b => new JObject { ["id"] = b["id"], ["name"] = b["name"] })) };
            }
            else if ((vMatch = Regex.Match(vQuery, @"\bboards\s*\(ids:\s*(\w+)\)\s*\{\s*columns\b")).Success)
            {
                vData = new JObject { ["boards"] = new JArray(vBoards.Where(b => (string)b["id"] == vMatch.Groups[1].Value).Select(b => new JObject { ["columns"] = b["columns"] })) };
            }
            else if ((vMatch = Regex.Match(vQuery, @"\bboards\s*\(ids:\s*(\w+)\)\s*\{\s*items_page\s*\(limit:\s*(\d+)\)")).Success)
            {
                var vBoard = vBoards.FirstOrDefault(b => (string)b["id"] == vMatch.Groups[1].Value);
                vData = new JObject { ["boards"] = vBoard == null ? new JArray() : new JArray(new JObject { ["items_page"] = ItemsPage(vBoard, 0, int.Parse(vMatch.Groups[2].Value)) }) };
            }
            else if ((vMatch = Regex.Match(vQuery, @"\bnext_items_page\s*\(cursor:\s*""B(\w+)O(\d+)"",\s*limit:\s*(\d+)\)")).Success)
            {
                var vBoard = vBoards.FirstOrDefault(b => (string)b["id"] == vMatch.Groups[1].Value);
                vData = new JObject { ["next_items_page"] = vBoard == null ? null : ItemsPage(vBoard, int.Parse(vMatch.Groups[2].Value), int.Parse(vMatch.Groups[3].Value)) };
            }
            else
            {
                aRequest.Reply(200, new JObject { ["errors"] = new JArray(new JObject { ["message"] = "Parse error on \"" + vQuery + "\"" }) });
                return true;
            }
            aRequest.Reply(200, new JObject { ["data"] = vData, ["account_id"] = 1 });
            return true;
        }

        /// <summary>Items [aOffset, aOffset + aLimit) of the board, with a cursor to the rest (null at the end).</summary>
        private static JObject ItemsPage(JToken aBoard, int aOffset, int aLimit)
        {
            aLimit = Math.Min(aLimit, 500);
            var vItems = (aBoard["items"] ?? new JArray()).ToList();
            var vColumns = (aBoard["columns"] ?? new JArray()).Where(c => (string)c["id"] != "name").ToList();
            // The cursor is the board id and next offset in readable form and never expires,
            // unlike monday.com's opaque, time-limited cursors.
            return new JObject
            {
                ["cursor"] = aOffset + aLimit < vItems.Count ? "B" + aBoard["id"] + "O" + (aOffset + aLimit) : null,
                ["items"] = new JArray(Page(vItems, aOffset, aLimit).Select(i => new JObject
                {
                    ["id"] = i["id"],
                    ["name"] = i["name"],
                    ["column_values"] = new JArray(vColumns.Select(c => new JObject { ["id"] = c["id"], ["text"] = i["values"]?[(string)c["id"]] }))
                }))
            };
        }
    }
}
