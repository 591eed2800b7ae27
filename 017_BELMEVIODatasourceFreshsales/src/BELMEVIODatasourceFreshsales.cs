/*
 * Reads contacts and sales accounts from a Freshsales instance over its REST API and turns them
 * into phone-keyed rows for a CloudCTI datasource. InitializeDatasource parses and checks the JSON
 * settings and normalizes the base URL. ValidateGetDataRequest then looks up the ids of the "All
 * Contacts" and "All Accounts" views, which every page URL needs. AddDatasourceRows pages through
 * contacts first and then accounts, keeping page numbers, done flags and counters in fields so
 * each call resumes where the previous one stopped. Every row is eleven trimmed strings in the
 * column order declared by CreateDatasourceFields.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BELMEVIODatasourceFreshsales
{

    /// <summary>
    /// Deserialized from the datasource settings JSON; ValidateSettings rejects the object if
    /// either property is blank.
    /// </summary>
    public class FreshsalesSettings
    {
        public string InstanceUrl { get; set; }
        /// <summary>
        /// Sent as "Token token=&lt;key&gt;" in the Authorization header of every request this
        /// class makes.
        /// </summary>
        public string ApiKey { get; set; }
    }

    /// <summary>
    /// Shared shape of the filters response for both contacts and sales accounts; property names
    /// match the JSON keys directly, as no attributes rename them.
    /// </summary>
    public class GetFreshsalesEntitiesViewsIdResposne
    {

        public List<GetFreshsalesEntitiesViewsIdResposneItem> filters{ get; set; }
    }

    public class GetFreshsalesEntitiesViewsIdResposneItem
    {
        /// <summary>
        /// Nullable so entries without an id can be skipped instead of reading as 0.
        /// </summary>
        public long? id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// One page from the contacts view endpoint; a null or empty list ends contact paging.
    /// </summary>
    public class GetFreshsalesContactsResponse
    {
        public List<GetFreshsalesContactsResponseItem> contacts { get; set; }
    }

    /// <summary>
    /// Both phone properties can produce rows; the other fields are copied into every row of the
    /// contact.
    /// </summary>
    public class GetFreshsalesContactsResponseItem
    {
        public long? id { get; set; }
        public string display_name { get; set; }
        public string job_title { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zipcode { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string work_number { get; set; }
        public string mobile_number { get; set; }
        public string address { get; set; }
    }

    public class GetFreshsalesAccountsResponse
    {
        public List<GetFreshsalesAccountsResponseItem> sales_accounts { get; set; }
    }

    /// <summary>
    /// Has a single phone and no job title or email, so those row columns stay empty for accounts.
    /// </summary>
    public class GetFreshsalesAccountsResponseItem
    {
        public long? id { get; set; }
        public string name { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zipcode { get; set; }
        public string country { get; set; }
        public string phone { get; set; }
        public string address { get; set; }
    }


    /// <summary>
    /// Freshsales datasource integration
    /// </summary>
    public class TDatasourceFreshsales : TDatasourceBase
    {
        /// <summary>
        /// Normalized instance URL with scheme and no trailing slash; prefix of every API call and
        /// of each row's PopUpUri.
        /// </summary>
        private string mBaseDomain = String.Empty;
        /// <summary>
        /// Empty until GetContactViewsIds succeeds; it is embedded in each contacts page URL.
        /// </summary>
        private string mAllContactsViewId = String.Empty;
        private string mAllAccountsViewId = String.Empty;
        /// <summary>
        /// Counts contacts that had at least one phone, not rows: a contact with two distinct
        /// numbers adds two rows but 1 here.
        /// </summary>
        private int mContactsFound = 0;
        /// <summary>
        /// One-based page number of the next request; it only advances after a page containing an
        /// item with an id.
        /// </summary>
        private int mContactsPage = 1;
        private bool mContactsDone = false;
        private int mAccountsFound = 0;
        private int mAccountsPage = 1;
        private bool mAccountsDone = false;

        /// <summary>
        /// Assigned in InitializeDatasource and null before it.
        /// </summary>
        private FreshsalesSettings mSettings;

        #region SDK Overrides
        /// <summary>
        /// Fills aList toward aRequestSize and returns true while either source still has pages. A
        /// whole page is added at once, so the list can overshoot: with aRequestSize 50 and an
        /// empty list, a page of 100 contacts with one number each leaves 100 rows. aIndex is set
        /// to the combined found count.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // Contacts come first; the account loop below only runs when the list is still
                // short, which only happens once contacts are done.
                while (aList.Count < aRequestSize && !mContactsDone)
                {
                    AddDatasourceRowsContacts(aList);
                    // Progress is the combined count of contacts and accounts with phones,
                    // reported against aTotal.
                    FireProgressInfoEvent(TDatasourceStatusEnum.REPORT_DATASOURCE_REQUESTING, mContactsFound + mAccountsFound, aTotal);
                }
            }

            catch (DatasourceHttpException e)
            {
                // A 401 gets its own message that includes the server response body to help
                // diagnose a wrong domain or key.
                if (e.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($"Error querying contacts: Freshsales returned 401-Unauthorized. Please check your domain and API key - Server response: {e.ResponseBody}");
                }
                LogErrorAndThrow($"Error querying contacts: {e.Message}");
            }
            catch (Exception e)
            {
                LogErrorAndThrow($"Error querying contacts: {e.Message}. {(e.InnerException != null ? e.InnerException.Message : "")}");
            }

            // Same loop and error handling as for contacts, but over sales accounts with their own
            // page, counter and done flag.
            try
            {
                while (aList.Count < aRequestSize && !mAccountsDone)
                {
                    AddDatasourceRowsAccounts(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.REPORT_DATASOURCE_REQUESTING, mContactsFound + mAccountsFound, aTotal);
                }
            }
            catch (DatasourceHttpException e)
            {
                if (e.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($"Error querying accounts: Freshsales returned 401-Unauthorized. Please check your domain and API key - Server response: {e.ResponseBody}");
                }
                LogErrorAndThrow($"Error querying accounts: {e.Message}");
            }
            catch (Exception e)
            {
                LogErrorAndThrow($"Error querying accounts: {e.Message}. {(e.InnerException != null ? e.InnerException.Message : "")}");
            }

            // Both sources contribute, so on a later call accounts continue the numbering after
            // contacts.
            aIndex = mContactsFound + mAccountsFound;
            return !mContactsDone || !mAccountsDone;
        }

        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            // Built per request from the current settings.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", $"Token token={mSettings.ApiKey}" }
            };
            // Requests up to 100 contacts of the "All Contacts" view per page; HTTP and parsing
            // errors propagate to the handlers in AddDatasourceRows.
            HttpGet($"{mBaseDomain}/crm/sales/api/contacts/view/{mAllContactsViewId}?page={mContactsPage.ToString()}&per_page=100", null, "application/json", headers, 30000, out string responseBody);

            GetFreshsalesContactsResponse jsonResult = JsonConvert.DeserializeObject<GetFreshsalesContactsResponse>(responseBody);
            // An empty or missing list means the view has no more pages.
            if (jsonResult == null || jsonResult.contacts == null || jsonResult.contacts.Count < 1)
            {
                mContactsDone = true;
            }
            else
            {
                bool items = false; //if there is a least 1 item with an Id, there are items, may or not or valid tel
                foreach (GetFreshsalesContactsResponseItem contact in jsonResult.contacts)
                {
                    if (contact != null && contact.id.HasValue)
                    {
                        items = true;
                        // Exact string match only: "555 1234" and "5551234" stay separate rows,
                        // while the same string in both fields gives one row.
                        var cleanPhoneNumbers = new HashSet<string>(); //to avoid duplications
                        if (!String.IsNullOrWhiteSpace(contact.mobile_number))
                        {
                            cleanPhoneNumbers.Add(contact.mobile_number);
                        }
                        if (!String.IsNullOrWhiteSpace(contact.work_number))
                        {
                            cleanPhoneNumbers.Add(contact.work_number);
                        }

                        // Contacts with no usable number are skipped and not counted, though they
                        // still keep paging going.
                        if (cleanPhoneNumbers.Count > 0)
                        {
                            mContactsFound++;
                            var id = contact.id.ToString();
                            var displayName = contact.display_name ?? String.Empty;
                            var jobTitle = contact.job_title ?? String.Empty;
                            var city = contact.city ?? String.Empty;
                            var state = contact.state ?? String.Empty;
                            var zipcode = contact.zipcode ?? String.Empty;
                            var country = contact.country ?? String.Empty;
                            var email = contact.email ?? String.Empty;
                            var address = contact.address ?? String.Empty;
                            // Link to the contact in the Freshsales web UI, shared by all rows of
                            // this contact.
                            var popUpUri = $"{mBaseDomain}/crm/sales/contacts/{id}";
                            foreach (var cleanTel in cleanPhoneNumbers)
                            {
                                // Position matters: this order must match the fields declared in
                                // CreateDatasourceFields.
                                List<string> fields = new List<string>
                                {
                                    cleanTel,
                                    id,
                                    displayName,
                                    jobTitle,
                                    city,
                                    state,
                                    zipcode,
                                    country,
                                    email,
                                    address,
                                    popUpUri
                                };
                                // Every value is non-null at this point (?? fallbacks, id from a
                                // long, phone checked non-blank), so Trim cannot fail on null.
                                aList.Add(fields.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }
                }

                // Paging depends on ids alone, so a page whose contacts all lack phones still
                // moves on to the next page.
                if (items)
                {
                    mContactsPage++;
                }
                else
                {
                    mContactsDone = true;
                }
            }
        }
        /// <summary>
        /// Mirrors AddDatasourceRowsContacts for sales accounts, with one row per account holding a
        /// non-blank phone.
        /// </summary>
        protected void AddDatasourceRowsAccounts(List<string[]> aList)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", $"Token token={mSettings.ApiKey}" }
            };
            // Uses the "All Accounts" view id with the same page size and timeout as contacts.
            HttpGet($"{mBaseDomain}/crm/sales/api/sales_accounts/view/{mAllAccountsViewId}?page={mAccountsPage.ToString()}&per_page=100", null, "application/json", headers, 30000, out string responseBody);

            GetFreshsalesAccountsResponse jsonResult = JsonConvert.DeserializeObject<GetFreshsalesAccountsResponse>(responseBody);
            if (jsonResult == null || jsonResult.sales_accounts == null || jsonResult.sales_accounts.Count < 1)
            {
                mAccountsDone = true;
            }
            else
            {
                bool items = false; //if there is a least 1 item with an Id, there are items
                foreach (GetFreshsalesAccountsResponseItem account in jsonResult.sales_accounts)
                {
                    if (account != null && account.id.HasValue)
                    {
                        items = true;
                        // Accounts without a phone add no row and are not counted, but still mark
                        // the page as having items.
                        if (!String.IsNullOrWhiteSpace(account.phone))
                        {
                            var cleanTel = account.phone;
                            mAccountsFound++;
                            var id = account.id.ToString();
                            var displayName = account.name ?? String.Empty;
                            // Empty placeholder keeps the JobTitle column in place for accounts.
                            var jobTitle = "";
                            var city = account.city ?? String.Empty;
                            var state = account.state ?? String.Empty;
                            var zipcode = account.zipcode ?? String.Empty;
                            var country = account.country ?? String.Empty;
                            // Empty placeholder keeps the Email column in place for accounts.
                            var email = "";
                            var address = account.address ?? String.Empty;
                            var popUpUri = $"{mBaseDomain}/crm/sales/accounts/{id}";
                            List<string> fields = new List<string>
                            {
                                    cleanTel,
                                    id,
                                    displayName,
                                    jobTitle,
                                    city,
                                    state,
                                    zipcode,
                                    country,
                                    email,
                                    address,
                                    popUpUri,
                            };
                            // The account phone is taken as is; unlike contacts there is no second
                            // number to deduplicate.
                            aList.Add(fields.Select(d => d.Trim()).ToArray());

                        }
                    }
                }

                // Paging stops only on a page without a single account that has an id.
                if (items)
                {
                    mAccountsPage++;
                }
                else
                {
                    mAccountsDone = true;
                }
            }
        }

        /// <summary>
        /// Declares the eleven columns in the order the rows are built; Phone comes first.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.PHONE, Disabled = false });
            // Typed INT while rows carry the id as the decimal string of the long value.
            AddDatasourceField(new TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.INT, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.STRING, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "JobTitle", FieldLabel = "JobTitle", FieldType = TDatasourceFieldTypeEnum.STRING, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.ADDRESS, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "State", FieldLabel = "State", FieldType = TDatasourceFieldTypeEnum.STRING, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PostalCode", FieldLabel = "PostalCode", FieldType = TDatasourceFieldTypeEnum.STRING, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.COUNTRY, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EMAIL, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.LONGSTRING, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URI, Disabled = false });
        }

        /// <summary>
        /// The base is initialized first; ValidateSettings must run before BuildInstanceUrl, which
        /// dereferences mSettings.InstanceUrl.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<FreshsalesSettings>(aJsonDatasourceSettings);
            ValidateSettings();
            BuildInstanceUrl();
        }

        /// <summary>
        /// Ignores aRequest and performs both view lookups on each call; with &amp;&amp; the
        /// account lookup is skipped if the contact lookup fails.
        /// </summary>
        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            return GetContactViewsIds() && GetAccountViewsId();
        }

        private void BuildInstanceUrl()
        {
            // Trim trailing slash and add scheme if missing
            mBaseDomain = mSettings.InstanceUrl.Trim().TrimEnd('/');
            if (!mBaseDomain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !mBaseDomain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                mBaseDomain = "https://" + mBaseDomain;
            }
        }

        private void ValidateSettings()
        {
            // mSettings is null, for example, when the settings JSON is the literal null.
            if (mSettings == null) throw new ArgumentException("Invalid Freshsales Datasource settings");
            if (String.IsNullOrWhiteSpace(mSettings.InstanceUrl)) throw new ArgumentException("Missing setting: Instance URL");
            if (String.IsNullOrWhiteSpace(mSettings.ApiKey)) throw new ArgumentException("Missing setting: API key");
        }

        /// <summary>
        /// Only "ActiveSettings" is answered, with the normalized URL rather than the raw setting;
        /// any other key returns null.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            FireLogEvent(TDatasourceLogLevelEnum.DEBUG, $"DatasourceGetInfo (Info={aInfo})");
            if (aInfo == "ActiveSettings")
            {
                Dictionary<string, object> settings = new Dictionary<string, object>();
                settings["InstanceUrl"] = mBaseDomain;
                settings["ApiKey"] = mSettings.ApiKey;
                return settings;
            }

            return null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fetches the saved contact views and stores the id of the first one whose name is exactly
        /// "All Contacts" (case-sensitive). A blank body, bad JSON or a missing view logs a warning
        /// and returns false; an empty filter list returns false without a log. Errors from HttpGet
        /// are not caught here.
        /// </summary>
        protected bool GetContactViewsIds()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", $"Token token={mSettings.ApiKey}" }
            };
            HttpGet($"{mBaseDomain}/crm/sales/api/contacts/filters", null, "application/json", headers, 30000, out string responseBody);            
            if (String.IsNullOrWhiteSpace(responseBody))
            {
                FireLogEvent(TDatasourceLogLevelEnum.WARN, $"Empty response body for getting contact views ID.");
                return false;
            }

            GetFreshsalesEntitiesViewsIdResposne jsonResult;
            try
            {
                jsonResult = JsonConvert.DeserializeObject<GetFreshsalesEntitiesViewsIdResposne>(responseBody);
            }
            catch (JsonException e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.WARN, "Get contacts view JSON deserialization failed: " + e.Message);
                return false;
            }
            // No log is written on this path, unlike the other failure paths.
            if (jsonResult == null || jsonResult.filters == null || jsonResult.filters.Count < 1)
            {
                return false;
            }
            else
            {
                foreach (GetFreshsalesEntitiesViewsIdResposneItem contactView in jsonResult.filters)
                {
                    // Entries without a name or id are skipped rather than ending the search.
                    if (contactView != null && !String.IsNullOrWhiteSpace(contactView.name) && contactView.id.HasValue)
                    {
                        if (contactView.name == "All Contacts")
                        {
                            mAllContactsViewId = contactView.id.ToString();
                            return true;
                        }
                    }
                }
                FireLogEvent(TDatasourceLogLevelEnum.WARN, "Unable to get the contact views ID");
                return false;
            }
        }

        /// <summary>
        /// Same lookup as GetContactViewsIds against the sales accounts filters, matching the name
        /// "All Accounts" exactly.
        /// </summary>
        protected bool GetAccountViewsId()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", $"Token token={mSettings.ApiKey}" }
            };
            HttpGet($"{mBaseDomain}/crm/sales/api/sales_accounts/filters",null, "application/json", headers, 30000, out string responseBody);
            if (String.IsNullOrWhiteSpace(responseBody))
            {
                FireLogEvent(TDatasourceLogLevelEnum.WARN, $"Empty response body for getting account views ID.");
                return false;
            }

            GetFreshsalesEntitiesViewsIdResposne jsonResult;
            try
            {
                jsonResult = JsonConvert.DeserializeObject<GetFreshsalesEntitiesViewsIdResposne>(responseBody);
            }
            catch (JsonException e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.WARN, "Get account view JSON deserialization failed: " + e.Message);
                return false;
            }
            if (jsonResult == null || jsonResult.filters == null || jsonResult.filters.Count < 1)
            {
                return false;
            }
            else
            {
                foreach (GetFreshsalesEntitiesViewsIdResposneItem accountView in jsonResult.filters)
                {
                    if (accountView != null && !String.IsNullOrWhiteSpace(accountView.name) && accountView.id.HasValue)
                    {
                        if (accountView.name == "All Accounts")
                        {
                            // The first match wins; later views with the same name are never
                            // examined.
                            mAllAccountsViewId = accountView.id.ToString();
                            return true;
                        }
                    }
                }
                FireLogEvent(TDatasourceLogLevelEnum.WARN, "Unable to get account views ID");
                return false;
            }
        }
        #endregion

    }
}
