/*
 * Imports contact phone numbers from a work-management service's REST API as rows for the
 * datasource base class. InitializeDatasource checks the JSON settings for a refresh token and
 * hands them to the base. GetTokens trades a refresh token for a new access token.
 * ValidateGetDataRequest runs GetApps, which collects every app labelled "contacts" into mApps.
 * AddDatasourceRows then walks those apps in list order, and each AddDatasourceRowsContacts call
 * fetches up to 500 items and turns every phone number into a six-column row in the order
 * CreateDatasourceFields declares. Each AppRecord keeps its own offset and done flag, so a later
 * call resumes where the previous one stopped.
 */
using System;
using System.Linq;
using CloudCTI.Datasource2;
using System.Net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using static CloudCTI.Datasource2.TDatasourceBase;

namespace SysaTor
{
    /// <summary>
    /// Settings parsed from the datasource's JSON settings; InitializeDatasource rejects them when
    /// RefreshToken is empty.
    /// </summary>
    public class PodioSettings
    {
        public PodioSettings()
        {
        }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Body of the token refresh request; Json.NET writes the property names as they stand, so
    /// these lower-case underscore names become the JSON keys sent.
    /// </summary>
    public class PodioGetTokensBody
    {
        public PodioGetTokensBody()
        {
        }

        public string grant_type { get; set; }
        public string client_id { get; set; }
        public string redirect_uri { get; set; }
        public string client_secret { get; set; }
        public string refresh_token { get; set; }
    }

    /// <summary>
    /// Token reply; expires_in is in seconds and nullable, so a reply without it leaves
    /// mTokenExpiresAt unchanged.
    /// </summary>
    public class PodioGetTokensResponse
    {
        public PodioGetTokensResponse()
        {
        }
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int? expires_in { get; set; }
    }

    public class PodioGetAppsResponse
    {
        public PodioGetAppsResponse()
        {
        }

        public List<PodioGetAppsResponseApp> apps { get; set; }
    }

    /// <summary>
    /// One entry of the app list read by GetApps; entries lacking app_id or url_label are skipped
    /// there.
    /// </summary>
    public class PodioGetAppsResponseApp
    {
        public PodioGetAppsResponseApp()
        {
        }

        public int? app_id { get; set; }
        public string url_label { get; set; }
    }

    /// <summary>
    /// Paging state for one contacts app: ContactsOffset grows by 500 after each page that had
    /// items, and ContactsDone stops further requests for it. AppId is kept as text because it is
    /// only pasted into the request path.
    /// </summary>
    public class AppRecord
    {
        public string AppId { get; set; } = "";
        public bool ContactsDone { get; set; } = false;
        public int ContactsOffset { get; set; } = 0;
    }

    /// <summary>
    /// Reply of the filter request; only items is read, and it starts as an empty list so a reply
    /// without that key reads as an empty page.
    /// </summary>
    public class PodioGetContactsResponse
    {
        public PodioGetContactsResponse()
        {
        }

        public int total { get; set; }
        public int filtered { get; set; }
        public List<PodioGetContactsResponseItem> items { get; set; } = new List<PodioGetContactsResponseItem>();
    }
    public class PodioGetContactsResponseItem
    {
        public PodioGetContactsResponseItem()
        {
        }

        public int? app_item_id { get; set; }
        public string link { get; set; }
        public string title { get; set; }
        public List<PodioGetContactsResponseItemField> fields { get; set; }
    }
    public class PodioGetContactsResponseItemField
    {
        public PodioGetContactsResponseItemField()
        {
        }

        public string label { get; set; }
        public string type { get; set; }
        public List<PodioGetContactsResponseItemFieldValue> values { get; set; }
    }
    /// <summary>
    /// value is kept as a raw JToken because emails read it with ToString and phones with
    /// Value&lt;string&gt;.
    /// </summary>
    public class PodioGetContactsResponseItemFieldValue
    {
        public PodioGetContactsResponseItemFieldValue()
        {
        }

        public JToken value { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// 
    /// Podio API documentatie :
    /// https://developers.podio.com/doc/contacts/get-contacts-42949038
    /// </summary>
    public class TDatasourcePodio : TDatasourceBaseOAuth
    {
        private PodioSettings mSettings;
        /// <summary>
        /// Starts at construction time and moves only when a token reply carries expires_in;
        /// DatasourceGetInfo reports it.
        /// </summary>
        private DateTime mTokenExpiresAt = DateTime.UtcNow;
        private const string cClientId = "<CLIENT_ID>";
        /// <summary>
        /// Filled by GetApps; with no records AddDatasourceRows adds nothing and returns false.
        /// </summary>
        private List<AppRecord> mApps = new List<AppRecord>();
        private const string cClientSecret = "<CLIENT_SECRET>";
        private const string cApiBaseDomain = "https://api.podio.com";

        /// <summary>
        /// Counts contacts that gave at least one phone number, not rows: a contact with two
        /// numbers adds two rows but one count.
        /// </summary>
        private int mContactsFound = 0;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {

            foreach (AppRecord vApp in mApps)
            {
                try
                {
                    // The check runs before each page, so a page is never split: with aRequestSize
                    // 100 and a first page giving 480 rows, the list ends with 480 rows. Apps
                    // already marked done are skipped at once.
                    while (aList.Count < aRequestSize && !vApp.ContactsDone)
                    {
                        AddDatasourceRowsContacts(aList, vApp);
                        FireProgressInfoEvent(TDatasourceStatusEnum.pisProcessing, mContactsFound, aTotal);
                    }

                    // Stops walking the apps once the list is full, leaving the later apps'
                    // offsets untouched for the next call.
                    if (aList.Count >= aRequestSize)
                    {
                        break;
                    }
                }
                catch (DatasourceHttpException e)
                {
                    // An HTTP failure on a page request is logged through LogErrorAndThrow, with a
                    // separate message for 401.
                    if (e.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        LogErrorAndThrow("Failed to retrieve the token, Please check your settings. Error:" + e.ResponseError);
                    }
                    else
                    {
                        LogErrorAndThrow("Failed to retrieve the token. Please check your settings. Error=" + e.ResponseError);
                    }
                }
            }


            // aIndex reports contacts found across all calls on this instance, not the number of
            // rows.
            aIndex = mContactsFound;

            // The result is true while at least one app still has pages left.
            var vDone = true;
            foreach (AppRecord vApp in mApps)
            {
                if (!vApp.ContactsDone)
                {
                    vDone = false;
                    break;
                }
            }

            return !vDone;
        }
        /// <summary>
        /// Fetches one page for aApp from its current offset and appends one row per phone number.
        /// An empty body or a reply without items marks the app done.
        /// </summary>
        protected void AddDatasourceRowsContacts(List<string[]> aList, AppRecord aApp )
        {

            bool vContactAdded = false;

            var jsonObject = new { limit = 500, offset = aApp.ContactsOffset };
            string jsonString = JsonConvert.SerializeObject(jsonObject);
            // Uses whatever mAccessToken currently holds; this method never refreshes it.
            Dictionary<string, string> vHeaderValues = new Dictionary<string, string> { { "Authorization", "Bearer " + mAccessToken } };
            // The body is {"limit":500,"offset":N}; the third page of an app sends offset 1000.
            HttpPost(cApiBaseDomain + "/item/app/" + aApp.AppId + "/filter", jsonString,  "application/json", Encoding.UTF8, null, "application/json", vHeaderValues, 30, out string vJsonGetAllResult);

            if (string.IsNullOrWhiteSpace(vJsonGetAllResult))
            {
                aApp.ContactsDone = true;
                return;
            }

            var contactsResponse = JsonConvert.DeserializeObject<PodioGetContactsResponse>(vJsonGetAllResult);

            if (contactsResponse == null || contactsResponse.items == null || contactsResponse.items.Count == 0 )
            {
                aApp.ContactsDone = true;
                return;
            }

            foreach (var contact in contactsResponse.items)
            {
                if (contact == null)
                {
                    continue;
                }

                // Any non-null item marks the page as having content, which advances the offset
                // even if the item has no phone number.
                vContactAdded = true;

                string vEmailAddress = string.Empty;
                // Stays null when the item has no fields, so such an item adds no rows.
                List<KeyValuePair<string, string>> accumulatedPhoneNumbers = null;

                if (contact.fields != null)
                {
                    accumulatedPhoneNumbers = new List<KeyValuePair<string, string>>();

                    foreach (var field in contact.fields)
                    {
                        if (field == null)
                        {
                            continue;
                        }

                        switch (field.type)
                        {
                            case "email":

                                // Keeps the first email field with a non-empty first value;
                                // continue acts on the field loop, so later email fields are
                                // skipped.
                                if (!string.IsNullOrEmpty(vEmailAddress))
                                {
                                    continue;
                                }

                                // Only the first value of the field is read; missing values give
                                // an empty string.
                                vEmailAddress = field.values?.FirstOrDefault()?.value?.ToString() ?? string.Empty;
                                break;

                            case "phone":
                                // Every value of every phone field is kept with its own type, so
                                // an item with two numbers gives two pairs and later two rows.
                                if (field.values != null && field.values.Count > 0)
                                {
                                    foreach (var v in field.values)
                                    {
                                        // Blank numbers are dropped here and never produce rows.
                                        string phoneNumber = v.value?.Value<string>();
                                        if (!string.IsNullOrWhiteSpace(phoneNumber))
                                        {
                                            accumulatedPhoneNumbers.Add(new KeyValuePair<string, string>(v.type, phoneNumber));
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }

                if (accumulatedPhoneNumbers != null && accumulatedPhoneNumbers.Count > 0)
                {

                    // Counted once per contact, before its rows are added.
                    mContactsFound++;
                    // link fills PopUpUri, app_item_id fills ID and title fills DisplayName, each
                    // empty when absent.
                    var vPopUpUri = contact.link ?? string.Empty;
                    var vItemId = contact.app_item_id?.ToString() ?? string.Empty;
                    var vDisplayName = contact.title ?? string.Empty;

                    foreach (var phone in accumulatedPhoneNumbers)
                    {
                        // Values follow the field order declared in CreateDatasourceFields: Phone,
                        // ID, DisplayName, Email, PhoneType, PopUpUri. Email, ID, name and link
                        // repeat on each of the contact's rows.
                        List<string> vRowValues = new List<string>
                        {
                            phone.Value,
                            vItemId,
                            vDisplayName,
                            vEmailAddress,
                            phone.Key,
                            vPopUpUri
                        };

                        // Every value is trimmed before the row is stored.
                        aList.Add(vRowValues.Select(d => d.Trim()).ToArray());
                    }
                }
            }
                               
            // A page at offset 0 with items sets the next request to 500. A page whose items were
            // all null ends the app.
            if (vContactAdded)
            {
                aApp.ContactsOffset += 500;
            } else
            {
                aApp.ContactsDone = true;
            }            

        }
        /// <summary>
        /// Declares six columns in the same order AddDatasourceRowsContacts builds its row values.
        /// </summary>
        protected override void CreateDatasourceFields()
        {

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "Phone",
                FieldType = TDatasourceFieldTypeEnum.String,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "ID",
                FieldLabel = "ID",
                FieldType = TDatasourceFieldTypeEnum.Integer,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.String,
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
                Identifier = "PhoneType",
                FieldLabel = "PhoneType",
                FieldType = TDatasourceFieldTypeEnum.String,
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
        /// Get access / refresh token
        /// https://developers.podio.com/authentication/server
        /// </summary>
        /// <param name="aRefreshToken"></param>
        /// <returns></returns>
        protected override string GetTokens(string aRefreshToken)
        {

            // Both tokens are cleared first, so a failed or unreadable reply leaves them empty and
            // the method returns an empty string.
            mAccessToken = "";
            mRefreshToken = "";


            // Without a refresh token no request is made and the empty access token is returned.
            if (!string.IsNullOrEmpty(aRefreshToken))
            {
                PodioGetTokensBody vBody = new PodioGetTokensBody
                {
                    grant_type = "refresh_token",
                    client_id = cClientId,
                    redirect_uri = "https://auth.bravalor.example/webapi/oauth2",
                    client_secret = cClientSecret,
                    refresh_token = aRefreshToken
                };

                try
                {
                    HttpPost(cApiBaseDomain + "/oauth/token/v2", JsonConvert.SerializeObject(vBody), "application/json", Encoding.UTF8, null, "application/json", null, 30000, out string vJsonGetTokensResult);

                    PodioGetTokensResponse vTokens = JsonConvert.DeserializeObject<PodioGetTokensResponse>(vJsonGetTokensResult);
                    if (vTokens != null)
                    {
                        // Both tokens are replaced by the reply's, and an absent one is stored as
                        // empty; the new refresh token is the one to pass next time.
                        mAccessToken = vTokens.access_token ?? "";
                        mRefreshToken = vTokens.refresh_token ?? "";
                        if (vTokens.expires_in.HasValue)
                        {
                            // With expires_in 3600, mTokenExpiresAt becomes one hour after the
                            // current UTC time.
                            mTokenExpiresAt = DateTime.UtcNow.AddSeconds(vTokens.expires_in.Value);
                        }
                    }

                }
                catch (DatasourceHttpException e)
                {
                    // The HTTP failure is only logged; the caller sees it as an empty return
                    // value.
                    FireLogEvent(TDatasourceLogLevelEnum.llError, "Podio refreshing token failed. Error=" + e.ResponseError);
                }
            }

            return mAccessToken;
        }
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // JSON that parses to null is rejected before any token work.
            mSettings = JsonConvert.DeserializeObject<PodioSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid Podio Datasource settings");
            }

            if (string.IsNullOrEmpty(mSettings.RefreshToken))
            {
                throw new ArgumentException("Missing setting refresh token");
            }

            // The base receives the settings re-serialized from the parsed object, so JSON
            // properties other than the two tokens are dropped before it sees them.
            base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);

            // Only this local copy is blanked; the base has already received the access token.
            mSettings.AccessToken = ""; // no more use

        }


        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            // A data request is accepted only if the app list loads, and this is where mApps gets
            // filled.
            return GetApps();
        }

        protected bool GetApps()
        {
            
            var vApiUri = cApiBaseDomain + "/app";

            Dictionary<string, string> vHeaderValues = new Dictionary<string, string> { { "Authorization", "Bearer " + mAccessToken } };

            try
            {
                HttpGet(vApiUri, null, "application/json", vHeaderValues, 30, out string vJsonGetAppResult);

                // The reply is read as a bare JSON array of apps; a null or empty list goes to
                // LogErrorAndThrow.
                var vApps = JsonConvert.DeserializeObject<List<PodioGetAppsResponseApp>>(vJsonGetAppResult);

                if (vApps == null || vApps.Count == 0)
                {
                    LogErrorAndThrow("No application found");
                }

                // Each data request lists the apps anew, so an earlier request's records go.
                mApps.Clear();
                foreach (var vApp in vApps)
                {
                    if (vApp == null || !vApp.app_id.HasValue || string.IsNullOrEmpty(vApp.url_label) )
                    {
                        continue; 
                    }
                    
                    // Only apps whose url_label is exactly "contacts" are imported; the comparison
                    // is case-sensitive.
                    if ( vApp.url_label == "contacts")
                    {
                        // Each new record starts at offset 0 and not done, so every contacts app
                        // is paged from its start.
                        mApps.Add(new AppRecord()
                        {
                            AppId = vApp.app_id.ToString(),
                            ContactsOffset = 0,
                            ContactsDone = false
                        });
                    }
                }

                return true;
            }
            catch (DatasourceHttpException e)
            {
                // A 401 means the bearer token was refused, and it gets its own message.
                if (e.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Failed to retrieve applications, The provided token is invalid. Error:" + e.ResponseError);
                }
                else
                {
                    LogErrorAndThrow("Failed to retrieve applications. Error=" + e.ResponseError);
                }
            }

            return false;
        }

        protected override string DatasourceCaption()
        {
            return "Podio";
        }

        protected override object DatasourceGetInfo(string aInfo)
        {
            // Every query is logged at debug level. Only "ActiveSettings" is answered, with the
            // current access token and its expiry; any other key returns null.
            FireLogEvent(TDatasourceLogLevelEnum.llDebug, "DatasourceGetInfo (Info=" + aInfo + ")");

            if (aInfo == "ActiveSettings")
            {
                var vInfo = new Dictionary<string, object>();
                vInfo["AccessToken"] = mAccessToken;
                vInfo["TokenExpiresAt"] = mTokenExpiresAt;
                return vInfo;
            }

            return null;
        }

    }
}
