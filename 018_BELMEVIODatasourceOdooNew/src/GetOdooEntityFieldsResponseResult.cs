using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooEntityFieldsResponseResult
    {
        // Key for mobile field, that may not be present for all instances
        public object mobile { get; set; }  
    }
}
