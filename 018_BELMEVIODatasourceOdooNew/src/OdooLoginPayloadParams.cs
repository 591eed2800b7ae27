/*
 * Params for the common service's login; args are database, user, password, in order.
 */
using System.Collections.Generic;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class OdooLoginPayloadParams
    {
        public string service { get; set; } = "common";
        public string method { get; set; } = "login";
        public List<string> args { get; set; }
    }
}
