/*
 * Keyword arguments for search_read: fields to return, page size and starting offset.
 */
using System.Collections.Generic;
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooEntitiesPayloadParamsFields
    {
        public List<string> fields { get; set; }
        public int limit { get; set; }
        public int offset { get; set; }
    }
}
