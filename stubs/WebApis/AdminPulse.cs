/*
 * Stand-in for the AdminPulse API (login.adminpulse.be, api.adminpulse.be), computed from the
 * "adminpulse" part of the data file:
 *   { "refresh_tokens": [..], "companies": [ { "id": "c1", "name": ".." } ],
 *     "relations": [ { "id": "r1", "companyId": "c1", "type": 0, "displayName": "..", "country": "..", "addressStreet": "..",
 *                      "addressStreet2": "..", "addressCity": "..", "addressZipCode": "..", "email": "..", "phone": "..", "mobile": ".." } ],
 *     "users": [ { "id": "u1", "name": "..", "phone": "..", "email": "..", "companyId": "c1" } ] }
 * Relations and users come in zero-based pages: ?page=N&pageSize=S.
 */
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class AdminPulse : ApiService
    {
        private OAuthTokens mTokens;

        private JToken Pulse => Data["adminpulse"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "login.adminpulse.be" && aRequest.Host != "api.adminpulse.be")
            {
                return false;
            }
            mTokens = mTokens ?? new OAuthTokens("adminpulse", Pulse);

            if (aRequest.Host == "login.adminpulse.be")
            {
                var vForm = aRequest.FormBody;
                string[] vTokens = aRequest.Is("POST", "/connect/token") && vForm["grant_type"] == "refresh_token" ? mTokens.Refresh(vForm["refresh_token"]) : null;
                if (vTokens == null)
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_grant" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vTokens[0], ["refresh_token"] = vTokens[1], ["token_type"] = "Bearer", ["expires_in"] = mTokens.ExpiresIn });
                return true;
            }

            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["message"] = "Authorization has been denied for this request." });
                return true;
            }
            if (aRequest.Is("GET", "/companies"))
            {
                aRequest.Reply(200, Pulse["companies"] ?? new JArray());
                return true;
            }
            if (aRequest.Method != "GET" || (aRequest.Path != "/relations" && aRequest.Path != "/users"))
            {
                aRequest.Reply(404, new JObject { ["message"] = "Not found" });
                return true;
            }
            int vPage = int.Parse(aRequest.Query["page"] ?? "0");
            int vPageSize = int.Parse(aRequest.Query["pageSize"] ?? "25");
            var vItems = Pulse[aRequest.Path.Substring(1)] ?? new JArray();
            aRequest.Reply(200, new JObject { ["results"] = Page(vItems, vPage * vPageSize, vPageSize), ["page"] = vPage, ["pageSize"] = vPageSize });
            return true;
        }
    }
}
