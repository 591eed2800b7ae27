/*
 * Reply to a crm.lead search_read: one item per returned lead, or an error.
 */
using System.Collections.Generic;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooLeadsResponse
    {
        public List<GetOdooLeadsResponseItem> result { get; set; }
        public OdooError error { get; set; }
    }
}
