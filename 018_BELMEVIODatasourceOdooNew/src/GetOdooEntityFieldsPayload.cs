/*
 * Models a JSON-RPC 2.0 call request body for serialising with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooEntityFieldsPayload
    {
        public string jsonrpc { get; set; } = "2.0";
        public string method { get; set; } = "call";
        /// <summary>
        /// Written out as the key "params", which C# reserves as a keyword.
        /// </summary>
        [JsonProperty("params")]
        public GetOdooEntityFieldsPayloadParams odooParams { get; set; }
    }
}
