/*
 * Stand-in for the Apex27 API (api.apex27.co.uk), computed from the "apex27" part of the data file:
 *   { "api_keys": [ ".." ],
 *     "contacts": [ { "id": 1, "firstName": "..", "lastName": "..", "companyName": "..", "address1": "..",
 *       "address2": "..", "city": "..", "county": "..", "postalCode": "..", "email": "..", "phone": "..",
 *       "mobile": "..", "workPhone": ".." } ],
 *     "users": [ { "id": 1, "firstName": "..", "lastName": "..", "email": "..", "phone": "..", "mobile": ".." } ] }
 * Lists come as bare arrays, a page at a time (page from 1, pageSize), and [] past the end.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Apex27 : ApiService
    {
        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.apex27.co.uk")
            {
                return false;
            }
            var vApex = Data["apex27"] ?? new JObject();
            string vKey = aRequest.Headers["X-Api-Key"];
            if (!(vApex["api_keys"] ?? new JArray()).Any(k => (string)k == vKey))
            {
                aRequest.Reply(401, new JObject { ["message"] = "Unauthorized", ["statusCode"] = 401 });
                return true;
            }

            string vList = aRequest.Path.TrimStart('/');
            if (aRequest.Method != "GET" || (vList != "contacts" && vList != "users"))
            {
                aRequest.Reply(404, new JObject { ["message"] = "Not Found", ["statusCode"] = 404 });
                return true;
            }
            int.TryParse(aRequest.Query["page"], out int vPageNumber);
            if (!int.TryParse(aRequest.Query["pageSize"], out int vPageSize))
            {
                vPageSize = 25;
            }
            aRequest.Reply(200, Page(vApex[vList] ?? new JArray(), (Math.Max(vPageNumber, 1) - 1) * vPageSize, vPageSize));
            return true;
        }
    }
}
