/*
 * One crm.lead record as returned by search_read; id is nullable so records without one can be
 * skipped, and user_id stays object to hold either false or an id-and-name array.
 */
using System.Web;

namespace BELMEVIODatasourceOdooNew
{
    public class GetOdooLeadsResponseItem
    {
        public int? id { get; set; }
        public string display_name { get; set; }
        public string phone { get; set; }
        public string email_normalized { get; set; }
        public string partner_name { get; set; }
        public string zipcode { get; set; }
        public string function { get; set; }
        public string street { get; set; }
        public string street2 { get; set; }
        public string zip { get; set; }
        public string city { get; set; }
        public string mobile { get; set; }
        public object user_id { get; set; }
    }
}
