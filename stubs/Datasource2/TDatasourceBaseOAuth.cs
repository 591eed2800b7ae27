/*
 * Stand-in for the host program's datasource SDK (the real one can't be had): the base of the
 * plug-ins that sign in with OAuth tokens. InitializeDatasource takes AccessToken and RefreshToken
 * from the settings and, when no access token is given, asks the plug-in's GetTokens for one. The
 * host reads the refresh token that the plug-in holds in the end (it may have traded it for a new one).
 */
using Newtonsoft.Json;

namespace CloudCTI.Datasource2
{
    public abstract class TDatasourceBaseOAuth : TDatasourceBase
    {
        private class TokenSettings
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
        }

        protected string mAccessToken = "";
        protected string mRefreshToken = "";

        /// <summary>The plug-in's current refresh token, for the host to keep for the next run.</summary>
        public string RefreshToken => mRefreshToken;

        /// <summary>Trades aRefreshToken for new tokens; returns the access token, empty on failure.</summary>
        protected abstract string GetTokens(string aRefreshToken);

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            var vTokens = JsonConvert.DeserializeObject<TokenSettings>(aJsonDatasourceSettings ?? "") ?? new TokenSettings();
            mAccessToken = vTokens.AccessToken ?? "";
            mRefreshToken = vTokens.RefreshToken ?? "";
            if (mAccessToken == "" && string.IsNullOrEmpty(GetTokens(mRefreshToken)))
            {
                // The plug-in's own requests then fail and tell the user why.
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "No access token could be retrieved with the refresh token");
            }
        }
    }
}
