/*
 * Feeds caller-identification rows into the datasource framework by reading an accounting-practice
 * web API with bearer tokens. InitializeDatasource checks the settings, GetTokens trades the
 * stored refresh token for an access token, and ValidateGetDataRequest builds the company-name map
 * that every later row lookup reads. AddDatasourceRows is then called repeatedly. Each call drains
 * relations first and users second, one page of 100 at a time, and keeps page counters and done
 * flags in fields between calls. Every phone number found becomes one eleven-column string row
 * whose order matches the fields declared in CreateDatasourceFields.
 */
namespace BELMEVIODatasourceAdminPulse
{

    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;

    using Newtonsoft.Json;

    using CloudCTI.Datasource2;


    /// <summary>
    /// Settings read from the datasource JSON. InitializeDatasource rejects them when RefreshToken
    /// is blank.
    /// </summary>
    public class AdminPulseSettings 
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Reply from the token endpoint. expires_in is in seconds and is nullable, so a missing value
    /// falls back to 3600 in GetTokens. A non-blank error means the request was refused.
    /// </summary>
    public class AdminPulseGetTokensResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int? expires_in { get; set; }
        public string error { get; set; }
    }

    public class AdminPulseGetRelationsResponse
    {
        public List<AdminPulseGetRelationsResponseItem> results { get; set; }
    }
    /// <summary>
    /// One relation record. type is a numeric code that AddDatasourceRowsRelations maps to a label,
    /// and either phone or mobile must be present for a row to be produced.
    /// </summary>
    public class AdminPulseGetRelationsResponseItem
    {
        public string id { get; set; }
        public string companyId { get; set; }
        public int type { get; set; }
        public string displayName { get; set; }
        public string country { get; set; }
        public string addressStreet { get; set; }
        public string addressStreet2 { get; set; }
        public string addressCity { get; set; }
        public string addressZipCode { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
    }

    /// <summary>
    /// The companies endpoint returns a bare JSON array, so this item is deserialized as a list
    /// rather than through a results wrapper.
    /// </summary>
    public class AdminPulseGetCompaniesResponse
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class AdminPulseGetUsersResponse
    {
        public List<AdminPulseGetUsersResponseItem> results { get; set; }
    }
    /// <summary>
    /// One staff record. Only its single phone field can yield a row.
    /// </summary>
    public class AdminPulseGetUsersResponseItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public string companyId { get; set; }
    }

    public class TDatasourceAdminPulse : TDatasourceBaseOAuth
    {
        /// <summary>
        /// Set only by GetTokens. Until the first successful token fetch it holds the construction
        /// time, and it is reported through DatasourceGetInfo.
        /// </summary>
        private DateTime mTokenExpiresAt = DateTime.UtcNow;

        private AdminPulseSettings mSettings;

        private const int cTimeOut = 30;

        private const string cClientId = "your-client-id";
        private const string cClientSecret = "your-client-secret";
        private const string cAdminPulseGetTokensUrl = "https://login.adminpulse.be/connect/token";
        private const string cAdminPulseBaseApiUrl = "https://api.adminpulse.be";
        private const string cAdminPulseAppUrl = "https://app.adminpulse.be";

        /// <summary>
        /// Maps company id to company name. It is null until GetCompanies runs, so both row
        /// builders depend on ValidateGetDataRequest having been called first.
        /// </summary>
        private Dictionary<string, string> mCompanies;


        /// <summary>
        /// The done flag, page and found fields carry paging state across AddDatasourceRows calls.
        /// Pages are zero-based, and the found counts are records, not rows.
        /// </summary>
        private bool mRelationsDone = false;
        private const int cPageSize = 100;
        private int mRelationsPage = 0;
        private int mRelationsFound = 0;

        private bool mUsersDone = false;
        private int mUsersPage = 0;
        private int mUsersFound = 0;


        /// <summary>
        /// Fills aList toward aRequestSize, finishing all relation pages before fetching any user
        /// pages. It reports progress after each page and returns true while either source still
        /// has pages. HTTP failures are turned into logged errors naming the source, with a
        /// separate message for 401.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // One page can add up to 200 rows (100 relations with two numbers each), so the
                // list can end up larger than aRequestSize.
                while (aList.Count < aRequestSize && !mRelationsDone)
                {
                    AddDatasourceRowsRelations(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.sFetchingData, mRelationsFound + mUsersFound, aTotal);
                }
            }
            catch (DatasourceHttpException e)
            {
                if(e.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($"Error querying relations: Admin Pulse returned 401-Unauthorized. The provided access token is invalid - Server response: {e.ResponseBody}");
                }

                LogErrorAndThrow($"Error querying relations: Server response: {e.ResponseBody}");
            }

            try
            {
                while (aList.Count < aRequestSize && !mUsersDone)
                {
                    AddDatasourceRowsUsers(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.sFetchingData, mRelationsFound + mUsersFound, aTotal);
                }
            }
            catch (DatasourceHttpException e)
            {
                if (e.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($"Error querying users: Admin Pulse returned 401-Unauthorized. The provided access token is invalid - Server response: {e.ResponseBody}");
                }

                LogErrorAndThrow($"Error querying users: Server response: {e.ResponseBody}");
            }

            // aIndex counts records with a phone, not rows. A relation with both a mobile and a
            // phone number adds two rows but raises the count by one.
            aIndex = mRelationsFound + mUsersFound;

            // Returns false only once both the relation and user paging have hit an empty or short
            // page.
            return !mRelationsDone || !mUsersDone;
        }

        /// <summary>
        /// Fetches the relation page at mRelationsPage and appends rows for it. It then either
        /// marks relations done or advances the page for the next call.
        /// </summary>
        protected void AddDatasourceRowsRelations(List<string[]> aList)
        {
            var url = $"{cAdminPulseBaseApiUrl}/relations?page={mRelationsPage}&pageSize={cPageSize}";

            var headers = GetAuthHeader();
            HttpGet(url, null, "application/json", headers, cTimeOut, out var response);

            AdminPulseGetRelationsResponse adminPulseRelations = null;
            try
            {
                adminPulseRelations = JsonConvert.DeserializeObject<AdminPulseGetRelationsResponse>(response);
            }
            catch (JsonException e)
            {
                LogErrorAndThrow("Received an invalid response object, " + e);
            }

            // An empty page also ends paging. With exactly 200 relations, pages 0 and 1 are full
            // and page 2 comes back empty.
            if (adminPulseRelations == null || adminPulseRelations.results == null || adminPulseRelations.results.Count == 0)
            {
                mRelationsDone = true;
                return;
            }

            foreach (var result in adminPulseRelations.results)
            {
                // Records without an id, or without both phone and mobile, produce no row and are
                // not counted.
                if (result == null || string.IsNullOrWhiteSpace(result.id) || (string.IsNullOrWhiteSpace(result.phone) && string.IsNullOrWhiteSpace(result.mobile)))
                {
                    continue;
                }

                ++mRelationsFound;

                var id = result.id;
                // Falls back to an empty organization when the id is blank or absent from the
                // company map, rather than failing the row.
                var company = string.IsNullOrWhiteSpace(result.companyId) ? string.Empty : (mCompanies.ContainsKey(result.companyId) ? mCompanies[result.companyId] : string.Empty);
                // 0 becomes "Company", 1 "Sole proprietor" and 2 "Person". Any other code leaves
                // the type empty.
                var type = result.type == 0 ? "Company" : result.type == 1 ? "Sole proprietor" : result.type == 2 ? "Person" : string.Empty;
                var name = result.displayName ?? string.Empty;
                var country = result.country ?? string.Empty;
                // The two street lines are joined with a space and trimmed, so both null gives ""
                // and only the second line gives that line alone.
                var address = $"{result.addressStreet ?? string.Empty} {result.addressStreet2 ?? string.Empty}".Trim();
                var city = result.addressCity ?? string.Empty;
                var zipCode = result.addressZipCode ?? string.Empty;
                var email = result.email ?? string.Empty;
                var popupUrl = $"{cAdminPulseAppUrl}/#/relations/detail/{id}";

                // The set drops a phone value that exactly equals the mobile value, so the same
                // number yields one row instead of two. Values differing only in spacing are kept
                // apart, because trimming happens later.
                var phoneNumbers = new HashSet<string>();

                if(!string.IsNullOrWhiteSpace(result.mobile))
                {
                    phoneNumbers.Add(result.mobile);
                }
                if(!string.IsNullOrWhiteSpace(result.phone))
                {
                    phoneNumbers.Add(result.phone);
                }

                foreach(var phoneNumber in phoneNumbers)
                {
                    // Column order must match CreateDatasourceFields: phone, id, organization,
                    // type, name, country, address, city, postal code, email, popup link. Every
                    // value is trimmed.
                    aList.Add(new List<string>
                    {
                        phoneNumber, id, company, type, name, country,
                        address, city, zipCode, email, popupUrl,
                    }.Select(d => d.Trim()).ToArray());
                }
            }

            // A page shorter than cPageSize is the last one. For example, 250 relations give pages
            // 0 and 1 of 100, then page 2 of 50 ends paging without another request.
            if (adminPulseRelations.results.Count < cPageSize)
            {
                mRelationsDone = true;
                return;
            }

            ++mRelationsPage;
        }

        /// <summary>
        /// Same paging and row layout as AddDatasourceRowsRelations, but against the users
        /// endpoint. It produces one row per user, with the type fixed to "User" and the address
        /// columns left empty.
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList)
        {
            var url = $"{cAdminPulseBaseApiUrl}/users?page={mUsersPage}&pageSize={cPageSize}";

            var headers = GetAuthHeader();
            HttpGet(url, null, "application/json", headers, cTimeOut, out var response);

            AdminPulseGetUsersResponse adminPulseUsers = null;
            try
            {
                adminPulseUsers = JsonConvert.DeserializeObject<AdminPulseGetUsersResponse>(response);
            }
            catch (JsonException e)
            {
                LogErrorAndThrow("Received an invalid response object, " + e);
            }

            if (adminPulseUsers == null || adminPulseUsers.results == null || adminPulseUsers.results.Count == 0)
            {
                mUsersDone = true;
                return;
            }

            foreach (var result in adminPulseUsers.results)
            {
                // Users without an id or phone are skipped and not counted in mUsersFound.
                if (result == null || string.IsNullOrWhiteSpace(result.id) || string.IsNullOrWhiteSpace(result.phone))
                {
                    continue;
                }

                ++mUsersFound;

                var id = result.id;
                var company = string.IsNullOrWhiteSpace(result.companyId) ? string.Empty : (mCompanies.ContainsKey(result.companyId) ? mCompanies[result.companyId] : string.Empty);
                var type = "User";
                var name = result.name ?? string.Empty;
                var country = string.Empty;
                var address = string.Empty;
                var city = string.Empty;
                var zipCode = string.Empty;
                var email = result.email ?? string.Empty;
                // Staff records link to the employees page instead of the relation detail page.
                var popupUrl = $"{cAdminPulseAppUrl}/#/employees/{id}";

                aList.Add(new List<string>
                    {
                        result.phone, id, company, type, name, country,
                        address, city, zipCode, email, popupUrl,
                    }.Select(d => d.Trim()).ToArray());
            }

            // A short page ends user paging. A full page moves to the next one on the next call.
            if (adminPulseUsers.results.Count < cPageSize)
            {
                mUsersDone = true;
                return;
            }

            ++mUsersPage;
        }


        /// <summary>
        /// Fields are declared in the same order as the values in each row array built by the two
        /// row methods.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            base.AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dftPhone, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dftSingleChoice, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dftShortText, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dftCountry, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.dftLongText, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dftCity, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "PostalCode", FieldLabel = "PostalCode", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dftEmail, Disabled = false });
            base.AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dftUrl, Disabled = false });
        }

        /// <summary>
        /// Exchanges aRefreshToken for a new access and refresh token pair and stores them with
        /// their expiry time. It returns the access token, or an empty string when no refresh token
        /// was given or the reply lacks either token.
        /// </summary>
        protected override string GetTokens(string aRefreshToken)
        {
            // Cleared first so that every early exit, including a caught HTTP failure, returns an
            // empty token.
            mAccessToken = "";
            mRefreshToken = "";

            if (!string.IsNullOrWhiteSpace(aRefreshToken))
            {
                // Form-encoded body, with each value escaped so characters such as '&' or '=' in a
                // token cannot split the fields.
                var tokensPost = $"grant_type=refresh_token&client_id={Uri.EscapeDataString(cClientId)}&client_secret={Uri.EscapeDataString(cClientSecret)}&refresh_token={Uri.EscapeDataString(aRefreshToken)}";

                try
                {
                    string result = null;
                    HttpPost(cAdminPulseGetTokensUrl, tokensPost, "application/x-www-form-urlencoded", Encoding.UTF8, null, "application/json", null, cTimeOut, ref result);

                    AdminPulseGetTokensResponse tokenResponse = null;
                    try
                    {
                        tokenResponse = JsonConvert.DeserializeObject<AdminPulseGetTokensResponse>(result);
                    }
                    catch(JsonException e)
                    {
                        LogErrorAndThrow($"Invalid Admin Pulse token response: {e.Message}");
                    }

                    if (tokenResponse == null)
                    {
                        LogErrorAndThrow("Admin Pulse returned an empty token response.");
                    }

                    if(!string.IsNullOrWhiteSpace(tokenResponse.error))
                    {
                        LogErrorAndThrow($"Failed to get tokens from Admin Pulse, Error: {tokenResponse.error ?? string.Empty}");
                    }

                    // A reply without an error but missing either token returns empty and leaves
                    // the stored tokens cleared.
                    if (string.IsNullOrWhiteSpace(tokenResponse.access_token) || string.IsNullOrWhiteSpace(tokenResponse.refresh_token))
                    {
                        return string.Empty;
                    }

                    mAccessToken = tokenResponse.access_token;
                    mRefreshToken = tokenResponse.refresh_token;
                    // With expires_in = 1800 the expiry is 30 minutes from now. With no value it
                    // is one hour.
                    mTokenExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.expires_in.HasValue ? tokenResponse.expires_in.Value : 3600);
                }
                catch (DatasourceHttpException e)
                {
                    // An HTTP failure is only logged as a warning, so the caller receives the
                    // empty token cleared above.
                    FireLogEvent(TDatasourceLogLevelEnum.llWarning, $"Admin Pulse refreshing token failed. Error={e.ResponseError}");
                }
            }

            return mAccessToken;
        }

        /// <summary>
        /// Requires parseable settings with a refresh token. It then hands a re-serialized copy to
        /// the base class and clears AccessToken on the local settings object afterwards.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            mSettings = JsonConvert.DeserializeObject<AdminPulseSettings>(aJsonDatasourceSettings);
            if (mSettings == null) throw new ArgumentException("Invalid Admin Pulse Datasource settings");
            if (string.IsNullOrWhiteSpace(mSettings.RefreshToken)) throw new ArgumentException("Missing setting refresh token");

            base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);
            mSettings.AccessToken = "";
        }

        /// <summary>
        /// Every data request reloads the company map before any rows are fetched. A failed lookup
        /// is reported from GetCompanies.
        /// </summary>
        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            return GetCompanies();
        }

        /// <summary>
        /// Loads all companies in one unpaged request and builds the id-to-name map. An empty or
        /// unparseable list is reported as an error.
        /// </summary>
        protected bool GetCompanies()
        {
            var url = $"{cAdminPulseBaseApiUrl}/companies";

            try
            {
                var headers = GetAuthHeader();
                HttpGet(url, null, "application/json", headers, cTimeOut, out var response);

                List<AdminPulseGetCompaniesResponse> adminPulseCompanies = null;
                try
                {
                    adminPulseCompanies = JsonConvert.DeserializeObject<List<AdminPulseGetCompaniesResponse>>(response);
                }
                catch (JsonException e)
                {
                    LogErrorAndThrow("Received an invalid response object, " + e);
                }

                if (adminPulseCompanies == null || adminPulseCompanies.Count == 0)
                {
                    LogErrorAndThrow("Received a null or empty response when retrieving companies. At least one company was expected");
                }

                // A fresh dictionary on each call, so companies removed on the server disappear
                // from lookups.
                mCompanies = new Dictionary<string, string>();
                foreach (var result in adminPulseCompanies)
                {
                    // Companies without an id or a name are left out, and rows referring to them
                    // get an empty organization.
                    if (result == null || string.IsNullOrWhiteSpace(result.id) || string.IsNullOrWhiteSpace(result.name))
                    {
                        continue;
                    }

                    // If an id appears twice, the first name wins.
                    if (!mCompanies.ContainsKey(result.id))
                    {
                        mCompanies.Add(result.id, result.name);
                    }
                }

                return true;
            }
            catch (DatasourceHttpException e)
            {
                LogErrorAndThrow($"Admin Pulse get companies failed. Error={e.ResponseError}");
                return false;
            }
        }

        /// <summary>
        /// Type and ID are always enabled for this datasource.
        /// </summary>
        protected override List<string> GetAlwaysEnabledFields()
        {
            return new List<string> { "Type", "ID" };
        }

        protected override string DatasourceCaption()
        {
            return "AdminPulse";
        }

        /// <summary>
        /// Only "ActiveSettings" is answered, with the current access token and its expiry. Any
        /// other key gives null.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            switch (aInfo)
            {
                case "ActiveSettings":
                    var activeSettings = new Dictionary<string, object>();
                    activeSettings["AccessToken"] = mAccessToken;
                    activeSettings["ExpireAt"] = mTokenExpiresAt;
                    return activeSettings;

                default: return null;
            }
        }
        
        /// <summary>
        /// Built anew on each call, so every request carries whatever access token GetTokens last
        /// stored.
        /// </summary>
        private Dictionary<string, string> GetAuthHeader()
        {
            return new Dictionary<string, string> { { "Authorization", "Bearer " + mAccessToken } };
        }
    }
}
