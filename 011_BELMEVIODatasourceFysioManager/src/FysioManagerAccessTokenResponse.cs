/*
 * Holds the token endpoint's JSON reply; only access_token is read after deserialization.
 */
namespace BELMEVIODatasourceFysioManager
{
    public class FysioManagerAccessTokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }


    }
}
