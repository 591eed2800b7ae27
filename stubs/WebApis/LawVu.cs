/*
 * Stand-in for the LawVu account APIs, live (api.lawvu.com) and sandbox (api-sandbox.lawvu.com),
 * computed from the "lawvu" part of the data file; the sandbox is a tenant of its own:
 *   { "refresh_tokens": [ ".." ],
 *     "users": [ { "id": "..", "userFullName": "..", "organisationName": "..", "email": "..",
 *       "directPhone": "..", "mobilePhone": ".." } ],
 *     "sandbox": { "refresh_tokens": [ ".." ], "users": [ .. ] } }
 * A refresh-token grant gives new tokens; the users come whole, as a bare array.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class LawVu : ApiService
    {
        private readonly Dictionary<string, OAuthTokens> mTokens = new Dictionary<string, OAuthTokens>();

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.lawvu.com" && aRequest.Host != "api-sandbox.lawvu.com")
            {
                return false;
            }
            bool vSandbox = aRequest.Host == "api-sandbox.lawvu.com";
            var vTenant = vSandbox ? Data["lawvu"]?["sandbox"] : Data["lawvu"];
            if (!mTokens.TryGetValue(aRequest.Host, out var vTokens))
            {
                vTokens = mTokens[aRequest.Host] = new OAuthTokens(vSandbox ? "lawvu-sandbox" : "lawvu", vTenant);
            }

            if (aRequest.Is("POST", "/account-apis/v1/auth/token"))
            {
                var vForm = aRequest.FormBody;
                string[] vNew = vForm["grant_type"] == "refresh_token" ? vTokens.Refresh(vForm["refresh_token"]) : null;
                if (vNew == null)
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_grant" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vNew[0], ["refresh_token"] = vNew[1], ["token_type"] = "Bearer", ["expires_in"] = vTokens.ExpiresIn });
                return true;
            }

            if (!vTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["message"] = "Unauthorized" });
                return true;
            }
            if (!aRequest.Is("GET", "/account-apis/v1/users"))
            {
                aRequest.Reply(404, new JObject { ["message"] = "Not Found" });
                return true;
            }
            aRequest.Reply(200, vTenant?["users"] ?? new JArray());
            return true;
        }
    }
}
