/*
 * Stand-in for the SupportPal user API ({instance}/api/user/...; the instance comes from the
 * settings, so any host is taken), computed from the "supportpal" part of the data file:
 *   { "api_tokens": [..], "organisationcustomfield": [ { "id": 7, "name": "Phone" } ],
 *     "user": [ { "id": 1, "formatted_name": "..", "email": "..", "organisation": "..", "country": "NL", "phonenumbers": [ { "number": ".." } ] } ],
 *     "organisation": [ { "id": 3, "name": "..", "country": "NL", "customfields": [ { "field_id": 7, "value": ".." } ] } ],
 *     "operator": [ like user, without organisation ] }
 * Lists are paged by start (offset) and limit; Basic auth is the API token with any password.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class SupportPal : ApiService
    {
        private static readonly string[] cLists = { "organisationcustomfield", "user", "organisation", "operator" };

        private JToken SupportPals => Data["supportpal"];

        public override bool Serve(ApiRequest aRequest)
        {
            string vList = cLists.FirstOrDefault(l => aRequest.Is("GET", "/api/user/" + l));
            if (vList == null)
            {
                return false;
            }
            string vToken = aRequest.BasicCredentials[0];
            if (vToken == null || !(SupportPals?["api_tokens"] ?? new JArray()).Any(t => (string)t == vToken))
            {
                aRequest.Reply(401, new JObject { ["status"] = "error", ["message"] = "Unauthorized", ["data"] = null });
                return true;
            }
            var vItems = (SupportPals?[vList] ?? new JArray()).ToList();
            int.TryParse(aRequest.Query["start"], out int vStart);
            int vLimit = int.TryParse(aRequest.Query["limit"], out int vValue) ? vValue : 50;
            aRequest.Reply(200, new JObject
            {
                ["status"] = "success",
                ["message"] = null,
                ["count"] = vItems.Count,
                ["data"] = Page(vItems, vStart, vLimit)
            });
            return true;
        }
    }
}
