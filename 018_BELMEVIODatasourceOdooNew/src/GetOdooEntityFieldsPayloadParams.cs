/*
 * Holds the JSON-RPC params: service object, method execute_kw, and positional args, null until
 * set.
 */
using System.Collections.Generic;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooEntityFieldsPayloadParams
    {
        public string service { get; set; } = "object";
        public string method { get; set; } = "execute_kw";
        public List<object> args { get; set; }
    }
}
