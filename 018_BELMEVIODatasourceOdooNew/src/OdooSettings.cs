/*
 * Connection settings read from frontend JSON; each must be non-blank before login.
 */
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class OdooSettings
    {
        public string url { get; set; }
        public string database { get; set; }
        public string user { get; set; }
        public string password { get; set; }
    }
}
