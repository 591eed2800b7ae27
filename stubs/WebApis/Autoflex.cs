/*
 * Stand-in for the Autoflex API (api.autoflex10.eu, and api.autoflex10.work for test accounts),
 * computed from the "autoflex" part of the data file:
 *   { "page_size": 25, "accounts": [ { "username": "..", "password": "..", "test": false } ],
 *     "communication_types": [ { "contact_communication_type_id": "1", "contact_communication_category": 1 } ],
 *     "vehicles": [ { "vehicle_id": "v1", "formatted_license_plate": ".." } ],
 *     "contacts": [ { "contact_id": "1", "firstname": "..", "middlename": "..", "lastname": "..", "company_name": "..",
 *                     "address": "..", "house_number": "..", "city": "..", "vehicle_ids": [ "v1" ],
 *                     "communications": [ { "type": "1", "value": ".." } ] } ] }
 * The login answers a token and the api_url of the host it was asked on; every later call carries
 * the token in a "Token" header. Lists come in pages (?page=N from 1, "nextpage" tells whether more
 * follow), keep the requested "fields" (and the id), and take a "field[in]:a;b" filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Autoflex : ApiService
    {
        private readonly HashSet<string> mTokens = new HashSet<string>();

        private JToken Flex => Data["autoflex"];

        public override bool Serve(ApiRequest aRequest)
        {
            bool vTestHost = aRequest.Host == "api.autoflex10.work";
            if (!vTestHost && aRequest.Host != "api.autoflex10.eu")
            {
                return false;
            }

            if (aRequest.Is("GET", "/v2/authenticate"))
            {
                bool vKnown = (Flex["accounts"] ?? new JArray()).Any(a => (string)a["username"] == aRequest.Query["username"]
                    && (string)a["password"] == aRequest.Query["password"] && ((bool?)a["test"] ?? false) == vTestHost);
                if (!vKnown)
                {
                    aRequest.Reply(401, new JObject { ["message"] = "Invalid username or password" });
                    return true;
                }
                string vToken = "autoflex-token-" + (mTokens.Count + 1);
                mTokens.Add(vToken);
                aRequest.Reply(200, new JObject { ["token"] = vToken, ["api_url"] = aRequest.Origin + "/v2" });
                return true;
            }

            if (!mTokens.Contains(aRequest.Headers["Token"] ?? ""))
            {
                aRequest.Reply(401, new JObject { ["message"] = "Invalid token" });
                return true;
            }
            if (aRequest.Is("GET", "/v2/util/list") && aRequest.Query["list"] == "communicationtype")
            {
                aRequest.Reply(200, new JObject { ["communicationtype"] = new JObject { ["data"] = Flex["communication_types"] ?? new JArray() } });
                return true;
            }
            var vContacts = Flex["contacts"] ?? new JArray();
            if (aRequest.Is("GET", "/v2/contact"))
            {
                return List(aRequest, vContacts, "contact_id");
            }
            if (aRequest.Is("GET", "/v2/contactcommunication"))
            {
                return List(aRequest, vContacts.SelectMany(c => (c["communications"] ?? new JArray()).Select(m => new JObject
                {
                    ["contact_id"] = c["contact_id"],
                    ["contact_communication_type_id"] = m["type"],
                    ["communication_value"] = m["value"]
                })), "contact_id");
            }
            if (aRequest.Is("GET", "/v2/vehicle"))
            {
                return List(aRequest, Flex["vehicles"] ?? new JArray(), "vehicle_id");
            }
            aRequest.Reply(404, new JObject { ["message"] = "Not found" });
            return true;
        }

        /// <summary>Replies one page of aItems, filtered and cut down to the requested fields.</summary>
        private bool List(ApiRequest aRequest, IEnumerable<JToken> aItems, string aIdField)
        {
            string vFilter = aRequest.Query["filter"];
            if (vFilter != null)
            {
                var vMatch = Regex.Match(vFilter, @"^(\w+)\[in\]:(.*)$");
                if (!vMatch.Success)
                {
                    aRequest.Reply(400, new JObject { ["message"] = "Unsupported filter " + vFilter });
                    return true;
                }
                var vValues = new HashSet<string>(vMatch.Groups[2].Value.Split(';'));
                aItems = aItems.Where(i => vValues.Contains((string)i[vMatch.Groups[1].Value])).ToList();
            }
            string[] vFields = (aRequest.Query["fields"] ?? "").Split(',').Where(f => f != "").Concat(new[] { aIdField }).ToArray();
            int vPageSize = (int?)Flex["page_size"] ?? 25;
            int vPage = int.Parse(aRequest.Query["page"] ?? "1");
            var vPageItems = Page(aItems, (vPage - 1) * vPageSize, vPageSize);
            aRequest.Reply(200, new JObject
            {
                ["nextpage"] = aItems.Count() > vPage * vPageSize,
                ["data"] = new JArray(vPageItems.Select(i => new JObject(((JObject)i).Properties().Where(p => vFields.Length == 1 || vFields.Contains(p.Name)))))
            });
            return true;
        }
    }
}
