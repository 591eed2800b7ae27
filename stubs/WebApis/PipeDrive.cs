/*
 * Stand-in for the Pipedrive API of one company ({company}.pipedrive.com), computed from the
 * "pipedrive" part of the data file:
 *   { "company": "acme", "api_tokens": [ ".." ],
 *     "persons": [ { "id": 1, "first_name": "..", "last_name": "..", "phone": [ { "value": "..", "primary": true } ],
 *       "primary_email": "..", "org_name": "..", "postal_address_route": "..", "postal_address_sublocality": "..",
 *       "postal_address_country": ".." } ],
 *     "deals": [ { "id": 1, "person_id": 1, "update_time": "2024-01-01 10:00:00" } ],
 *     "leads": [ { "id": "uuid", "person_id": 1, "update_time": "2024-03-01T10:00:00.000Z" } ],
 *     "users": [ { "id": 1, "name": "..", "email": "..", "phone": ".." } ] }
 * The api_token goes in the query. Lists page by start and limit, at most 500 items a page as
 * Pipedrive's own API gives, with {"data":null} past the end; users come whole.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class PipeDrive : ApiService
    {
        public override bool Serve(ApiRequest aRequest)
        {
            if (!aRequest.Host.EndsWith(".pipedrive.com"))
            {
                return false;
            }
            var vPipe = Data["pipedrive"] ?? new JObject();
            string vToken = aRequest.Query["api_token"];
            if (aRequest.Host != vPipe["company"] + ".pipedrive.com" || vToken == null || !(vPipe["api_tokens"] ?? new JArray()).Any(t => (string)t == vToken))
            {
                aRequest.Reply(401, new JObject { ["success"] = false, ["error"] = "unauthorized access", ["errorCode"] = 401 });
                return true;
            }

            string vList = aRequest.Method == "GET" && aRequest.Path.StartsWith("/v1/") ? aRequest.Path.Substring(4) : "";
            var vItems = vPipe[vList]?.ToList();
            if (vItems == null || !new[] { "persons", "deals", "leads", "users" }.Contains(vList))
            {
                aRequest.Reply(404, new JObject { ["success"] = false, ["error"] = "Unknown method ." });
                return true;
            }
            if (vList == "deals")
            {
                var vPersons = vPipe["persons"] ?? new JArray();
                vItems = vItems.Select(d =>
                {
                    var vPerson = vPersons.FirstOrDefault(p => (int)p["id"] == (int?)d["person_id"]);
                    var vDeal = (JObject)d.DeepClone();
                    vDeal["person_id"] = vPerson == null ? null : new JObject { ["value"] = vPerson["id"], ["name"] = (vPerson["first_name"] + " " + vPerson["last_name"]).Trim() };
                    return (JToken)vDeal;
                }).ToList();
            }
            if (vList == "users")
            {
                aRequest.Reply(200, new JObject { ["success"] = true, ["data"] = new JArray(vItems) });
                return true;
            }

            int.TryParse(aRequest.Query["start"], out int vStart);
            if (!int.TryParse(aRequest.Query["limit"], out int vLimit))
            {
                vLimit = 100;
            }
            vLimit = System.Math.Min(vLimit, 500);
            var vPage = Page(vItems, vStart, vLimit);
            bool vMore = vStart + vLimit < vItems.Count;
            var vPagination = new JObject { ["start"] = vStart, ["limit"] = vLimit, ["more_items_in_collection"] = vMore };
            if (vMore)
            {
                vPagination["next_start"] = vStart + vLimit;
            }
            aRequest.Reply(200, new JObject
            {
                ["success"] = true,
                ["data"] = vPage.Count > 0 ? vPage : null,
                ["additional_data"] = new JObject { ["pagination"] = vPagination }
            });
            return true;
        }
    }
}
