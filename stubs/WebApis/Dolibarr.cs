/*
 * Stand-in for the Dolibarr REST API (any host: the instance domain comes from the settings, so the
 * service is known by its path, with or without a folder in front), computed from the "dolibarr"
 * part of the data file:
 *   { "api_keys": [..], "thirdparties": [ { "id": "1", "name": "..", "phone": "..", .. } ],
 *     "contacts": [..], "users": [..], "members": [..] }
 * Each list holds the objects as Dolibarr gives them. GET .../api/index.php/{list}?page=P&limit=L
 * answers a bare array of page P (0-based), and 404 past the end, as Dolibarr does; a missing or
 * unknown DOLAPIKEY header gets 401.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Dolibarr : ApiService
    {
        public override bool Serve(ApiRequest aRequest)
        {
            var vList = Regex.Match(aRequest.Path, "/api/index\\.php/(thirdparties|contacts|users|members)$");
            if (!vList.Success)
            {
                return false;
            }
            var vDolibarr = Data["dolibarr"];
            if (!(vDolibarr["api_keys"] ?? new JArray()).Values<string>().Contains(aRequest.Headers["DOLAPIKEY"]))
            {
                aRequest.Reply(401, new JObject { ["error"] = new JObject { ["code"] = 401, ["message"] = "Unauthorized: Access denied" } });
                return true;
            }
            if (aRequest.Method != "GET")
            {
                aRequest.Reply(405, new JObject { ["error"] = new JObject { ["code"] = 405, ["message"] = "Method not allowed" } });
                return true;
            }
            int vLimit = int.TryParse(aRequest.Query["limit"], out int l) && l > 0 ? l : 100;
            int vPage = int.TryParse(aRequest.Query["page"], out int p) ? p : 0;
            var vItems = Page(vDolibarr[vList.Groups[1].Value] ?? new JArray(), vPage * vLimit, vLimit);
            if (vItems.Count == 0)
            {
                aRequest.Reply(404, new JObject { ["error"] = new JObject { ["code"] = 404, ["message"] = "Not Found: No " + vList.Groups[1].Value + " found" } });
                return true;
            }
            aRequest.Reply(200, vItems);
            return true;
        }
    }
}
