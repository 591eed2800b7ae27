using System.Collections.Generic;

namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// Root response object for https://api.apex27.co.uk/users?page=1&pageSize=100
    /// </summary>
    public class GetApex27UsersResponse
    {
        /// <summary>List of users in the current page</summary>
        public List<GetApex27UsersResponseItem> Users { get; set; }
    }
}
