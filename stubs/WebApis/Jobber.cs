/*
 * Stand-in for the Jobber API (api.getjobber.com), computed from the "jobber" part of the data file:
 *   { "refresh_tokens": [..], "clients": [ { "id": 1, "name": "..", "companyName": "..", "isCompany": false,
 *       "isLead": false, "email": "..", "phones": [ { "description": "Main", "number": ".." } ],
 *       "properties": [ { "street": "..", "postalCode": "..", "city": "..", "province": "..", "country": ".." } ] } ] }
 * POST /api/oauth/token trades a refresh token (form body) for new tokens. POST /api/graphql answers
 * the clients query: "first" is read from the query text, "after" from the variables; cursors are
 * opaque (base64 of the position), as are the client ids, whose web page is the numeric id.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Jobber : ApiService
    {
        private OAuthTokens mTokens;

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.getjobber.com")
            {
                return false;
            }
            var vJobber = Data["jobber"];
            mTokens = mTokens ?? new OAuthTokens("jobber", vJobber);

            if (aRequest.Is("POST", "/api/oauth/token"))
            {
                var vForm = aRequest.FormBody;
                string[] vTokens = vForm["grant_type"] == "refresh_token" ? mTokens.Refresh(vForm["refresh_token"]) : null;
                if (vTokens == null)
                {
                    aRequest.Reply(401, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The refresh token is invalid" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = vTokens[0], ["refresh_token"] = vTokens[1] });
                return true;
            }

            if (!aRequest.Is("POST", "/api/graphql"))
            {
                aRequest.Reply(404, new JObject { ["message"] = "Not Found" });
                return true;
            }
            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["message"] = "Unauthorized" });
                return true;
            }
            var vBody = aRequest.JsonBody;
            var vFirst = Regex.Match((string)vBody["query"] ?? "", "clients\\(first:\\s*([0-9]+)");
            if (!vFirst.Success)
            {
                aRequest.Reply(200, new JObject { ["errors"] = new JArray(new JObject { ["message"] = "Only the clients query is served here" }) });
                return true;
            }
            string vAfter = (string)vBody["variables"]?["after"];
            int vOffset = vAfter == null ? 0 : int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(vAfter)));
            var vClients = (vJobber["clients"] ?? new JArray()).ToList();
            var vEdges = new JArray(Page(vClients, vOffset, int.Parse(vFirst.Groups[1].Value)).Select((c, i) => new JObject
            {
                ["node"] = new JObject
                {
                    ["id"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("gid://Jobber/Client/" + c["id"])),
                    ["jobberWebUri"] = "https://secure.getjobber.com/clients/" + c["id"],
                    ["name"] = c["name"],
                    ["companyName"] = c["companyName"],
                    ["isCompany"] = (bool?)c["isCompany"] ?? false,
                    ["isLead"] = (bool?)c["isLead"] ?? false,
                    ["email"] = c["email"],
                    ["phones"] = c["phones"] ?? new JArray(),
                    ["clientProperties"] = new JObject { ["nodes"] = new JArray((c["properties"] ?? new JArray()).Select(a => new JObject { ["address"] = a })) }
                },
                ["cursor"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((vOffset + i + 1).ToString()))
            }));
            aRequest.Reply(200, new JObject
            {
                ["data"] = new JObject
                {
                    ["clients"] = new JObject
                    {
                        ["edges"] = vEdges,
                        ["pageInfo"] = new JObject
                        {
                            ["endCursor"] = vEdges.LastOrDefault()?["cursor"],
                            ["hasNextPage"] = vOffset + vEdges.Count < vClients.Count
                        }
                    }
                }
            });
            return true;
        }
    }
}
