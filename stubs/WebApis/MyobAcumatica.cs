/*
 * Stand-in for the MYOB Acumatica API of any tenant (https://<tenant>.myobadvanced.com), computed
 * from the "myob" part of the data file:
 *   { "client_id": "..", "client_secret": "..", "users": { "name": "password" }, "refresh_tokens": [..],
 *     "contacts": [ { "ContactID": 1, "DisplayName": "..", "CompanyName": "..", "Email": "..",
 *       "JobTitle": "..", "Phone1": "..", "Phone2": "..", "Phone3": ".." } ] }
 * POST /identity/connect/token checks the client and serves the password and refresh_token grants.
 * GET /entity/Default/23.200.001/Contact answers a bare array paged by $top/$skip, each value
 * wrapped as { "value": .. } the way the contract-based API gives it.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class MyobAcumatica : ApiService
    {
        private OAuthTokens mTokens;

        public override bool Serve(ApiRequest aRequest)
        {
            if (!aRequest.Host.EndsWith(".myobadvanced.com"))
            {
                return false;
            }
            var vMyob = Data["myob"];
            mTokens = mTokens ?? new OAuthTokens("myob", vMyob);

            if (aRequest.Is("POST", "/identity/connect/token"))
            {
                var vForm = aRequest.FormBody;
                if (vForm["client_id"] != (string)vMyob["client_id"] || vForm["client_secret"] != (string)vMyob["client_secret"])
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_client" });
                    return true;
                }
                string vPassword = vForm["username"] == null ? null : (string)vMyob["users"]?[vForm["username"]];
                string[] vTokens = vForm["grant_type"] == "refresh_token" ? mTokens.Refresh(vForm["refresh_token"])
                    : vForm["grant_type"] == "password" && vPassword != null && vPassword == vForm["password"] ? mTokens.Issue() : null;
                if (vTokens == null)
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_grant" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vTokens[0], ["expires_in"] = mTokens.ExpiresIn, ["token_type"] = "Bearer", ["refresh_token"] = vTokens[1], ["scope"] = vForm["scope"] ?? "api" });
                return true;
            }

            if (!aRequest.Is("GET", "/entity/Default/23.200.001/Contact"))
            {
                aRequest.Reply(404, new JObject { ["message"] = "No resource was found that matches the request" });
                return true;
            }
            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["message"] = "You are not logged in." });
                return true;
            }
            int vSkip = int.TryParse(aRequest.Query["$skip"], out int s) ? s : 0;
            int vTop = int.TryParse(aRequest.Query["$top"], out int t) ? t : int.MaxValue;
            aRequest.Reply(200, new JArray(Page(vMyob["contacts"] ?? new JArray(), vSkip, vTop).Select(c => new JObject(
                ((JObject)c).Properties().Select(p => new JProperty(p.Name, new JObject { ["value"] = p.Value }))))));
            return true;
        }
    }
}
