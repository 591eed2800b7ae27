/*
 * Stand-in for the onOffice API (POST https://api.onoffice.de/api/stable/api.php), computed from the
 * "onoffice" part of the data file:
 *   { "token": "..", "secret": "..", "link": "https://smart.onoffice.de/smart/address/",
 *     "addresses": [ { "id": 1, "Vorname": "..", "Name": "..", "Telefon1": "..", .. } ] }
 * Every action of a request carries its own HMAC, Base64(HMAC-SHA256(secret, timestamp + token +
 * resourcetype + actionid)); a wrong token or HMAC answers status "not authenticated". Served
 * actions: read address (the fields asked for in "data", paged by listlimit/listoffset) and get
 * getlink (the deep link of one address, the link base followed by its id).
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class OnOffice : ApiService
    {
        private const string cRead = "urn:onoffice-de-ns:smart:2.5:smartml:action:read";
        private const string cGet = "urn:onoffice-de-ns:smart:2.5:smartml:action:get";

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.onoffice.de")
            {
                return false;
            }
            if (!aRequest.Is("POST", "/api/stable/api.php"))
            {
                aRequest.Reply(404, new JObject { ["status"] = Status(404, "Not Found") });
                return true;
            }
            var vOnOffice = Data["onoffice"];
            var vBody = aRequest.JsonBody;
            var vActions = vBody["request"]?["actions"] ?? new JArray();
            if ((string)vBody["token"] != (string)vOnOffice["token"] || !vActions.All(a => (string)a["hmac"] == Hmac((string)vOnOffice["secret"], a, (string)vBody["token"])))
            {
                aRequest.Reply(200, new JObject { ["status"] = Status(400, "not authenticated"), ["response"] = new JObject { ["results"] = new JArray() } });
                return true;
            }
            var vAddresses = vOnOffice["addresses"] ?? new JArray();
            aRequest.Reply(200, new JObject
            {
                ["status"] = Status(200, "OK"),
                ["response"] = new JObject { ["results"] = new JArray(vActions.Select(a => Result(a, Records(a, vAddresses, (string)vOnOffice["link"])))) }
            });
            return true;
        }

        private static JArray Records(JToken aAction, JToken aAddresses, string aLink)
        {
            var vParameters = aAction["parameters"] ?? new JObject();
            if ((string)aAction["actionid"] == cRead && (string)aAction["resourcetype"] == "address")
            {
                var vFields = (vParameters["data"] ?? new JArray()).Values<string>().ToList();
                // Only data, listoffset and listlimit are read: filter and sort parameters, which
                // onOffice applies, are ignored, so addresses always come in data-file order.
                return new JArray(Page(aAddresses, (int?)vParameters["listoffset"] ?? 0, (int?)vParameters["listlimit"] ?? 20).Select(a => new JObject
                {
                    ["id"] = a["id"],
                    ["type"] = "address",
                    ["elements"] = new JObject(vFields.Prepend("id").Distinct().Select(f => new JProperty(f, a[f] ?? "")))
                }));
            }
            if ((string)aAction["actionid"] == cGet && (string)aAction["resourcetype"] == "getlink" && (string)vParameters["type"] == "address")
            {
                var vAddress = aAddresses.FirstOrDefault(a => (string)a["id"] == (string)vParameters["recordId"]);
                return vAddress == null ? new JArray() : new JArray(new JObject
                {
                    ["id"] = vAddress["id"],
                    ["type"] = "getlink",
                    ["elements"] = new JObject { ["url"] = aLink + vAddress["id"] }
                });
            }
            return null;
        }

        private static JObject Result(JToken aAction, JArray aRecords)
        {
            // cntabsolute is the count of records on this page, while onOffice gives the total of
            // all matching records.
            return new JObject
            {
                ["actionid"] = aAction["actionid"],
                ["resourceid"] = aAction["resourceid"],
                ["resourcetype"] = aAction["resourcetype"],
                ["identifier"] = aAction["identifier"],
                ["data"] = new JObject { ["meta"] = new JObject { ["cntabsolute"] = aRecords?.Count ?? 0 }, ["records"] = aRecords ?? new JArray() },
                ["status"] = aRecords == null ? Status(500, "Unknown action") : Status(200, "OK")
            };
        }

        private static JObject Status(int aCode, string aMessage)
        {
            return new JObject { ["code"] = aCode, ["errorcode"] = aCode == 200 ? 0 : aCode, ["message"] = aMessage };
        }

        private static string Hmac(string aSecret, JToken aAction, string aToken)
        {
            string vMessage = (string)aAction["timestamp"] + aToken + (string)aAction["resourcetype"] + (string)aAction["actionid"];
            using (var vHmac = new HMACSHA256(Encoding.UTF8.GetBytes(aSecret)))
            {
                return Convert.ToBase64String(vHmac.ComputeHash(Encoding.UTF8.GetBytes(vMessage)));
            }
        }
    }
}
