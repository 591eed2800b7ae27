/*
 * Stand-in for the Podio API (api.podio.com), computed from the "podio" part of the data file:
 *   { "refresh_tokens": [..], "apps": [ { "app_id": 1, "url_label": "contacts", "org": "acme",
 *       "items": [ { "app_item_id": 11, "title": "..", "email": "..", "phones": [ { "type": "mobile", "value": ".." } ] } ] } ] }
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Podio : ApiService
    {
        private OAuthTokens mTokens;

        private JToken Podios => Data["podio"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.podio.com")
            {
                return false;
            }
            mTokens = mTokens ?? new OAuthTokens("podio", Podios);

            if (aRequest.Is("POST", "/oauth/token/v2"))
            {
                var vBody = aRequest.JsonBody;
                // Only the refresh_token grant is served; Podio also issues tokens for the
                // password, app and authorization_code grants.
                string[] vTokens = (string)vBody["grant_type"] == "refresh_token" ? mTokens.Refresh((string)vBody["refresh_token"]) : null;
                if (vTokens == null)
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid refresh_token" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vTokens[0], ["refresh_token"] = vTokens[1], ["token_type"] = "bearer", ["expires_in"] = mTokens.ExpiresIn });
                return true;
            }

            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["error"] = "invalid_token", ["error_description"] = "invalid_request" });
                return true;
            }

            var vApps = Podios["apps"] ?? new JArray();
            if (aRequest.Is("GET", "/app"))
            {
                aRequest.Reply(200, new JArray(vApps.Select(a => new JObject { ["app_id"] = a["app_id"], ["url_label"] = a["url_label"] })));
                return true;
            }

            var vFilter = Regex.Match(aRequest.Path, "^/item/app/([0-9]+)/filter$");
            var vApp = vApps.FirstOrDefault(a => (string)a["app_id"] == vFilter.Groups[1].Value);
            if (aRequest.Method != "POST" || vApp == null)
            {
                aRequest.Reply(404, new JObject { ["error"] = "not_found" });
                return true;
            }
            var vPaging = aRequest.JsonBody;
            var vItems = vApp["items"] ?? new JArray();
            // Any filters or sorting in the body are ignored, unlike Podio, so filtered always
            // equals total and items come in data-file order.
            var vPage = Page(vItems, (int?)vPaging["offset"] ?? 0, (int?)vPaging["limit"] ?? 30);
            aRequest.Reply(200, new JObject
            {
                ["total"] = vItems.Count(),
                ["filtered"] = vItems.Count(),
                ["items"] = new JArray(vPage.Select(i => new JObject
                {
                    ["app_item_id"] = i["app_item_id"],
                    ["title"] = i["title"],
                    ["link"] = "https://podio.com/" + vApp["org"] + "/" + vApp["url_label"] + "/apps/" + vApp["url_label"] + "/items/" + i["app_item_id"],
                    ["fields"] = new JArray(
                        new JObject { ["label"] = "Email", ["type"] = "email", ["values"] = new JArray(new JObject { ["type"] = "work", ["value"] = i["email"] }) },
                        new JObject { ["label"] = "Phone", ["type"] = "phone", ["values"] = i["phones"] ?? new JArray() })
                }))
            });
            return true;
        }
    }
}
