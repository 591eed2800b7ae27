/*
 * Stand-in for the GoHighLevel API (services.leadconnectorhq.com), computed from the
 * "gohighlevel" part of the data file:
 *   { "locations": [ { "id": "LOC1", "refresh_tokens": [..],
 *       "contacts": [ { "id": "c1", "contactName": "..", "companyName": "..", "email": "..", "phone": "..", "type": "lead",
 *                       "city": "..", "state": "..", "postalCode": "..", "address1": "..", "country": "US" } ] } ] }
 * Each location has its own tokens: the refresh grant answers the location with them, and the
 * contacts of a location (paged by limit and a 1-based page) need a token of that location (403
 * for another location's token, 401 for an unknown one).
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class GoHighLevel : ApiService
    {
        private Dictionary<string, OAuthTokens> mTokens;

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "services.leadconnectorhq.com")
            {
                return false;
            }
            var vLocations = (Data["gohighlevel"]?["locations"] ?? new JArray()).ToList();
            mTokens = mTokens ?? vLocations.ToDictionary(l => (string)l["id"], l => new OAuthTokens("ghl-" + l["id"], l));

            if (aRequest.Is("POST", "/oauth/token"))
            {
                var vForm = aRequest.FormBody;
                foreach (var vLocation in mTokens)
                {
                    string[] vIssued = vForm["grant_type"] == "refresh_token" ? vLocation.Value.Refresh(vForm["refresh_token"]) : null;
                    if (vIssued != null)
                    {
                        aRequest.Reply(200, new JObject
                        {
                            ["access_token"] = vIssued[0], ["token_type"] = "Bearer", ["expires_in"] = vLocation.Value.ExpiresIn,
                            ["refresh_token"] = vIssued[1], ["userType"] = "Location", ["locationId"] = vLocation.Key
                        });
                        return true;
                    }
                }
                aRequest.Reply(401, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid grant: refresh token is invalid" });
                return true;
            }

            if (!aRequest.Is("GET", "/contacts/"))
            {
                aRequest.Reply(404, new JObject { ["statusCode"] = 404, ["message"] = "Cannot " + aRequest.Method + " " + aRequest.Path });
                return true;
            }
            if (!mTokens.Values.Any(t => t.IsValid(aRequest.BearerToken)))
            {
                aRequest.Reply(401, new JObject { ["statusCode"] = 401, ["message"] = "Invalid JWT" });
                return true;
            }
            string vLocationId = aRequest.Query["locationId"] ?? "";
            if (!mTokens.TryGetValue(vLocationId, out var vTokens) || !vTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(403, new JObject { ["statusCode"] = 403, ["message"] = "The token does not have access to this location." });
                return true;
            }
            var vContacts = (vLocations.First(l => (string)l["id"] == vLocationId)["contacts"] ?? new JArray()).ToList();
            int vLimit = int.TryParse(aRequest.Query["limit"], out int vValue) ? System.Math.Min(vValue, 100) : 20;
            int vPage = int.TryParse(aRequest.Query["page"], out vValue) ? vValue : 1;
            bool vMore = vPage * vLimit < vContacts.Count;
            aRequest.Reply(200, new JObject
            {
                ["contacts"] = Page(vContacts, (vPage - 1) * vLimit, vLimit),
                ["meta"] = new JObject { ["total"] = vContacts.Count, ["currentPage"] = vPage, ["nextPage"] = vMore ? (int?)vPage + 1 : null }
            });
            return true;
        }
    }
}
