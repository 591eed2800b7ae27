/*
 * Stand-in for the Odoo JSON-RPC API (any host, POST /jsonrpc), computed from the "odoo" part of
 * the data file:
 *   { "databases": { "<db>": {
 *       "users": [ { "id": 2, "login": "..", "password": "..", "name": ".." } ],
 *       "models": { "res.partner": { "fields": [ "id", "display_name", "phone", "active", "user_id", .. ],
 *                                    "records": [ { "id": 1, "display_name": "..", "phone": "..", "user_id": 2 } ] },
 *                   "crm.lead": { .. } } } } }
 * A model has the fields listed; a value a record leaves out is false ("active" is true), and a
 * user_id reads as [id, user's name]. It answers common.login and object.execute_kw with
 * fields_get and search_read (domain terms with =, !=, in, not in; archived records only when the
 * domain names "active"; offset and limit). Errors come as HTTP 200 with an "error" member.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Odoo : ApiService
    {
        public override bool Serve(ApiRequest aRequest)
        {
            if (!aRequest.Is("POST", "/jsonrpc"))
            {
                return false;
            }
            var vParams = aRequest.JsonBody["params"] ?? new JObject();
            var vArgs = (JArray)vParams["args"] ?? new JArray();
            string vService = (string)vParams["service"], vMethod = (string)vParams["method"];
            var vDatabase = Data["odoo"]?["databases"]?[(string)vArgs.FirstOrDefault() ?? ""];
            if (vDatabase == null)
            {
                return Error(aRequest, "psycopg2.OperationalError", $"FATAL:  database \"{vArgs.FirstOrDefault()}\" does not exist");
            }
            var vUsers = vDatabase["users"] ?? new JArray();

            if (vService == "common" && vMethod == "login")
            {
                var vUser = vUsers.FirstOrDefault(u => (string)u["login"] == (string)vArgs[1] && (string)u["password"] == (string)vArgs[2]);
                return Result(aRequest, vUser == null ? (JToken)false : vUser["id"]);
            }
            if (vService != "object" || vMethod != "execute_kw" || vArgs.Count < 5)
            {
                return Error(aRequest, "builtins.NotImplementedError", $"Method {vService}.{vMethod} is not available");
            }
            if (!vUsers.Any(u => (string)u["id"] == (string)vArgs[1] && (string)u["password"] == (string)vArgs[2]))
            {
                return Error(aRequest, "odoo.exceptions.AccessDenied", "Access Denied");
            }
            string vModelName = (string)vArgs[3];
            var vModel = vDatabase["models"]?[vModelName];
            if (vModel == null)
            {
                return Error(aRequest, "builtins.KeyError", $"Object {vModelName} doesn't exist");
            }
            var vFields = vModel["fields"].Select(f => (string)f).ToList();

            switch ((string)vArgs[4])
            {
                case "fields_get":
                    // Field types come from the field name (id integer, user_id many2one, active
                    // boolean, everything else char), not from a model definition as in Odoo.
                    return Result(aRequest, new JObject(vFields.Select(f => new JProperty(f, new JObject { ["string"] = f, ["type"] = f == "id" ? "integer" : f == "user_id" ? "many2one" : f == "active" ? "boolean" : "char" }))));
                case "search_read":
                    var vDomain = (JArray)vArgs.ElementAtOrDefault(5)?.FirstOrDefault() ?? new JArray();
                    var vOptions = vArgs.ElementAtOrDefault(6) ?? new JObject();
                    var vWanted = vOptions["fields"]?.Select(f => (string)f).ToList() ?? vFields;
                    // Odoo also takes operators such as like, ilike, <, > and the '&', '|' and '!'
                    // prefixes; here any other term gets NotImplementedError.
                    if (vDomain.Any(t => !(t is JArray) || t.Count() != 3 || !new[] { "=", "!=", "in", "not in" }.Contains((string)t[1])))
                    {
                        return Error(aRequest, "builtins.NotImplementedError", "This stand-in takes domain terms [field, operator, value] with =, !=, in or not in only");
                    }
                    string vUnknown = vWanted.Concat(vDomain.Select(t => (string)t[0])).FirstOrDefault(f => !vFields.Contains(f));
                    if (vUnknown != null)
                    {
                        return Error(aRequest, "builtins.ValueError", $"Invalid field '{vUnknown}' on model '{vModelName}'");
                    }
                    if (vFields.Contains("active") && !vDomain.Any(t => (string)t[0] == "active"))
                    {
                        vDomain.Add(new JArray("active", "=", true));
                    }
                    var vFound = vModel["records"].Where(r => vDomain.All(t => Matches(Value(r, (string)t[0], vUsers), (string)t[1], t[2])));
                    int vLimit = (int?)vOptions["limit"] ?? 0;
                    var vPage = vFound.Skip((int?)vOptions["offset"] ?? 0).Take(vLimit > 0 ? vLimit : int.MaxValue);
                    return Result(aRequest, new JArray(vPage.Select(r => new JObject(vWanted.Concat(new[] { "id" }).Distinct().Select(f => new JProperty(f, Value(r, f, vUsers)))))));
                default:
                    // Of the model methods Odoo serves through execute_kw (read, search,
                    // search_count, create, write and more), only fields_get and search_read
                    // answer here.
                    return Error(aRequest, "builtins.AttributeError", $"The method '{vArgs[4]}' does not exist on the model '{vModelName}'");
            }
        }

        /// <summary>A record's value as Odoo gives it.</summary>
        private static JToken Value(JToken aRecord, string aField, JToken aUsers)
        {
            var vValue = aRecord[aField];
            if (vValue == null || vValue.Type == JTokenType.Null)
            {
                return aField == "active";
            }
            var vUser = aField == "user_id" ? aUsers.FirstOrDefault(u => (string)u["id"] == (string)vValue) : null;
            return vUser == null ? vValue : new JArray(vUser["id"], vUser["name"]);
        }

        private static bool Matches(JToken aValue, string aOperator, JToken aOperand)
        {
            bool vIn = aOperand is JArray vList ? vList.Any(o => JToken.DeepEquals(o, aValue)) : JToken.DeepEquals(aOperand, aValue);
            return aOperator == "=" || aOperator == "in" ? vIn : !vIn;
        }

        private static bool Result(ApiRequest aRequest, JToken aResult)
        {
            aRequest.Reply(200, new JObject { ["jsonrpc"] = "2.0", ["id"] = null, ["result"] = aResult });
            return true;
        }

        private static bool Error(ApiRequest aRequest, string aName, string aMessage)
        {
            aRequest.Reply(200, new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = null,
                ["error"] = new JObject { ["code"] = 200, ["message"] = "Odoo Server Error", ["data"] = new JObject { ["name"] = aName, ["message"] = aMessage } }
            });
            return true;
        }
    }
}
