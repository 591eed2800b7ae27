/*
 * Reply to fields_get; result shows whether mobile exists, error holds failures.
 */
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooEntityFieldsResponse
    {
        public GetOdooEntityFieldsResponseResult result { get; set; }
        public OdooError error { get; set; }
    }
}
