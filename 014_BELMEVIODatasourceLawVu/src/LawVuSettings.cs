/*
 * Plain data classes for the contact import: the stored datasource settings, and the shapes of the
 * token and user JSON replies, whose lowercase property names match the JSON keys when
 * Newtonsoft.Json deserializes them.
 */
using System.Collections.Generic;

namespace BELMEVIODatasourceLawVu
{
    public class LawVuSettings
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    
        /// <summary>
        /// False selects the live environment; true makes InitializeDatasource switch to the
        /// sandbox API and UI domains and client credentials.
        /// </summary>
        public bool SandboxEnvironment { get; set; } = false;
    }

    public class LawVuGetTokensResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        /// <summary>
        /// Nullable because the reply may omit it; GetTokens then assumes an expiry one hour after
        /// the refresh.
        /// </summary>
        public int? expires_in { get; set; }
    }

    public class LawVuGetUsersResponse
    {
        public List<LawVuGetUsersResponseItem> Users { get; set; }    
    }

    public class LawVuGetUsersResponseItem
    {
        public string id { get; set; }
        public string organisationName { get; set; }
        public string directPhone { get; set; }
        public string mobilePhone { get; set; }
        public string email { get; set; }
        public string userFullName { get; set; }
    }
}
