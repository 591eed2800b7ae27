using System.Collections.Generic;

namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// Root response object for https://api.apex27.co.uk/contacts?page=1&pageSize=100
    /// </summary>
    public class GetApex27ContactsResponse
    {
        /// <summary>List of contacts in the current page</summary>
        public List<GetApex27ContactsResponseItem> contacts { get; set; }
    }
}
