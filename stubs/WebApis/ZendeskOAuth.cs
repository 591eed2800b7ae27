/*
 * Stand-in for the Zendesk API as reached with OAuth tokens (any instance host: the plug-in takes it
 * from its settings), computed from the "zendesk_oauth" part of the data file:
 *   { "refresh_tokens": [..], "organizations": [ { "id": 9001, "name": ".." } ],
 *     "users": [ { "id": 1, "name": "..", "email": "..", "phone": "..", "organization_id": 9001 } ] }
 * POST /oauth/tokens (refresh grant, form body), GET /api/v2/users.json and
 * /api/v2/organizations.json, paged as Zendesk.ReplyPage does for the Basic-auth API.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class ZendeskOAuth : ApiService
    {
        private OAuthTokens mTokens;

        private JToken Zendesk => Data["zendesk_oauth"];

        public override bool Serve(ApiRequest aRequest)
        {
            string vList = aRequest.Path == "/api/v2/users.json" ? "users" : aRequest.Path == "/api/v2/organizations.json" ? "organizations" : null;
            if (!aRequest.Is("POST", "/oauth/tokens") && vList == null)
            {
                return false;
            }
            mTokens = mTokens ?? new OAuthTokens("zendesk", Zendesk);

            if (vList == null)
            {
                var vForm = aRequest.FormBody;
                string[] vTokens = vForm["grant_type"] == "refresh_token" ? mTokens.Refresh(vForm["refresh_token"]) : null;
                if (vTokens == null)
                {
                    aRequest.Reply(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The provided authorization grant is invalid, expired, or revoked." });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vTokens[0], ["refresh_token"] = vTokens[1], ["token_type"] = "bearer", ["scope"] = "read", ["expires_in"] = mTokens.ExpiresIn });
                return true;
            }

            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["error"] = "invalid_token", ["error_description"] = "The access token provided is expired, revoked, malformed, or invalid for other reasons." });
                return true;
            }
            if (aRequest.Method != "GET")
            {
                aRequest.Reply(405, new JObject { ["error"] = "MethodNotAllowed" });
                return true;
            }
            WebApis.Zendesk.ReplyPage(aRequest, vList, (Zendesk[vList] ?? new JArray()).ToList());
            return true;
        }
    }
}
