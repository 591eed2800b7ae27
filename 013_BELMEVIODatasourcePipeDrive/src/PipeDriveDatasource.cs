/*
 * Loads contacts from a CRM REST API at a .pipedrive.com host and turns them into fixed 12-column
 * rows for the datasource base class. InitializeDatasource validates the settings and builds the
 * host URL, then pages through persons, deals and leads; persons must be loaded first, because
 * deals and leads only annotate persons already in mPersons. AddDatasourceRows is then called
 * repeatedly. Each call first drains persons one at a time through the shared cursor mPersonStart.
 * When there is still room in the batch, it fetches all users in a single request. It returns true
 * until both sources are done.
 */
namespace BELMEVIODatasourcePipeDrive
{
    using System;
    using System.Collections.Generic;
    using CloudCTI.Datasource2;
    using System.IO;
    using System.Net;
    using Newtonsoft.Json;
    using System.Linq;

    /// <summary>
    /// Settings JSON for the datasource; InitializeDatasource rejects a missing or empty value for
    /// either property.
    /// </summary>
    public class PipeDriveSettings {
        public string Url { get; set; }
        public string ApiToken { get; set; }
    }

    public class PipeDriveGetResponsePersons
    {
        public List<PipeDriveGetResponsePersonsItem> data { get; set; }
    }

    /// <summary>
    /// One person from the persons endpoint. LastDeal, LastDealTime, LastLead and LastLeadTime are
    /// set by PreloadDeals and PreloadLeads, which keep the most recently updated deal and lead
    /// link for the person.
    /// </summary>
    public class PipeDriveGetResponsePersonsItem
    {
        public Nullable<int> id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public List<PipeDriveGetResponsePersonsItemPhone> phone { get; set; }
        public string primary_email { get; set; }

        public string postal_address_route { get; set; }
        public string postal_address_sublocality { get; set; }
        public string postal_address_country { get; set; }
        public string org_name { get; set; }

        public DateTime LastDealTime { get; set; }
        public string LastDeal { get; set; }

        public DateTime LastLeadTime { get; set; }
        public string LastLead { get; set; }
    }

    public class PipeDriveGetResponsePersonsItemPhone
    {
        public string value { get; set; }
    }

    public class PipeDriveGetResponseUsers
    {
        public List<PipeDriveGetResponseUsersItems> data { get; set; }
    }

    public class PipeDriveGetResponseUsersItems
    {
        public Nullable<int> id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }


    public class PipeDriveGetResponseDeals
    {
        public List<PipeDriveGetResponseDealsItem> data { get; set; }
    }

    /// <summary>
    /// One deal; person_id is an object whose value holds the person id, unlike leads, where
    /// person_id is a plain nullable int.
    /// </summary>
    public class PipeDriveGetResponseDealsItem
    {
        public Nullable<int> id { get; set; }
        public PipeDriveGetResponseDealsItemPerson person_id { get; set; }
        public DateTime update_time { get; set; }
    }

    public class PipeDriveGetResponseDealsItemPerson
    {
        public int value { get; set; }
    }


    public class PipeDriveGetResponseLeads
    {
        public List<PipeDriveGetResponseLeadsItem> data { get; set; }
    }

    /// <summary>
    /// One lead; its id is a string and goes into the lead link as it is.
    /// </summary>
    public class PipeDriveGetResponseLeadsItem
    {
        public string id { get; set; }
        public Nullable<int> person_id { get; set; }
        public DateTime update_time { get; set; }
    }

    public class TDatasourcePipeDrive : TDatasourceBase {
        /// <summary>
        /// Fills aList up to aRequestSize rows, persons first and then users. A single person can
        /// add several rows, one per distinct phone, so aList can end slightly above aRequestSize.
        /// aIndex is set to the total number of rows produced so far. The return value is true
        /// while either source still has data.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, Nullable<int> aTotal, List<string[]> aList) {
            // Query persons
            try {
                // Remembers the cursor value at the last progress event, so that the loop does not
                // fire an event for every person.
                Nullable<int> lPrevPersonStart = null;
                while ((aList.Count < aRequestSize) && (!mPersonsDone)) {
                    AddDatasourceRowsPersons(aList);
                    // Progress fires on the first pass, at the end of the persons, or after the
                    // cursor has moved 100 persons. For example, with a previous value of 0, the
                    // next event comes when mPersonStart reaches 100.
                    if ((!lPrevPersonStart.HasValue) || (mPersonStart >= mPersons.Count) || ((lPrevPersonStart + 100) <= mPersonStart)) {
                        lPrevPersonStart = mPersonStart;
                        FireProgressInfoEvent(TDatasourceStatusEnum.Scanning, mPersonsFound + mUsersFound, aTotal);
                    }
                }
            }
            catch (Exception ex) {
                // Folds the inner exception's message into the new message, because only the
                // message text is passed on in the rethrown exception.
                string lErr = "Error querying person: " + ex.Message + ". " + (ex.InnerException != null ? ex.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, lErr);
                throw new Exception(lErr);
            }

            // Query users
            try {
                // Users are fetched in one request, and only when the persons are exhausted and
                // the batch still has room. Otherwise they are left for a later call.
                if (aList.Count < aRequestSize && !mUsersDone) {
                    AddDatasourceRowsUsers(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Scanning, mPersonsFound + mUsersFound, aTotal);
                }
            } catch (System.Net.WebException ex1) {
                string lResponse = "";
                // A 401 response gets a dedicated message that includes the server's response
                // body.
                if (HttpResponseUnauthorized(ex1, ref lResponse)) {
                    LogErrorAndThrow("Error querying users: returned 401-Unauthorized. The provided API key or the URL is invalid - Server response: " + lResponse);
                }
                LogErrorAndThrow("Error querying users: " + ex1.Message);
            } catch (Exception ex) {
                LogErrorAndThrow("Error querying users: " + ex.Message);
            }

            // The index is the running count of emitted rows, not a position in either source.
            aIndex = mPersonsFound + mUsersFound;
            // The caller should keep calling while this is true, because users may not have been
            // fetched yet even when persons are done.
            return (!mPersonsDone || !mUsersDone);

        }

        /// <summary>
        /// Emits the rows for the single person at mPersonStart and advances the cursor by one.
        /// When the cursor has passed the end of mPersons, it marks persons done instead.
        /// </summary>
        protected void AddDatasourceRowsPersons(List<string[]> aList) {
            if (mPersonStart >= mPersons.Count) {
                mPersonsDone = true;
                return;
            }

            // Positional access into the dictionary; mPersonStart acts as an index over its
            // entries.
            var lItem = mPersons.ElementAt(mPersonStart);

            // Collect instances of phone where number is not empty
            var lPhones = new HashSet<string>();
            // phone is non-null and non-empty here, because PreloadPersons stores only persons
            // with at least one phone entry.
            foreach (var lPhone in lItem.Value.phone) {
                // The HashSet drops duplicate numbers. Phones ["123","123",""] give a single row
                // for "123".
                if ((lPhone != null) && !string.IsNullOrEmpty(lPhone.value)) lPhones.Add(lPhone.value);
            }

            // if person has phones, add row for each phone
            if (lPhones != null && lPhones.Count > 0) {
                foreach (var lPhone in lPhones) {
                    mPersonsFound += 1;

                    string lID = lItem.Key.ToString();
                    // With both name parts null, the concatenation is " ", which Trim reduces to
                    // "".
                    string lName = (lItem.Value.first_name + " " + lItem.Value.last_name).Trim();
                    string lOrg = (lItem.Value.org_name ?? "");
                    string lEmail = (lItem.Value.primary_email ?? "");
                    string lAddr = (lItem.Value.postal_address_route ?? "");
                    string lSublocality = (lItem.Value.postal_address_sublocality ?? "");
                    string lCountry = (lItem.Value.postal_address_country ?? "");

                    string lLatestDealPopUp = "";
                    if (!String.IsNullOrEmpty(lItem.Value.LastDeal))
                    {
                        lLatestDealPopUp = lItem.Value.LastDeal;
                    }

                    string lLatestLeadPopUp = "";
                    if (!String.IsNullOrEmpty(lItem.Value.LastLead))
                    {
                        lLatestLeadPopUp = lItem.Value.LastLead;
                    }

                    // Column order must match CreateDatasourceFields. The sublocality goes into
                    // the City column, and the popup link is the host plus "/person/" plus the id.
                    var lFieldList = new List<string> { lPhone, lName, lOrg, lEmail, lAddr, lSublocality, lCountry,
                        mDomain + "/person/" + lID, lLatestDealPopUp, lLatestLeadPopUp, lID, "Person" };
                    // Every value is trimmed. None can be null here, because every field was
                    // coalesced to a string above.
                    aList.Add(lFieldList.Select(d => d.Trim()).ToArray());
                }
            }

            mPersonStart += 1;
        }

        /// <summary>
        /// Fetches the whole user list in one GET and adds one row per user with a phone.
        /// mUsersDone is set only when the whole request and parse complete; an exception leaves it
        /// false.
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList) {
            HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/users?api_token=" + mSettings.ApiToken);
            lRequest.Accept = "application/json";
            lRequest.Method = "GET";
            // Timeout is in milliseconds, so each request gets five seconds.
            lRequest.Timeout = 5000;
            using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse()) {
                using (Stream lStream = lResponse.GetResponseStream()) {
                    using (StreamReader lSR = new StreamReader(lStream)) {
                        string lJSON = lSR.ReadToEnd();
                        PipeDriveGetResponseUsers lGetResponseUsers = JsonConvert.DeserializeObject<PipeDriveGetResponseUsers>(lJSON);
                        if ((lGetResponseUsers != null) && (lGetResponseUsers.data != null)) {
                            foreach (PipeDriveGetResponseUsersItems lItem in lGetResponseUsers.data) {
                                if ((lItem != null) && (lItem.id != null)) {
                                    // Users without a phone produce no row and are not counted in
                                    // mUsersFound.
                                    if (string.IsNullOrEmpty(lItem.phone)) continue;
                                    mUsersFound += 1;

                                    string lPhone = lItem.phone;
                                    string lID = lItem.id.ToString();
                                    string lName = (lItem.name ?? "");
                                    string lOrg = "";
                                    string lEmail = (lItem.email ?? "");
                                    string lAddr = "";
                                    string lcity = "";
                                    string lCountry = "";

                                    // Users have no organization, address or deal and lead links,
                                    // so those columns are empty strings. The popup link uses the
                                    // "/users/details/" path and the Type column is "User".
                                    var lFieldList = new List<string> { lPhone, lName, lOrg, lEmail, lAddr, lcity, lCountry, mDomain + "/users/details/" + lID,
                                        string.Empty, string.Empty, lID, "User" };
                                    aList.Add(lFieldList.Select(d => d.Trim()).ToArray());
                                }
                            }
                        }
                    }
                }
            }
            mUsersDone = true;
        }

        /// <summary>
        /// Declares the 12 columns in the order that both row builders write them. Persons and
        /// users must put their values at the same positions.
        /// </summary>
        protected override void CreateDatasourceFields() {
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.Number, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Name, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Company, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.PopUpUri, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LastDealPopUpUri", FieldLabel = "LastDealPopUpUri", FieldType = TDatasourceFieldTypeEnum.PopUpUri, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LastLeadPopUpUri", FieldLabel = "LastLeadPopUpUri", FieldType = TDatasourceFieldTypeEnum.PopUpUri, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
        }

        /// <summary>
        /// ID and Type are the last two columns of every row and cannot be switched off.
        /// </summary>
        protected override List<string> GetAlwaysEnabledFields() {
            return new List<string> { "Type", "ID" };
        }

        /// <summary>
        /// Normalized base URL with scheme and host suffix, used as the prefix for every API
        /// request and popup link.
        /// </summary>
        private string mDomain = "";

        /// <summary>
        /// Number of person rows emitted, one per distinct phone rather than one per person.
        /// </summary>
        private int mPersonsFound = 0;
        /// <summary>
        /// Position of the next person in mPersons to turn into rows.
        /// </summary>
        private int mPersonStart = 0;
        private bool mPersonsDone = false;
        private PipeDriveSettings mSettings;
        /// <summary>
        /// Persons with an id and at least one phone, keyed by id. Deals and leads update entries
        /// here during preload.
        /// </summary>
        private Dictionary<int, PipeDriveGetResponsePersonsItem> mPersons = new Dictionary<int, PipeDriveGetResponsePersonsItem>();

        /// <summary>
        /// Number of user rows emitted; users without a phone are not counted.
        /// </summary>
        private int mUsersFound = 0;
        private bool mUsersDone = false;

        /// <summary>
        /// Validates settings, normalizes the host URL and preloads all persons, deals and leads
        /// before any rows are requested.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<PipeDriveSettings>(aJsonDatasourceSettings);
            if (mSettings == null) throw new ArgumentException("Invalid settings");
            if (string.IsNullOrEmpty(mSettings.Url)) throw new ArgumentException("Missing setting Url");
            if (string.IsNullOrEmpty(mSettings.ApiToken)) throw new ArgumentException("Missing setting ApiToken");

            // Add required parts to the domain
            mDomain = mSettings.Url.TrimEnd('/');
            string lProtocol = mDomain.StartsWith("https://") || mDomain.StartsWith("http://") ? "" : (mDomain.StartsWith("//") ? "https:" : "https://");
            string lSuffix = mDomain.EndsWith(".pipedrive.com") ? "" : ".pipedrive.com";
            mDomain = lProtocol + mDomain + lSuffix;

            // preload data
            PreloadPersons();
            // Deals and leads must run after PreloadPersons, because they only update persons
            // already stored in mPersons.
            PreloadDeals();
            PreloadLeads();
        }

        /// <summary>
        /// Pages through persons with start and limit until a page comes back empty or without
        /// data, storing each person that has an id and phones.
        /// </summary>
        protected void PreloadPersons() {
            int lStart = 0;
            // Counts every item received, kept or not, and so serves as the start offset of the
            // next page.
            int curCount = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadPersons start");
            while (true) {
                FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadPersons startfrom=" + lStart);
                HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/persons?start=" + lStart + "&limit=10000&api_token=" + mSettings.ApiToken);
                lRequest.Accept = "application/json";
                lRequest.Method = "GET";
                lRequest.Timeout = 5000;
                try {
                    using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse()) {
                        using (Stream lStream = lResponse.GetResponseStream()) {
                            using (StreamReader lSR = new StreamReader(lStream)) {
                                string lJSON = lSR.ReadToEnd();
                                PipeDriveGetResponsePersons lGetResponsePersons = JsonConvert.DeserializeObject<PipeDriveGetResponsePersons>(lJSON);
                                if (lGetResponsePersons != null && lGetResponsePersons.data != null && lGetResponsePersons.data.Count > 0) {
                                    foreach (PipeDriveGetResponsePersonsItem lItem in lGetResponsePersons.data) {
                                        // Incremented before the filter, so skipped items still
                                        // advance the paging offset.
                                        curCount++;
                                        try
                                        {
                                            if ((lItem != null) && (lItem.id != null) && (lItem.phone != null) && (lItem.phone.Count > 0))
                                            {
                                                // Dictionary.Add throws on a duplicate id. The catch
                                                // below logs it and keeps the entry that was already
                                                // stored.
                                                mPersons.Add((int)lItem.id, lItem);
                                            }
                                        } catch (Exception ex) {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading person. " + ex.Message);
                                        }
                                    }
                                } else {
                                    FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadPersons done. " + curCount + " items found");
                                    return;
                                }
                            }
                        }
                    }
                    // With limit 10000, a first full page of 10000 items moves the next request to
                    // start=10000.
                    lStart = curCount;
                } catch (System.Net.WebException ex1) {
                    // Flags the datasource as failed before the error is logged and reported.
                    Failed = true;
                    string lResponse = "";
                    if (HttpResponseUnauthorized(ex1, ref lResponse)) {
                        LogErrorAndThrow("Error querying persons: returned 401-Unauthorized. The provided API key or the URL is invalid - Server response: " + lResponse);
                    }
                    LogErrorAndThrow("Error querying persons: " + ex1.Message);
                } catch (Exception ex) {
                    Failed = true;
                    LogErrorAndThrow("Error querying persons: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Pages through deals and keeps, for each stored person, a link to the deal with the
        /// latest update_time.
        /// </summary>
        protected void PreloadDeals() {
            int lStart = 0;
            int curCount = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadDeals start");
            while (true) {
                FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadDeals startfrom=" + lStart);
                HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/deals?start=" 
                    + lStart + "&limit=10000&api_token=" + mSettings.ApiToken);
                lRequest.Accept = "application/json";
                lRequest.Method = "GET";
                lRequest.Timeout = 5000;
                try {
                    using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse()) {
                        using (Stream lStream = lResponse.GetResponseStream()) {
                            using (StreamReader lSR = new StreamReader(lStream)) {
                                string lJSON = lSR.ReadToEnd();
                                PipeDriveGetResponseDeals lGetResponseDeals = JsonConvert.DeserializeObject<PipeDriveGetResponseDeals>(lJSON);
                                if (lGetResponseDeals != null && lGetResponseDeals.data != null && lGetResponseDeals.data.Count > 0) {
                                    foreach (PipeDriveGetResponseDealsItem lItem in lGetResponseDeals.data) {
                                        curCount++;
                                        try {
                                            if ((lItem != null) && (lItem.id != null) && (lItem.person_id != null)
                                                && (mPersons.ContainsKey(lItem.person_id.value))) {
                                                // The first deal seen for a person is always taken.
                                                // A later deal replaces it only if its update_time
                                                // is strictly later, so on a tie the earlier-seen
                                                // deal stays.
                                                if ((string.IsNullOrEmpty(mPersons[lItem.person_id.value].LastDeal))
                                                    || (lItem.update_time > mPersons[lItem.person_id.value].LastDealTime))
                                                {
                                                    // The link is the host plus "/deal/" plus the deal
                                                    // id, which fills the LastDealPopUpUri column.
                                                    mPersons[lItem.person_id.value].LastDeal = mDomain + "/deal/" + lItem.id.ToString();
                                                    mPersons[lItem.person_id.value].LastDealTime = lItem.update_time;
                                                }
                                            }
                                        } catch (Exception ex) {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading deal. " + ex.Message);
                                        }
                                    }
                                } else {
                                    FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadDeals done. " + curCount + " items found");
                                    return;
                                }
                            }
                        }
                    }
                    // Like persons, the next offset is the running count of all items received.
                    lStart = curCount;
                } catch (System.Net.WebException ex1) {
                    Failed = true;
                    string lResponse = "";
                    if (HttpResponseUnauthorized(ex1, ref lResponse)) {
                        LogErrorAndThrow("Error querying deals: returned 401-Unauthorized. The provided API key or the URL is invalid - Server response: " + lResponse);
                    }
                    LogErrorAndThrow("Error querying deals: " + ex1.Message);
                } catch (Exception ex) {
                    Failed = true;
                    LogErrorAndThrow("Error querying deals: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Pages through leads the same way as deals, with a page limit of 1000, and keeps the
        /// latest-updated lead link for each stored person.
        /// </summary>
        protected void PreloadLeads() {
            int lStart = 0;
            int curCount = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadLeads start");
            while (true) {
                FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadLeads startfrom=" + lStart);
                HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/leads?start=" + lStart + "&limit=1000&api_token=" + mSettings.ApiToken);
                lRequest.Accept = "application/json";
                lRequest.Method = "GET";
                lRequest.Timeout = 5000;
                try {
                    using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse()) {
                        using (Stream lStream = lResponse.GetResponseStream()) {
                            using (StreamReader lSR = new StreamReader(lStream)) {
                                string lJSON = lSR.ReadToEnd();

                                PipeDriveGetResponseLeads lGetResponseLeads = JsonConvert.DeserializeObject<PipeDriveGetResponseLeads>(lJSON);
                                if (lGetResponseLeads != null && lGetResponseLeads.data != null && lGetResponseLeads.data.Count > 0) {
                                    foreach (PipeDriveGetResponseLeadsItem lItem in lGetResponseLeads.data) {
                                        curCount++;
                                        try {
                                            // Leads without an id or a person, or whose person has
                                            // no phone and so was never stored, are skipped.
                                            if ((lItem != null) && (!(string.IsNullOrEmpty(lItem.id))) && (lItem.person_id != null)
                                                && (mPersons.ContainsKey((int)lItem.person_id)))
                                            {
                                                // Same rule as for deals: the first lead is taken,
                                                // and a later one replaces it only if its
                                                // update_time is strictly greater.
                                                if ((string.IsNullOrEmpty(mPersons[(int)lItem.person_id].LastLead))
                                                    || (lItem.update_time > mPersons[(int)lItem.person_id].LastLeadTime)) {
                                                    // The link is the host plus "/leads/inbox/" plus the
                                                    // string lead id, which fills the LastLeadPopUpUri
                                                    // column.
                                                    mPersons[(int)lItem.person_id].LastLead = mDomain + "/leads/inbox/" + lItem.id;
                                                    mPersons[(int)lItem.person_id].LastLeadTime = lItem.update_time;
                                                }
                                            }
                                        } catch (Exception ex) {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading lead. " + ex.Message);
                                        }
                                    }
                                } else {
                                    FireLogEvent(TDatasourceLogLevelEnum.Info, "PreloadLeads done. " + curCount + " items found");
                                    return;
                                }
                            }
                        }
                    }
                    // A full page of 1000 moves the next request to start=1000, then to 2000, and
                    // so on.
                    lStart = curCount;
                } catch (System.Net.WebException ex1) {
                    Failed = true;
                    string lResponse = "";
                    // Uses the same 401 handling as persons and deals, with the server response
                    // included in the message.
                    if (HttpResponseUnauthorized(ex1, ref lResponse)) {
                        LogErrorAndThrow("Error querying leads: returned 401-Unauthorized. The provided API key or the URL is invalid - Server response: " + lResponse);
                    }
                    LogErrorAndThrow("Error querying leads: " + ex1.Message);
                } catch (Exception ex) {
                    Failed = true;
                    LogErrorAndThrow("Error querying leads: " + ex.Message);
                }
            }
        }
    }
}
