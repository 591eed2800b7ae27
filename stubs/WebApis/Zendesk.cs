/*
 * Stand-in for the Zendesk Support API with Basic auth ({subdomain}.zendesk.com/api/v2/users and
 * /organizations; the OAuth plug-in's .json paths are another service), computed from the
 * "zendesk" part of the data file:
 *   { "subdomain": "acme", "agents": [ { "email": "..", "password": "..", "api_token": ".." } ],
 *     "organizations": [ { "id": 360001, "name": ".." } ],
 *     "users": [ { "id": 1001, "name": "..", "email": "..", "phone": "..", "organization_id": 360001 } ] }
 * An agent signs in with email and password or with "email/token" and the API token. Lists are
 * cursor paged by page[size] (at most 100) and page[after], with an absolute links.next that is
 * null on the last page. It never answers 429 or 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Zendesk : ApiService
    {
        private JToken Zendesks => Data["zendesk"];

        public override bool Serve(ApiRequest aRequest)
        {
            string vList = new[] { "users", "organizations" }.FirstOrDefault(l => aRequest.Is("GET", "/api/v2/" + l));
            if (vList == null || Zendesks == null || aRequest.Host != Zendesks["subdomain"] + ".zendesk.com")
            {
                return false;
            }
            string[] vCredentials = aRequest.BasicCredentials;
            bool vSignedIn = (Zendesks["agents"] ?? new JArray()).Any(a => vCredentials[1] != null &&
                ((string)a["email"] == vCredentials[0] && (string)a["password"] == vCredentials[1] ||
                 (string)a["email"] + "/token" == vCredentials[0] && (string)a["api_token"] == vCredentials[1]));
            if (!vSignedIn)
            {
                aRequest.Reply(401, new JObject { ["error"] = new JObject { ["title"] = "Unauthorized", ["message"] = "Couldn't authenticate you" } });
                return true;
            }

            ReplyPage(aRequest, vList, (Zendesks[vList] ?? new JArray()).ToList());
            return true;
        }

        /// <summary>
        /// Replies one page of aItems under aList, cursor paged by page[size] (at most 100) and
        /// page[after], with an absolute links.next that is null on the last page.
        /// </summary>
        internal static void ReplyPage(ApiRequest aRequest, string aList, List<JToken> aItems)
        {
            int vSize = int.TryParse(aRequest.Query["page[size]"], out int vValue) ? Math.Min(vValue, 100) : 100;
            int vAfter = int.TryParse(aRequest.Query["page[after]"], out vValue) ? vValue : 0;
            bool vMore = vAfter + vSize < aItems.Count;
            string vCursor = vMore ? (vAfter + vSize).ToString() : null;
            aRequest.Reply(200, new JObject
            {
                [aList] = Page(aItems, vAfter, vSize),
                ["meta"] = new JObject { ["has_more"] = vMore, ["after_cursor"] = vCursor, ["before_cursor"] = vAfter > 0 ? vAfter.ToString() : null },
                ["links"] = new JObject { ["next"] = vMore ? aRequest.Origin + aRequest.Path + "?page[size]=" + vSize + "&page[after]=" + vCursor : null, ["prev"] = null }
            });
        }
    }
}
