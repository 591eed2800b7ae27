/*
 * Reply to a res.partner search_read: one item per returned partner, or an error.
 */
using System.Collections.Generic;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooPartnersResponse
    {
        public List<GetOdooPartnersResponseItem> result { get; set; }
        public OdooError error { get; set; }
    }
}
