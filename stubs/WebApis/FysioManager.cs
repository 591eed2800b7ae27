/*
 * Stand-in for the FysioManager export API (api.fysiomanager.nl), computed from the "fysiomanager"
 * part of the data file:
 *   { "clients": [ { "username": "..", "password": ".." } ],
 *     "patients": [ { "name": "..", "phones": [ "..", .. up to four ], "identifier": ".." } ] }
 * A client-credentials token (Basic auth) opens the phone list export, a CSV file with a header
 * line and six fields a line.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class FysioManager : ApiService
    {
        private OAuthTokens mTokens;

        private JToken Fysio => Data["fysiomanager"];

        public override bool Serve(ApiRequest aRequest)
        {
            if (aRequest.Host != "api.fysiomanager.nl")
            {
                return false;
            }
            mTokens = mTokens ?? new OAuthTokens("fysiomanager", null);

            if (aRequest.Is("POST", "/oauth/v2/token"))
            {
                string[] vUser = aRequest.BasicCredentials;
                bool vKnown = (Fysio?["clients"] ?? new JArray()).Any(c => (string)c["username"] == vUser[0] && (string)c["password"] == vUser[1]);
                if (!vKnown)
                {
                    aRequest.Reply(401, new JObject { ["error"] = "invalid_client", ["error_description"] = "The client credentials are invalid" });
                    return true;
                }
                if ((string)aRequest.JsonBody["grant_type"] != "client_credentials")
                {
                    aRequest.Reply(400, new JObject { ["error"] = "unsupported_grant_type" });
                    return true;
                }
                aRequest.Reply(200, new JObject { ["access_token"] = mTokens.Issue()[0], ["token_type"] = "Bearer", ["expires_in"] = mTokens.ExpiresIn, ["scope"] = "fm_export" });
                return true;
            }

            if (!mTokens.IsValid(aRequest.BearerToken))
            {
                aRequest.Reply(401, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The access token provided is invalid." });
                return true;
            }
            if (!aRequest.Is("GET", "/export/download/v1/latest") || aRequest.Query["export_name"] != "telefoonlijst")
            {
                aRequest.Reply(404, new JObject { ["error"] = "Export not found" });
                return true;
            }
            var vLines = (Fysio?["patients"] ?? new JArray()).Select(p =>
            {
                var vPhones = (p["phones"] ?? new JArray()).Select(n => (string)n).Concat(Enumerable.Repeat("", 4)).Take(4);
                return string.Join(",", new[] { (string)p["name"] }.Concat(vPhones).Concat(new[] { (string)p["identifier"] }).Select(Csv));
            });
            string vHeader = "naam,telefoonnummer een,telefoonnummer twee,telefoonnummer drie,telefoonnummer vier,identifier";
            aRequest.Reply(200, string.Join("\r\n", new[] { vHeader }.Concat(vLines)) + "\r\n", "text/csv");
            return true;
        }

        /// <summary>A CSV value, quoted with its quotes doubled where it holds a comma or a quote.</summary>
        private static string Csv(string aValue)
        {
            string vValue = aValue ?? "";
            return vValue.Contains(",") || vValue.Contains("\"") ? "\"" + vValue.Replace("\"", "\"\"") + "\"" : vValue;
        }
    }
}
