/*
 * Turns the service's user list into rows for a caller-lookup datasource, with sign-in through an
 * OAuth refresh token. InitializeDatasource must run first: it checks the settings, picks the
 * sandbox or live API domain, UI domain and client credentials, and passes the settings to the
 * base class. GetTokens swaps a refresh token for new access and refresh tokens, kept in the
 * inherited mAccessToken and mRefreshToken fields. AddDatasourceRows then fetches every user in
 * one authorised request and emits one row per distinct phone number, with columns in the order
 * CreateDatasourceFields declares them. DatasourceGetInfo exposes the current access token and its
 * expiry.
 */
using CloudCTI;
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace BELMEVIODatasourceLawVu
{
    public class TDatasourceLawVu : TDatasourceBaseOAuth
    {
        private LawVuSettings mSettings;
        private string mClientId = string.Empty;
        private string mClientSecret = string.Empty;
        private string mApiBaseDomain = string.Empty;
        private string mBaseUiDomain = string.Empty;
        /// <summary>
        /// Changed only by GetTokens; until a token reply arrives it holds the time this object was
        /// created.
        /// </summary>
        private DateTime mTokenExpiresAt = DateTime.UtcNow;
        /// <summary>
        /// Counts users that had at least one phone number, not rows; nothing shown resets it
        /// between calls.
        /// </summary>
        private int mUsersFound = 0;

        /// <summary>
        /// The whole user list comes back in one request, so this always returns false, and aIndex
        /// is set to the user count rather than the row count.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                AddDatasourceRowsUsers(aList);

                FireProgressInfoEvent(TDatasourceStatusEnum.ImportAll, mUsersFound, aTotal);
                aIndex = mUsersFound;
            }
            catch (DatasourceHttpException E)
            {
                // A 401 gets its own message; both branches end in LogErrorAndThrow. Exceptions of
                // other types pass through unchanged.
                if (E.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Failed to retrieve the token, Please check your settings. Error:"+E.ResponseError);
                }
                LogErrorAndThrow("Failed to retrieve the token. Please check your settings. Error="+ E.ResponseError);
            }

            return false;
        }

        /// <summary>
        /// Appends rows to aList for each user with an id and a phone number. A user whose mobile
        /// and direct numbers are the same string collapses to one row through the HashSet. The
        /// match is exact and happens before trimming, so "021" and "021 " would both be kept.
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList)
        {
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + mAccessToken }
            };

            string responseData;
            // The bearer header carries the inherited mAccessToken, so a token must have been
            // obtained before this call. The 30 passed here goes to the base HttpGet unexplained.
            HttpGet(
                $"{mApiBaseDomain}/account-apis/v1/users",
                null,
                "application/json",
                headers,
                30,
                out responseData,
                1,
                2);

            // An empty or blank body adds no rows and raises no error.
            if (string.IsNullOrWhiteSpace(responseData))
            {
                return;
            }

            // The body is read as a bare JSON array of users, not an object wrapping a Users list.
            var response = JsonConvert.DeserializeObject<List<LawVuGetUsersResponseItem>>(responseData);

            if (response == null || response.Count == 0)
            {
                return;
            }

            foreach (var item in response)
            {
                // Null entries and entries with a blank id are skipped.
                if (string.IsNullOrWhiteSpace(item?.id)) {
                    continue;
                }

                var phones = new HashSet<string>();
                if (!string.IsNullOrWhiteSpace(item.mobilePhone))
                {
                    phones.Add(item.mobilePhone);
                }

                if (!string.IsNullOrWhiteSpace(item.directPhone))
                {
                    phones.Add(item.directPhone);
                }

                // Users with no phone number are skipped and not counted in mUsersFound.
                if (phones.Count <= 0)
                {
                    continue;

                }
                mUsersFound++;

                var userId = item.id;
                var organization = item.organisationName ?? string.Empty;
                var email = item.email ?? string.Empty;
                var displayName = item.userFullName ?? string.Empty;
                // Opens the user's profile page on the UI domain chosen in InitializeDatasource.
                var popUpUri = $"{mBaseUiDomain}/#/people/{userId}/details/profile";

                foreach (var phone in phones)
                {
                    var list = new List<string>
                    {
                        phone,
                        userId,
                        organization,
                        email,
                        displayName,
                        popUpUri
                    };
                    // Nulls were replaced with empty strings above, so Trim cannot throw here. The
                    // six values must stay in the field order that CreateDatasourceFields
                    // declares.
                    aList.Add(list.Select(d=>d.Trim()).ToArray());
                }
            }
           
        }
      
        /// <summary>
        /// Declares the six columns in the exact order of the arrays built in
        /// AddDatasourceRowsUsers.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "Phone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "ID",
                FieldLabel = "ID",
                FieldType =  TDatasourceFieldTypeEnum.Alphanumeric,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Organization",
                FieldLabel = "Organization",
                FieldType = TDatasourceFieldTypeEnum.Title,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.Email,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.Name,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.Uri,
                Disabled = false
            });
        }

        /// <summary>
        /// Both tokens are cleared first, so any failure returns an empty string. HTTP errors are
        /// logged rather than thrown, and a null reply leaves the tokens empty. Example: expires_in
        /// of 3600 sets mTokenExpiresAt to now plus 3600 seconds, and a missing expires_in gives
        /// now plus one hour.
        /// </summary>
        protected override string GetTokens(string aRefreshToken)
        {
            mAccessToken = "";
            mRefreshToken = "";
            if (!string.IsNullOrEmpty(aRefreshToken))
            {
                // Each value is URL-escaped so that characters such as & or = inside the
                // credentials cannot break the form body.
                var content =
                    $"grant_type=refresh_token&client_id={UrlEncode(mClientId)}&client_secret={UrlEncode(mClientSecret)}&refresh_token={UrlEncode(aRefreshToken)}";

                try
                {
                    var responseData = "";
                    HttpPost($"{mApiBaseDomain}/account-apis/v1/auth/token",
                        content,
                        "application/x-www-form-urlencoded",
                        Encoding.UTF8,
                        null,
                        "application/json",
                        null,
                        30,
                        ref responseData,
                        1,
                        2);

                    if(string.IsNullOrWhiteSpace(responseData))
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Error, "Received a null response while retrieving tokens from LawVu.");
                        return string.Empty;
                    }
                    var tokenResponse = JsonConvert.DeserializeObject<LawVuGetTokensResponse>(responseData);

                    if (tokenResponse != null)
                    {
                        mAccessToken = tokenResponse.access_token ?? "";
                        mRefreshToken = tokenResponse.refresh_token ?? "";
                        if (tokenResponse.expires_in.HasValue)
                        {
                            mTokenExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.expires_in.Value);
                        }
                        else
                        {
                            mTokenExpiresAt = DateTime.UtcNow.AddHours(1);
                        }
                    }
                }
                catch (DatasourceHttpException E)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, $"LawVu refreshing token failed. Error={E.ResponseError}");
                }
            }
            return mAccessToken;
        }

        /// <summary>
        /// Throws ArgumentException when the JSON is null or has no refresh token. The domains and
        /// credentials must be set before the base call, because every request built later reads
        /// them.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            mSettings = JsonConvert.DeserializeObject<LawVuSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                throw new ArgumentException("Invalid LawVu Datasource settings");
            }

            if (string.IsNullOrEmpty(mSettings.RefreshToken))
            {
                throw new ArgumentException("Missing setting refresh token");
            }
            if (mSettings.SandboxEnvironment)
            {
                mApiBaseDomain = "https://api-sandbox.lawvu.com";
                mBaseUiDomain = "https://demo.lawvu.com";
                mClientId = "YOUR_SANDBOX_CLIENT_ID";
                mClientSecret = "YOUR_SANDBOX_CLIENT_SECRET";
            }
            else
            {
                mApiBaseDomain = "https://api.lawvu.com";
                mBaseUiDomain = "https://go.lawvu.com";
                mClientId = "";
                mClientSecret = "";
            }

            base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);
            //Don't save the tokens in the settings
            mSettings.AccessToken = "";
        }

        protected override string DatasourceCaption()
        {
            return "LawVu";
        }

        /// <summary>
        /// Only the exact, case-sensitive key "ActiveSettings" returns data: a dictionary holding
        /// the current access token and its expiry. Any other key returns null.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Trace, "DatasourceGetInfo (Info=" + aInfo + ")");
            if (aInfo == "ActiveSettings")
            {
                var result = new Dictionary<string, object>();
                result["AccessToken"] = mAccessToken;
                result["TokenExpiresAt"] = mTokenExpiresAt;
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Treats null as an empty string and escapes every reserved character with
        /// Uri.EscapeDataString.
        /// </summary>
        protected static string UrlEncode(string aValue)
        {
            return Uri.EscapeDataString(aValue ?? string.Empty);
        }
    }
}
