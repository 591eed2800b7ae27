/*
 * Stand-in for the HubSpot API (api.hubapi.com), computed from the "hubspot" part of the data file:
 *   { "refresh_tokens": [..], "requests_per_access_token": 3 (optional: after that many requests an
 *       access token has expired and answers 401), "account": { "portalId": 1, "uiDomain": ".." },
 *     "companies": [ { "id": "201", "properties": { "name": "..", "phone": "..", .. } } ],
 *     "contacts": [ { "id": "101", "properties": { "firstname": "..", "associatedcompanyid": "201", .. } } ],
 *     "deals": [ { "id": "1", "updatedAt": "2024-01-05T10:00:00.000Z", "properties": { "dealname": ".." },
 *       "contacts": ["101"], "companies": ["201"] } ] }
 * Lists page by "limit" (at most 100) and the "after" cursor; search pages by the body's limit (10).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Hubspot : ApiService
    {
        private OAuthTokens mTokens;
        private readonly Dictionary<string, int> mRequests = new Dictionary<string, int>();

        private JToken Hubspots => Data["hubspot"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.hubapi.com")
            {
                return false;
            }
            mTokens = mTokens ?? new OAuthTokens("hubspot", Hubspots);

            if (aRequest.Is("POST", "/oauth/v1/token"))
            {
                // The parameters may come in the query or in the form body.
                var vParameters = HttpUtility.ParseQueryString(aRequest.Body);
                vParameters.Add(aRequest.Query);
                string[] vTokens = vParameters["grant_type"] == "refresh_token" ? mTokens.Refresh(vParameters["refresh_token"]) : null;
                if (vTokens == null)
                {
                    aRequest.Reply(400, new JObject { ["status"] = "BAD_REFRESH_TOKEN", ["message"] = "missing or unknown refresh token" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["token_type"] = "bearer", ["access_token"] = vTokens[0], ["refresh_token"] = vTokens[1], ["expires_in"] = mTokens.ExpiresIn });
                return true;
            }

            string vToken = aRequest.BearerToken;
            if (!mTokens.IsValid(vToken))
            {
                aRequest.Reply(401, new JObject { ["status"] = "error", ["message"] = "Authentication credentials not found.", ["category"] = "INVALID_AUTHENTICATION" });
                return true;
            }
            mRequests.TryGetValue(vToken, out int vCount);
            int? vLimit = (int?)Hubspots["requests_per_access_token"];
            if (vCount >= vLimit)
            {
                aRequest.Reply(401, new JObject { ["status"] = "error", ["message"] = "The OAuth token used to make this call expired.", ["category"] = "EXPIRED_AUTHENTICATION" });
                return true;
            }
            mRequests[vToken] = vCount + 1;

            if (aRequest.Is("GET", "/account-info/v3/details"))
            {
                aRequest.Reply(200, Hubspots["account"]);
                return true;
            }
            if (aRequest.Is("POST", "/crm/v3/objects/deals/search"))
            {
                var vSearch = aRequest.JsonBody;
                // Only filters on deal associations with operator EQ can match here, and they are
                // read from a top-level "filters" array; any other filter matches no deal. HubSpot
                // itself groups filters under "filterGroups" and also filters on properties and
                // with other operators.
                var vDeals = Items("deals").Where(d => ((JArray)vSearch["filters"] ?? new JArray()).All(f => Matches(d, f))).ToList();
                int vAfter = (int?)vSearch["after"] ?? 0;
                int vSize = Math.Min((int?)vSearch["limit"] ?? 10, 100);
                var vReply = new JObject { ["total"] = vDeals.Count, ["results"] = new JArray(Page(vDeals, vAfter, vSize).Select(d => Object(d, string.Join(",", vSearch["properties"] ?? new JArray("dealname", "amount", "closedate", "dealstage", "pipeline")), ""))) };
                if (vAfter + vSize < vDeals.Count)
                {
                    vReply["paging"] = new JObject { ["next"] = new JObject { ["after"] = (vAfter + vSize).ToString() } };
                }
                aRequest.Reply(200, vReply);
                return true;
            }
            // Only the companies, contacts and deals lists are served. A single object such as
            // /crm/v3/objects/contacts/101, or any other object type, gets 404 here, unlike
            // HubSpot, which serves these.
            string vType = aRequest.Method == "GET" && aRequest.Path.StartsWith("/crm/v3/objects/") ? aRequest.Path.Substring(16) : "";
            if (vType != "companies" && vType != "contacts" && vType != "deals")
            {
                aRequest.Reply(404, new JObject { ["status"] = "error", ["message"] = "Unknown path " + aRequest.Path, ["category"] = "OBJECT_NOT_FOUND" });
                return true;
            }
            var vItems = Items(vType).ToList();
            int vOffset = int.TryParse(aRequest.Query["after"], out int vCursor) ? vCursor : 0;
            int vPageSize = Math.Min(int.TryParse(aRequest.Query["limit"], out int vAsked) ? vAsked : 10, 100);
            var vPage = new JObject { ["results"] = new JArray(Page(vItems, vOffset, vPageSize).Select(i => Object(i, aRequest.Query["properties"], aRequest.Query["associations"]))) };
            if (vOffset + vPageSize < vItems.Count)
            {
                var vNext = HttpUtility.ParseQueryString("");
                vNext.Add(aRequest.Query);
                vNext["after"] = (vOffset + vPageSize).ToString();
                vPage["paging"] = new JObject { ["next"] = new JObject { ["after"] = vNext["after"], ["link"] = aRequest.Origin + aRequest.Path + "?" + HttpUtility.UrlDecode(vNext.ToString()) } };
            }
            aRequest.Reply(200, vPage);
            return true;
        }

        private IEnumerable<JToken> Items(string aType)
        {
            return Hubspots[aType] ?? new JArray();
        }

        /// <summary>A search filter "associations.contact|company EQ id" on a deal.</summary>
        private static bool Matches(JToken aDeal, JToken aFilter)
        {
            string vProperty = (string)aFilter["propertyName"] ?? "";
            var vIds = vProperty.StartsWith("associations.") ? aDeal[vProperty.Substring(13) == "company" ? "companies" : "contacts"] : null;
            return (string)aFilter["operator"] == "EQ" && vIds != null && vIds.Any(i => (string)i == (string)aFilter["value"]);
        }

        /// <summary>An object as the API gives it: the asked properties and associations only.</summary>
        private static JObject Object(JToken aItem, string aProperties, string aAssociations)
        {
            var vProperties = new JObject();
            // When no properties are asked for, this stub gives an empty properties object,
            // whereas HubSpot adds its default properties.
            foreach (string vName in (aProperties ?? "").Split(',').Where(n => n != ""))
            {
                vProperties[vName] = aItem["properties"]?[vName];
            }
            // The stub sets createdAt to the item's updatedAt, while HubSpot keeps a separate
            // creation time.
            var vObject = new JObject { ["id"] = aItem["id"], ["properties"] = vProperties, ["createdAt"] = aItem["updatedAt"], ["updatedAt"] = aItem["updatedAt"], ["archived"] = false };
            var vAssociations = new JObject();
            foreach (string vName in (aAssociations ?? "").Split(','))
            {
                string vKey = vName == "company" ? "companies" : vName == "contact" ? "contacts" : null;
                if (vKey != null && aItem[vKey] != null && aItem[vKey].Any())
                {
                    vAssociations[vKey] = new JObject { ["results"] = new JArray(aItem[vKey].Select(i => new JObject { ["id"] = i, ["type"] = "deal_to_" + vName })) };
                }
            }
            if (vAssociations.HasValues)
            {
                vObject["associations"] = vAssociations;
            }
            return vObject;
        }
    }
}
