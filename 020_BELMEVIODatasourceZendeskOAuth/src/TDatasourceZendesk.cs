/*
 * Reads a Zendesk instance's users page by page over its REST API and turns each user who has a
 * phone number into one positional contact row. InitializeDatasource validates the JSON settings,
 * normalizes the instance URL and sets the first users page URL, then hands the settings to the
 * base class. GetTokens exchanges the refresh token for a bearer token used by every request.
 * ValidateGetDataRequest fills a shared id-to-name organization map, and AddDatasourceRows then
 * pulls user pages until enough rows are collected, looking up organization names in that map.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace BELMEVIODatasourceZendeskOAuth
{
    /// <summary>
    /// Shape of the JSON settings string parsed in InitializeDatasource; InstanceUrl and
    /// RefreshToken are required there.
    /// </summary>
    public class ZendeskSettings
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string InstanceUrl { get; set; }
    }

    /// <summary>
    /// Token endpoint reply; expires_in is nullable and GetTokens falls back to 1800 seconds when
    /// it is absent.
    /// </summary>
    public class ZendeskGetTokensResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int? expires_in { get; set; }
        public string error { get; set; }
        public string error_description { get; set; }
    }

    public class ZendeskGetOrganizationsResponse
    {
        public List<ZendeskGetOrganizationsResponseItem> organizations { get; set; }
        public ZendeskLinks links { get; set; }
    }

    public class ZendeskGetOrganizationsResponseItem
    {
        public long? id { get; set; }
        public string name { get; set; }
        public ZendeskLinks links { get; set; }
    }

    /// <summary>
    /// Cursor pagination link; an empty or missing next marks the last page in both the user and
    /// organization loops.
    /// </summary>
    public class ZendeskLinks
    {
        public string next { get; set; }
    }

    public class ZendeskGetUsersResponse
    {
        public List<ZendeskGetUsersResposneItem> users { get; set; }
        public ZendeskLinks links { get; set; }
    }

    public class ZendeskGetUsersResposneItem
    {
        public long? id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        /// <summary>
        /// Kept as a string, so GetUserOrganization matches it against keys made from the
        /// organization's long id, e.g. id 123 gives key "123".
        /// </summary>
        public string organization_id { get; set; }
    }

    public class TDatasourceZendesk : CloudCTI.Datasource2.TDatasourceBaseOAuth
    {
        /// <summary>
        /// Starts at the current time and only moves forward after a successful token response in
        /// GetTokens.
        /// </summary>
        private DateTime mTokenExpiresAt = DateTime.UtcNow;
        private string mInstanceUrl = string.Empty;
        private ZendeskSettings mSettings;

        /// <summary>
        /// Set once a user page is empty or has no next link; AddDatasourceRows stops looping and
        /// reports no more data.
        /// </summary>
        private bool mUsersDone = false;
        /// <summary>
        /// Holds the next users page URL and advances to each page's next link.
        /// </summary>
        private string mGetUsersUrl = string.Empty;
        /// <summary>
        /// Counts only users that produced a row, so it is also the index handed back to the
        /// caller.
        /// </summary>
        private int mUsersFound = 0;

        /// <summary>
        /// Static, so every instance in the process shares and adds to one organization map.
        /// </summary>
        private static Dictionary<string, string> mOrganizations = new Dictionary<string, string>();
        private const string cClientId = "YOUR_CLIENT_ID";
        private const string cClientSecret = "YOUR_CLIENT_SECRET";

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // Each call adds one whole page (up to 100 users), so the list can end above
                // aRequestSize; with a request size of 50 and a page of 100 users with phones, 100
                // rows come back.
                while (aList.Count < aRequestSize && !mUsersDone)
                {
                    AddDatasourceRowsUsers(aList);
                    FireProgressInfoEvent(CloudCTI.Datasource2.TDatasourceStatusEnum.Processing, mUsersFound, aTotal);
                }
            }
            catch (DatasourceHttpException ex)
            {
                if (ex.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Error querying users: Zendesk returned 401-Unauthorized. The provided access token is invalid - Server response: " + ex.ResponseBody);
                }
                LogErrorAndThrow("Error querying users: Server response: " + ex.ResponseBody);
            }

            // Reports progress as the running count of rows made across all pages, not as a page
            // position.
            aIndex = mUsersFound;
            // True while another users page remains to be fetched.
            return !mUsersDone;
        }

        protected void AddDatasourceRowsUsers(List<string[]> aList)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>() {
                {"Authorization", "Bearer " + mAccessToken }
            };

            string response;
            HttpGet(mGetUsersUrl, null, "application/json", headers, 30, out response);


            // Parse Response            
            ZendeskGetUsersResponse users = null;
            try
            {
                users = JsonConvert.DeserializeObject<ZendeskGetUsersResponse>(response);
            }
            catch (Exception ex)
            {
                LogErrorAndThrow("Received an invalid response object, " + ex.Message);
            }

            //Check if this was the last page
            if (users?.users == null || users.users.Count == 0)
            {
                mUsersDone = true;
                return;
            }

            // Process users
            foreach (var user in users.users)
            {
                // Users without an id or with a blank phone are skipped and not counted.
                if ((user?.id == null) || string.IsNullOrWhiteSpace(user.phone))
                {
                    continue;
                }

                mUsersFound++;
                string phone = user.phone;
                string id = user.id.ToString();
                string displayName = user.name ?? string.Empty;
                string email = user.email ?? string.Empty;
                string organisation = string.Empty;
                if (!string.IsNullOrWhiteSpace(user.organization_id))
                {
                    // Returns an empty string unless GetZendeskOrganizations loaded this
                    // organization earlier.
                    organisation = GetUserOrganization(user.organization_id);
                }
                string popUpUrl = $"{mInstanceUrl}/{id}/assigned_tickets";
                // Positions follow the field order in CreateDatasourceFields (ID, Phone,
                // DisplayName, Organization, Email, PopUpUri, PhoneLabel, Type), so both must
                // change together.
                var row = new List<string>
                        {
                            id,
                            phone,
                            displayName,
                            organisation,
                            email,
                            popUpUrl,
                            "Phone",
                            "User"
                        };

                // Every value is non-null by this point (id and phone checked, name and email
                // defaulted), so Trim cannot fail on a null.
                aList.Add(row.Select(d => d.Trim()).ToArray());
            }

            //Check if this was the last page
            if (string.IsNullOrWhiteSpace(users.links?.next))
            {
                mUsersDone = true;
                return;
            }

            // There are more requests to do...
            mGetUsersUrl = users.links.next;

            return;
        }

        protected override void CreateDatasourceFields()
        {
            // The order of these fields defines the column positions of each row built in
            // AddDatasourceRowsUsers.
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.PhoneNumber, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.DisplayName, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.Company, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.DisplayEmail, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.PopUpUrl, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.String, Disabled = false });
        }

        protected override string GetTokens(string aRefreshToken)
        {
            // Clearing both tokens first means every failure path below leaves them empty and
            // returns an empty string.
            mAccessToken = "";
            mRefreshToken ="";
            // With no refresh token no request is made and the empty access token is returned.
            if (!string.IsNullOrEmpty(aRefreshToken))
            {
                string url = $"{mInstanceUrl}/oauth/tokens";
                string requestData = $"grant_type=refresh_token&client_id={Uri.EscapeDataString(cClientId)}&client_secret={Uri.EscapeDataString(cClientSecret)}&refresh_token={Uri.EscapeDataString(aRefreshToken)}";         

                string response = null;
                try
                {
                    // The body is form-encoded with each value escaped, and the token endpoint
                    // lives under the normalized instance URL.
                    HttpPost(url, requestData, "application/x-www-form-urlencoded", Encoding.UTF8, null, "application/json", null, 30, ref response);
                    if (string.IsNullOrWhiteSpace(response))
                    {
                        FireLogEvent(CloudCTI.Datasource2.TDatasourceLogLevelEnum.Warning, "Received a null response while retrieving tokens from Zendesk.");
                        return string.Empty;
                    }

                    ZendeskGetTokensResponse parsedResponse = null;
                    try
                    {
                        parsedResponse = JsonConvert.DeserializeObject<ZendeskGetTokensResponse>(response);
                    }
                    catch (Exception ex)
                    {
                        LogErrorAndThrow($"Invalid Zendesk token response: {ex.Message}");
                    }

                    // A reply carrying either error field is treated as a hard failure rather than
                    // a warning.
                    if (!string.IsNullOrWhiteSpace(parsedResponse?.error) || !string.IsNullOrWhiteSpace(parsedResponse?.error_description))
                    {
                        LogErrorAndThrow($"Failed to get tokens from Zendesk, Error: {parsedResponse.error}");
                    }

                    // A reply missing either token only logs a warning and returns empty, keeping
                    // the previously cleared tokens.
                    if (string.IsNullOrWhiteSpace(parsedResponse?.access_token) || string.IsNullOrWhiteSpace(parsedResponse?.refresh_token))
                    {
                        FireLogEvent(CloudCTI.Datasource2.TDatasourceLogLevelEnum.Warning, $"Zendesk token refresh failed. Response: {response}");
                        return string.Empty;
                    }

                    mAccessToken = parsedResponse.access_token;
                    mRefreshToken = parsedResponse.refresh_token;
                    // Example: expires_in 7200 sets the expiry two hours from now; a missing value
                    // gives 30 minutes.
                    mTokenExpiresAt = (DateTime.UtcNow).AddSeconds(parsedResponse?.expires_in ?? 1800);
                }
                catch (DatasourceHttpException ex)
                {
                    // HTTP failures are logged as warnings, and the method then returns the access
                    // token cleared at the start.
                    FireLogEvent(CloudCTI.Datasource2.TDatasourceLogLevelEnum.Warning, $"Zendesk refreshing token failed. Error={ex.ResponseError}");
                }
            }

            return mAccessToken;
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // datasource settings
            mSettings = JsonConvert.DeserializeObject<ZendeskSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid Zendesk Datasource settings");
            }

            if (string.IsNullOrWhiteSpace(mSettings.InstanceUrl))
            {
                throw new ArgumentException("Missing setting instance URL");
            }

            if (string.IsNullOrWhiteSpace(mSettings.RefreshToken))
            {
                throw new ArgumentException("Missing setting refresh token");
            }

            // fix instance url
            NormalizeInstanceUrl();

            // default url for users:
            mGetUsersUrl = mInstanceUrl + "/api/v2/users.json?page[size]=100";

            // base.InitializeDatasource
            base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);

            // Cleared only after the base class has received its serialized copy.
            mSettings.AccessToken = "";
        }

        protected override List<string> GetAlwaysEnabledFields()
        {
            // Type and ID cannot be disabled, whatever the field selection.
            return new List<string>() { "Type", "ID" };
        }

        protected override bool ValidateGetDataRequest(CloudCTI.Datasource2.TDatasourceDataRequest aRequest)
        {
            // Organizations are loaded only when an integration id is set; the request is accepted
            // in every case.
            if (!string.IsNullOrEmpty(IntegrationGuid))
            {
                // try to get organizations
                GetZendeskOrganizations();
            }

            return true;
        }

        private void NormalizeInstanceUrl()
        {
            mInstanceUrl = mSettings.InstanceUrl.Trim().TrimEnd('/');
            if (!mInstanceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !mInstanceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                mInstanceUrl = "https://" + mInstanceUrl;
            }

            // check if user entered subdomain correctly
            try
            {
                var uri = new Uri(mInstanceUrl);
                string host = uri.Host;
                string[] hostParts = host.Split('.');
                // The subdomain is the first label of the host, e.g. "help-desk" from
                // "help-desk.zendesk.com".
                string subdomain = hostParts.Length > 0 ? hostParts[0] : "";

                // Splitting on hyphens means "help-desk" is checked as "help" and "desk", and
                // "help--desk" yields an empty part that is rejected.
                string[] labels = subdomain.Split('-');
                foreach (string label in labels)
                {
                    // Each part must be lowercase letters or digits.
                    if (string.IsNullOrWhiteSpace(label) || label.Length > 63 || !Regex.IsMatch(label, @"^[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?$"))
                    {
                        throw new ArgumentException($"Invalid Zendesk subdomain: '{subdomain}'");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed URI or the subdomain error above, is rethrown
                // as one ArgumentException naming the URL.
                throw new ArgumentException($"Invalid Zendesk instance URL: {mInstanceUrl}. {ex.Message}");
            }
        }

        protected override string DatasourceCaption()
        {
            return "Zendesk";
        }

        protected override object DatasourceGetInfo(string aInfo)
        {
            // Only "ActiveSettings" is answered, with the current token, base domain and expiry;
            // any other key gives null.
            if (aInfo == "ActiveSettings")
            {
                return new Dictionary<string, object>
                        {
                            { "AccessToken", mAccessToken },
                            { "ApiBaseDomain", mInstanceUrl },
                            { "ExpireAt", mTokenExpiresAt }
                        };
            }
            else
            {
                return null;
            }
        }

        protected string GetUserOrganization(string aOrganizationId)
        {
            // Unknown ids give an empty organization rather than an error.
            return mOrganizations.ContainsKey(aOrganizationId) ? mOrganizations[aOrganizationId] : string.Empty;
        }

        protected void GetZendeskOrganizations()
        {
            string url = $"{mInstanceUrl}/api/v2/organizations.json?page[size]=100";
            while (!string.IsNullOrWhiteSpace(url))
            {
                // The URL is cleared before each request, so the loop ends unless this page
                // supplies a next link.
                string locUrl = url;
                url = null;

                Dictionary<string, string> headers = new Dictionary<string, string>() {
                    {"Authorization", "Bearer " + mAccessToken }
                };

                string response;
                HttpGet(locUrl, null, "application/json", headers, 30, out response);



                // Parse Response            
                ZendeskGetOrganizationsResponse organizations = null;
                try
                {
                    organizations = JsonConvert.DeserializeObject<ZendeskGetOrganizationsResponse>(response);
                }
                catch (Exception ex)
                {
                    LogErrorAndThrow("Received an invalid response object, " + ex.Message);
                }

                //Check if this was the last page
                if (organizations?.organizations == null || organizations.organizations.Count == 0)
                {
                    return;
                }

                // Process organizations
                foreach (var organization in organizations.organizations)
                {
                    if ((organization?.id == null) || string.IsNullOrWhiteSpace(organization.name))
                    {
                        continue;
                    }

                    // Later entries with the same id overwrite earlier names.
                    mOrganizations[organization.id.ToString()] = organization.name;
                }

                //Check if this was the last page
                if (!string.IsNullOrWhiteSpace(organizations.links?.next))
                {
                    url = organizations.links.next;
                }
            }
        }
    }
}
