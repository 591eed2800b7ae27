/*
 * Pulls third parties, contacts, users and members from a web instance's REST API, page by page,
 * and turns each record that has a phone number into flat caller-lookup rows. InitializeDatasource
 * parses and checks the settings and fixes the base URL that every request and pop-up link builds
 * on. Each AddDatasourceRows call runs ProcessEntity for the four kinds in a fixed order.
 * ProcessEntity repeats AddDolibarrDatasourceRows, which fetches one page and hands its JSON to
 * the matching Read*Response method, and that method appends rows through AddDolibarrRecord. Page,
 * count and done fields for each kind persist between calls, so a later kind is fetched only after
 * the earlier ones are done.
 */
using CloudCTI;
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace BELMEVIODatasourceDolibarr
{
    /// <summary>
    /// Parsed from the settings JSON in InitializeDatasource; ValidateSettings requires both values
    /// to be non-blank.
    /// </summary>
    public class DolibarrSettings
    {
        public string ApiKey { get; set; }
        /// <summary>
        /// May be given without a scheme or with trailing slashes; BuildApiBaseUrl normalizes it
        /// into mInstanceDomain.
        /// </summary>
        public string InstanceDomain { get; set; }
    }

    /// <summary>
    /// Common shape of the JSON array items. Each Read*Response method deserializes a list of one
    /// subclass, and Json.NET fills these properties from the keys of the same name.
    /// </summary>
    public class GetDolibarrEntityResponse
    {
        public string id { get; set; }
        public string country_code { get; set; }
        public string name { get; set; }
        public string lastname { get; set; }
        public string firstname { get; set; }
        public string email { get; set; }
        public string address { get; set; }
        public string zip { get; set; }
        public string town { get; set; }
    }

    /// <summary>
    /// Third parties carry a single phone field, so each yields at most one row.
    /// </summary>
    public class GetDolibarrThirdPartyResponse : GetDolibarrEntityResponse
    {
        public string phone { get; set; }
    }

    /// <summary>
    /// Inherits phone through the third-party shape, but ReadContactsResponse collects only the
    /// three numbers declared here.
    /// </summary>
    public class GetDolibarrContactsResponse : GetDolibarrThirdPartyResponse
    {
        public string phone_pro { get; set; }
        public string phone_perso { get; set; }
        public string phone_mobile { get; set; }
    }

    /// <summary>
    /// Users keep their numbers under different keys than the other kinds, and ReadUsersResponse
    /// reads these three.
    /// </summary>
    public class GetDolibarrUserResponse : GetDolibarrEntityResponse
    {
        public string office_phone { get; set; }
        public string user_mobile { get; set; }
        public string personal_mobile { get; set; }
    }

    /// <summary>
    /// ReadMembersResponse gathers all four of these numbers.
    /// </summary>
    public class GetDolibarrMembersResponse : GetDolibarrEntityResponse
    {
        public string phone { get; set; }
        public string phone_perso { get; set; }
        public string phone_pro { get; set; }
        public string phone_mobile { get; set; }
    }

    public class TDatasourceDolibarr : TDatasourceBase
    {
        /// <summary>
        /// Set by InitializeDatasource. GetDolibarrAuthHeader reads the API key from it, so
        /// initialization must run before any request.
        /// </summary>
        DolibarrSettings mSettings;
        /// <summary>
        /// Normalized base URL with no trailing slash. Request URLs and pop-up links append paths
        /// that start with a slash.
        /// </summary>
        string mInstanceDomain = string.Empty;

        /// <summary>
        /// Sent as the limit parameter and also compared with each reply's length, where a shorter
        /// reply marks the last page. Both uses must stay this one value.
        /// </summary>
        const int cPageSizeLimit = 100;
        const int cHttpTimeoutInSeconds = 30;

        /// <summary>
        /// Each kind keeps its own found count, page number and done flag across AddDatasourceRows
        /// calls. The page starts at 0, the first page requested, and the found count counts
        /// entities, not rows.
        /// </summary>
        int mThirdPartiesFound = 0;
        int mThirdPartiesPage = 0;
        bool mThirdPartiesDone = false;

        int mContactsFound = 0;
        int mContactsPage = 0;
        bool mContactsDone = false;

        int mUsersFound = 0;
        int mUsersPage = 0;
        bool mUsersDone = false;

        int mMembersFound = 0;
        int mMembersPage = 0;
        bool mMembersDone = false;

        /// <summary>
        /// Runs the four kinds in a fixed order against the same list. If a kind fills aList to
        /// aRequestSize, the later kinds see a full list and fetch nothing in this call, and the
        /// next call resumes that kind at its saved page. For example, with aRequestSize 100, if
        /// third parties end after 30 rows, contacts go on filling until 100 rows or their own end.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<String[]> aList)
        {
            ProcessEntity("thirdparties", ref mThirdPartiesDone, ref mThirdPartiesPage, ref mThirdPartiesFound, aList, aRequestSize, aTotal);

            ProcessEntity("contacts", ref mContactsDone, ref mContactsPage, ref mContactsFound, aList, aRequestSize, aTotal);

            ProcessEntity("users", ref mUsersDone, ref mUsersPage, ref mUsersFound, aList, aRequestSize, aTotal);

            ProcessEntity("members", ref mMembersDone, ref mMembersPage, ref mMembersFound, aList, aRequestSize, aTotal);

            // aIndex is the number of entities with phones so far, not of rows. A contact with
            // three numbers adds three rows but only one to this sum.
            aIndex = mThirdPartiesFound + mContactsFound + mUsersFound + mMembersFound;

            // True while any kind still has pages to read.
            return !(mThirdPartiesDone && mContactsDone && mUsersDone && mMembersDone);
        }

        /// <summary>
        /// Fetches whole pages of one kind until aList reaches aRequestSize or the kind is done. A
        /// page is never split, so the list can end above aRequestSize. After each page, progress
        /// is reported as the sum over all four kinds. Errors become a message naming the entity,
        /// which is passed to LogErrorAndThrow.
        /// </summary>
        protected void ProcessEntity(string aEntityName, ref bool aEntityDone, ref int aEntitiesPage, ref int aEntitiesFound,
            List<string[]> aList, int aRequestSize, int? Total)
        {
            try
            {
                while (aList.Count < aRequestSize && !aEntityDone)
                {
                    AddDolibarrDatasourceRows(aList, aEntityName, ref aEntityDone, ref aEntitiesPage, ref aEntitiesFound);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Loading, mThirdPartiesFound + mContactsFound + mUsersFound + mMembersFound, Total);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException ex)
            {
                if (ex.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // A 401 gets its own message pointing at the API key, with the server's
                    // response body attached.
                    LogErrorAndThrow($"Error querying {aEntityName}: Dolibarr returned 401-Unauthorized. Please check your API key - Server response: {ex.ResponseBody}");
                }
                else
                {
                    LogErrorAndThrow($"Error querying {aEntityName}: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Adds the inner exception's message when there is one; without one, the
                // null-conditional leaves nothing after the period.
                LogErrorAndThrow($"Error querying {aEntityName}: {ex.Message}. {ex.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Requests one page of the kind and hands the body to that kind's reader, which advances
        /// the page or marks the kind done. For example, page 2 of contacts requests the base URL
        /// plus /api/index.php/contacts?page=2&amp;limit=100.
        /// </summary>
        protected void AddDolibarrDatasourceRows(List<String[]> aList, string aEntityName, ref bool aEntitiesDone, ref int aEntitiesPage, ref int aEntitiesFound)
        {
            var vRequestUri = $"{mInstanceDomain}/api/index.php/{aEntityName}?page={aEntitiesPage}&limit={cPageSizeLimit}";

            try
            {
                String vResponseBodyString;
                HttpGet(vRequestUri, null, "application/json", GetDolibarrAuthHeader(),
                        cHttpTimeoutInSeconds, out vResponseBodyString);


                // An empty or whitespace body counts as no more data and ends this kind without
                // parsing.
                if (string.IsNullOrWhiteSpace(vResponseBodyString))
                {
                    aEntitiesDone = true;
                    return;
                }

                // The entity name serves both as the URL segment and as the selector here, so a
                // new kind needs both a case and a ProcessEntity call.
                switch (aEntityName)
                {
                    case "thirdparties":
                        ReadThirdPartyResponse(vResponseBodyString, ref aEntitiesDone, ref aEntitiesPage, ref aEntitiesFound, aList);
                        break;
                    case "contacts":
                        ReadContactsResponse(vResponseBodyString, ref aEntitiesDone, ref aEntitiesPage, ref aEntitiesFound, aList);
                        break;
                    case "users":
                        ReadUsersResponse(vResponseBodyString, ref aEntitiesDone, ref aEntitiesPage, ref aEntitiesFound, aList);
                        break;
                    case "members":
                        ReadMembersResponse(vResponseBodyString, ref aEntitiesDone, ref aEntitiesPage, ref aEntitiesFound, aList);
                        break;
                    default:
                        throw new Exception("Found an unknown entity type:" + aEntityName);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException ex)
            {
                // A 404 ends this kind quietly, so the import moves on to the next kind; every
                // other HTTP error goes up to ProcessEntity.
                if (ex.ResponseCode == System.Net.HttpStatusCode.NotFound)
                {
                    aEntitiesDone = true;
                    return;
                }
                else
                {
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Deserializes a page of third parties and appends one row for each entry that has an id
        /// and a non-blank phone. A JSON error is rethrown with the raw body in its message.
        /// </summary>
        protected void ReadThirdPartyResponse(string aResponseBody, ref bool ThirdPartiesDone, ref int ThirdPartiesPage, ref int ThirdPartiesFound, List<string[]> aList)
        {
            List<GetDolibarrThirdPartyResponse> vThirdPartyResponse;

            try
            {
                vThirdPartyResponse = JsonConvert.DeserializeObject<List<GetDolibarrThirdPartyResponse>>(aResponseBody);
            }
            catch (JsonException ex)
            {
                throw new Exception($"Deserialization failed: {ex.Message}. Response: {aResponseBody}");
            }

            // A null or empty array means the previous page was the last.
            if (vThirdPartyResponse == null || vThirdPartyResponse.Count == 0)
            {
                ThirdPartiesDone = true;
            }
            else
            {
                foreach (var vThirdParty in vThirdPartyResponse)
                {
                    // Entries without an id or phone are skipped and not counted, but they still
                    // count toward the page length checked below.
                    if (string.IsNullOrEmpty(vThirdParty?.id) || string.IsNullOrWhiteSpace(vThirdParty.phone))
                    {
                        continue;
                    }

                    ThirdPartiesFound++;

                    var vId = vThirdParty.id;
                    var vPhone = vThirdParty.phone;
                    var vEmail = vThirdParty.email ?? string.Empty;
                    var vCountry = vThirdParty.country_code ?? string.Empty;
                    var vAddress = vThirdParty.address ?? string.Empty;
                    var vCity = vThirdParty.town ?? string.Empty;
                    // The pop-up link opens the third party's card page on the instance, keyed by
                    // its id.
                    var vPopUpUri = mInstanceDomain + "/societe/card.php?socid=" + vId;
                    var vPostalCode = vThirdParty.zip ?? string.Empty;
                    // A blank name falls back to first plus last name. Null parts concatenate as
                    // empty, and Trim removes the leftover space, so a first name alone comes out
                    // without a trailing blank.
                    var vDisplayName = string.IsNullOrWhiteSpace(vThirdParty.name) ? (vThirdParty.firstname + " " + vThirdParty.lastname).Trim() : vThirdParty.name;
                    var vType = "Third Party";

                    AddDolibarrRecord(aList, vId, vPhone, vEmail, vCountry, vAddress, vCity, vPopUpUri, vPostalCode, vDisplayName, vType);
                }

                // Uses the raw reply length, skipped entries included: 100 entries move on to the
                // next page, while 37 end the kind. A full last page costs one more request, which
                // then ends the kind through the empty-reply or 404 checks.
                if (vThirdPartyResponse.Count < cPageSizeLimit)
                {
                    ThirdPartiesDone = true;
                }
                else
                {
                    ThirdPartiesPage++;
                }
            }
        }

        /// <summary>
        /// Pages like ReadThirdPartyResponse, but each contact adds one row per number in its phone
        /// set, and all those rows share the contact's other columns.
        /// </summary>
        protected void ReadContactsResponse(string aResponseBody, ref bool ContactsDone, ref int ContactsPage, ref int ContactsFound, List<string[]> aList)
        {
            List<GetDolibarrContactsResponse> vContactsResponse;

            try
            {
                vContactsResponse = JsonConvert.DeserializeObject<List<GetDolibarrContactsResponse>>(aResponseBody);
            }
            catch (JsonException ex)
            {
                throw new Exception($"Deserialization failed: {ex.Message}. Response: {aResponseBody}");
            }

            if (vContactsResponse == null || vContactsResponse.Count == 0)
            {
                ContactsDone = true;
            }
            else
            {
                foreach (var vContact in vContactsResponse)
                {
                    if (string.IsNullOrWhiteSpace(vContact.id))
                    {
                        continue;
                    }

                    // Only the professional, personal and mobile numbers are gathered. A contact
                    // whose set ends up empty is skipped and not counted.
                    var vPhoneNumberList = new HashSetPhones();
                    vPhoneNumberList.Add(vContact.phone_pro);
                    vPhoneNumberList.Add(vContact.phone_perso);
                    vPhoneNumberList.Add(vContact.phone_mobile);

                    if (vPhoneNumberList.Count == 0)
                    {
                        continue;
                    }

                    // Counted once per contact, however many rows follow.
                    ContactsFound++;
                    var vId = vContact.id;
                    var vEmail = vContact.email ?? string.Empty;
                    var vCountry = vContact.country_code ?? string.Empty;
                    var vAddress = vContact.address ?? string.Empty;
                    var vCity = vContact.town ?? string.Empty;
                    var vPopUpUri = mInstanceDomain + "/contact/card.php?id=" + vId;
                    var vPostalCode = vContact.zip ?? string.Empty;
                    var vDisplayName = string.IsNullOrWhiteSpace(vContact.name) ? (vContact.firstname + " " + vContact.lastname).Trim() : vContact.name;
                    var vType = "Contact";

                    foreach (var vPhonenNumber in vPhoneNumberList)
                    {
                        AddDolibarrRecord(aList, vId, vPhonenNumber, vEmail, vCountry, vAddress, vCity, vPopUpUri, vPostalCode, vDisplayName, vType);
                    }
                }

                // Same last-page rule as for third parties, using the raw reply length.
                if (vContactsResponse.Count < cPageSizeLimit)
                {
                    ContactsDone = true;
                }
                else
                {
                    ContactsPage++;
                }
            }
        }

        /// <summary>
        /// Works like ReadContactsResponse but reads four numbers, the plain phone field included,
        /// and links to the member card page by rowid.
        /// </summary>
        protected void ReadMembersResponse(string aResponseBody, ref bool MemebersDone, ref int MembersPage, ref int MembersFound, List<string[]> aList)
        {
            List<GetDolibarrMembersResponse> vMemebersResponse;

            try
            {
                vMemebersResponse = JsonConvert.DeserializeObject<List<GetDolibarrMembersResponse>>(aResponseBody);
            }
            catch (JsonException ex)
            {
                throw new Exception($"Deserialization failed: {ex.Message}. Response: {aResponseBody}");
            }

            if (vMemebersResponse == null || vMemebersResponse.Count == 0)
            {
                MemebersDone = true;
            }
            else
            {
                foreach (var vMemeber in vMemebersResponse)
                {
                    if (string.IsNullOrWhiteSpace(vMemeber.id))
                    {
                        continue;
                    }

                    var vPhoneNumberList = new HashSetPhones();
                    vPhoneNumberList.Add(vMemeber.phone);
                    vPhoneNumberList.Add(vMemeber.phone_pro);
                    vPhoneNumberList.Add(vMemeber.phone_mobile);
                    vPhoneNumberList.Add(vMemeber.phone_perso);

                    if (vPhoneNumberList.Count == 0)
                    {
                        continue;
                    }

                    MembersFound++;
                    var vId = vMemeber.id;
                    var vEmail = vMemeber.email ?? string.Empty;
                    var vCountry = vMemeber.country_code ?? string.Empty;
                    var vAddress = vMemeber.address ?? string.Empty;
                    var vCity = vMemeber.town ?? string.Empty;
                    var vPopUpUri = mInstanceDomain + "/adherents/card.php?rowid=" + vId;
                    var vPostalCode = vMemeber.zip ?? string.Empty;
                    var vDisplayName = string.IsNullOrWhiteSpace(vMemeber.name) ? (vMemeber.firstname + " " + vMemeber.lastname).Trim() : vMemeber.name;
                    var vType = "Member";

                    foreach (var vPhonenNumber in vPhoneNumberList)
                    {
                        AddDolibarrRecord(aList, vId, vPhonenNumber, vEmail, vCountry, vAddress, vCity, vPopUpUri, vPostalCode, vDisplayName, vType);
                    }
                }

                // A reply shorter than the page size ends members; a full one moves to the next
                // page.
                if (vMemebersResponse.Count < cPageSizeLimit)
                {
                    MemebersDone = true;
                }
                else
                {
                    MembersPage++;
                }
            }
        }

        /// <summary>
        /// Works like ReadContactsResponse but reads the office, user mobile and personal mobile
        /// numbers, and links to the user card page.
        /// </summary>
        protected void ReadUsersResponse(string aResponseBody, ref bool UsersDone, ref int UsersPage, ref int UsersFound, List<string[]> aList)
        {
            List<GetDolibarrUserResponse> vUsersResponse;

            try
            {
                vUsersResponse = JsonConvert.DeserializeObject<List<GetDolibarrUserResponse>>(aResponseBody);
            }
            catch (JsonException ex)
            {
                throw new Exception($"Deserialization failed: {ex.Message}. Response: {aResponseBody}");
            }

            if (vUsersResponse == null || vUsersResponse.Count == 0)
            {
                UsersDone = true;
            }
            else
            {
                foreach (var vUser in vUsersResponse)
                {
                    if (string.IsNullOrWhiteSpace(vUser.id))
                    {
                        continue;
                    }

                    var vPhoneNumberList = new HashSetPhones();
                    vPhoneNumberList.Add(vUser.office_phone);
                    vPhoneNumberList.Add(vUser.user_mobile);
                    vPhoneNumberList.Add(vUser.personal_mobile);

                    if (vPhoneNumberList.Count == 0)
                    {
                        continue;
                    }

                    UsersFound++;
                    var vId = vUser.id;
                    var vEmail = vUser.email ?? string.Empty;
                    var vCountry = vUser.country_code ?? string.Empty;
                    var vAddress = vUser.address ?? string.Empty;
                    var vCity = vUser.town ?? string.Empty;
                    var vPopUpUri = mInstanceDomain + "/user/card.php?id=" + vId;
                    var vPostalCode = vUser.zip ?? string.Empty;
                    var vDisplayName = string.IsNullOrWhiteSpace(vUser.name) ? (vUser.firstname + " " + vUser.lastname).Trim() : vUser.name;
                    var vType = "User";

                    foreach (var vPhonenNumber in vPhoneNumberList)
                    {
                        AddDolibarrRecord(aList, vId, vPhonenNumber, vEmail, vCountry, vAddress, vCity, vPopUpUri, vPostalCode, vDisplayName, vType);
                    }
                }

                if (vUsersResponse.Count < cPageSizeLimit)
                {
                    UsersDone = true;
                }
                else
                {
                    UsersPage++;
                }
            }
        }

        /// <summary>
        /// Declares ten columns in the exact order AddDolibarrRecord fills each row. Reordering one
        /// without the other shifts values into the wrong columns.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // Typed as a number, though the ids arrive as JSON strings and are passed through
            // unchanged.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "ID",
                FieldLabel = "ID",
                FieldType = TDatasourceFieldTypeEnum.Number,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "Phone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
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
                Identifier = "Country",
                FieldLabel = "Country",
                FieldType = TDatasourceFieldTypeEnum.Country,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Address",
                FieldLabel = "Address",
                FieldType = TDatasourceFieldTypeEnum.Address,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "City",
                FieldLabel = "City",
                FieldType = TDatasourceFieldTypeEnum.City,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.URL,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PostalCode",
                FieldLabel = "PostalCode",
                FieldType = TDatasourceFieldTypeEnum.Text,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.Text,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.Text,
                Disabled = false
            });
        }

        /// <summary>
        /// Lets the base class take the raw settings first, then parses them here. ValidateSettings
        /// throws before mInstanceDomain is set, so a failed initialization leaves the empty
        /// default.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<DolibarrSettings>(aJsonDatasourceSettings);
            ValidateSettings();
            mInstanceDomain = BuildApiBaseUrl(mSettings.InstanceDomain);
        }

        private string BuildApiBaseUrl(string aInstanceDomain)
        {
            string cleanDomain = aInstanceDomain.TrimEnd('/');
            if (!cleanDomain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleanDomain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleanDomain = "https://" + cleanDomain;
            }
            return cleanDomain;
        }

        /// <summary>
        /// Each check throws ArgumentException with a message naming what is missing.
        /// </summary>
        private void ValidateSettings()
        {
            if (mSettings == null)
                throw new ArgumentException("Invalid Dolibarr Datasource settings");

            if (string.IsNullOrWhiteSpace(mSettings.InstanceDomain))
                throw new ArgumentException("Missing setting: Instance domain");

            if (string.IsNullOrWhiteSpace(mSettings.ApiKey))
                throw new ArgumentException("Missing setting: API key");
        }

        /// <summary>
        /// These two columns stay on whatever the user disables.
        /// </summary>
        protected override List<string> GetAlwaysEnabledFields() => new List<string>() { "Type", "ID" };

        /// <summary>
        /// The API key goes in the DOLAPIKEY header of every page request.
        /// </summary>
        protected Dictionary<string, string> GetDolibarrAuthHeader() => new Dictionary<string, string>() { { "DOLAPIKEY", mSettings.ApiKey } };

        /// <summary>
        /// Builds one row from ten values. Every value is trimmed, so none may be null, which is
        /// why the readers replace null optional fields with empty strings.
        /// </summary>
        protected void AddDolibarrRecord(List<string[]> aList, string aId, string aPhonenumber, string aEmail, string aCountry, string aAddress, string aCity, 
            string aPopUpUri, string aPostalCode, string aDisplayName, string aType)
        {
            List<string> fields = new List<string>(10);
            fields.Add(aId);
            fields.Add(aPhonenumber);
            fields.Add(aEmail);
            fields.Add(aCountry);
            fields.Add(aAddress);
            fields.Add(aCity);
            fields.Add(aPopUpUri);
            fields.Add(aPostalCode);
            fields.Add(aDisplayName);
            fields.Add(aType);
            aList.Add(fields.Select(d => d.Trim()).ToArray());
        }
    }
}
