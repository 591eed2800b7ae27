/*
 * Login reply; its object result holds either a numeric uid or false.
 */
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooLoginResponse
    {
        public object result { get; set; }
        public OdooError error { get; set; }
    }
}
