/*
 * Stand-in for the Freshsales API (any instance host, paths /crm/sales/api/...), computed from the
 * "freshsales" part of the data file:
 *   { "api_keys": [..],
 *     "contact_views": [ { "id": 1, "name": "All Contacts" }, { "id": 2, "name": "..", "ids": [ 7 ] } ],
 *     "account_views": [ { "id": 3, "name": "All Accounts" } ],
 *     "contacts": [ { "id": 7, "display_name": "..", "job_title": "..", "city": "..", "state": "..", "zipcode": "..",
 *                     "country": "..", "email": "..", "work_number": "..", "mobile_number": "..", "address": ".." } ],
 *     "sales_accounts": [ { "id": 9, "name": "..", "city": "..", "state": "..", "zipcode": "..", "country": "..", "phone": "..", "address": ".." } ] }
 * A view with "ids" holds only those records, one without holds all. Calls carry
 * "Authorization: Token token=KEY"; views come in pages (?page=N from 1, per_page up to 100).
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Freshsales : ApiService
    {
        private JToken Fresh => Data["freshsales"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (!aRequest.Path.StartsWith("/crm/sales/api/"))
            {
                return false;
            }
            string vAuth = aRequest.Headers["Authorization"] ?? "";
            if (!vAuth.StartsWith("Token token=") || !(Fresh["api_keys"] ?? new JArray()).Any(k => (string)k == vAuth.Substring(12)))
            {
                aRequest.Reply(401, new JObject { ["login"] = "failed", ["message"] = "Incorrect or expired API key" });
                return true;
            }

            var vPath = Regex.Match(aRequest.Path, @"^/crm/sales/api/(contacts|sales_accounts)/(filters|view/(\d+))$");
            if (aRequest.Method != "GET" || !vPath.Success)
            {
                aRequest.Reply(404, new JObject { ["errors"] = new JObject { ["code"] = 404, ["message"] = new JArray("Not found") } });
                return true;
            }
            string vEntity = vPath.Groups[1].Value;
            var vViews = Fresh[vEntity == "contacts" ? "contact_views" : "account_views"] ?? new JArray();
            if (vPath.Groups[2].Value == "filters")
            {
                aRequest.Reply(200, new JObject { ["filters"] = new JArray(vViews.Select(v => new JObject { ["id"] = v["id"], ["name"] = v["name"] })) });
                return true;
            }

            var vView = vViews.FirstOrDefault(v => (string)v["id"] == vPath.Groups[3].Value);
            if (vView == null)
            {
                aRequest.Reply(404, new JObject { ["errors"] = new JObject { ["code"] = 404, ["message"] = new JArray("Filter not found") } });
                return true;
            }
            var vItems = (Fresh[vEntity] ?? new JArray()).Where(i => vView["ids"] == null || vView["ids"].Any(id => (string)id == (string)i["id"])).ToList();
            int vPerPage = Math.Min(int.Parse(aRequest.Query["per_page"] ?? "25"), 100);
            int vPage = int.Parse(aRequest.Query["page"] ?? "1");
            aRequest.Reply(200, new JObject
            {
                [vEntity] = Page(vItems, (vPage - 1) * vPerPage, vPerPage),
                ["meta"] = new JObject { ["total_pages"] = (vItems.Count + vPerPage - 1) / vPerPage, ["total"] = vItems.Count }
            });
            return true;
        }
    }
}
