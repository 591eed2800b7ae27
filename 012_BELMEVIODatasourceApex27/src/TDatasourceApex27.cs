/*
 * Pulls phone-book rows from the Apex27 API for a CloudCTI datasource, first from paged contacts
 * and then from paged users. InitializeDatasource parses and checks the JSON settings and
 * normalizes the instance domain, which later becomes the base of each row's pop-up URI.
 * AddDatasourceRows pulls one page of 100 at a time through AddDatasourceRowsContacts or
 * AddDatasourceRowsUsers until the caller's request size is met or both sources are exhausted.
 * Page numbers, per-source done flags and found counters are instance fields, so each call resumes
 * where the last one stopped. Every person with at least one phone number becomes one row per
 * distinct number, in the column order set by CreateDatasourceFields.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// VELVOVIK 2017 Datasource - Apex27
    /// </summary>
    public class TDatasourceApex27 : TDatasourceBase
    {
        /// <summary>
        /// Null until InitializeDatasource runs; every fetch reads ApiKey from it, so rows can only
        /// be requested after initialization.
        /// </summary>
        private Apex27Settings mSettings;
        /// <summary>
        /// Fixed API host for all requests, separate from the user's instance domain, which is used
        /// only to build pop-up links.
        /// </summary>
        private const string cApex27ApiBaseUrl = "https://api.apex27.co.uk";

        /// <summary>Normalized instance domain including https:// prefix</summary>
        private string mInstanceDomain = string.Empty;

        /// <summary>Tracks total contact phone numbers found across all pages</summary>
        private int mContactsFound = 0;

        /// <summary>Next contact page number to fetch</summary>
        private int mContactsPage = 1;

        /// <summary>Flag indicating all contact pages have been fetched</summary>
        private bool mContactsDone = false;

        /// <summary>Tracks total user phone numbers found across all pages</summary>
        private int mUsersFound = 0;

        /// <summary>Next users page number to fetch</summary>
        private int mUsersPage = 1;

        /// <summary>Flag indicating all user pages have been fetched</summary>
        private bool mUsersDone = false;

        /// <summary>
        /// Called when the datasource requests more rows, if there are not enough available
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // Query contacts
            try
            {
                // Each pass fetches a whole page, so the list can end up longer than aRequestSize;
                // for example, a request size of 50 and a page of 100 contacts with one number
                // each leaves 100 rows after a single pass.
                while (aList.Count < aRequestSize && !mContactsDone)
                {
                    // mContactsPage advances only inside this call, so looping again fetches the
                    // next page rather than repeating the last one.
                    AddDatasourceRowsContacts(aList);
                    // Progress counts people with a phone number across both sources, not rows,
                    // since one person can add up to three rows.
                    FireProgressInfoEvent(TDatasourceStatusEnum.DATASOURCE_STATUS_OPEN, mContactsFound + mUsersFound, aTotal);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException e)
            {
                // A 401 is reported separately with the server's response body, because a wrong
                // API key is the usual cause and the generic message would not show it.
                if (e.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($@"Error querying contacts: Apex27 returned 401-Unauthorized. Please check your API key - Server response: {e.ResponseBody}");
                }
                LogErrorAndThrow($@"Error querying contacts: {e.Message}");
            }
            catch (Exception e)
            {
                // Deserialization and other failures land here; the inner exception's message is
                // appended when present, since the outer one is often generic.
                LogErrorAndThrow($@"Error querying contacts: {e.Message}. {(e.InnerException != null ? e.InnerException.Message : "")}");
            }

            // Query users
            try
            {
                // Users are only reached once contacts are exhausted: if the contact loop stopped
                // because the list was full, this condition is false as well, so the users loop
                // does not run.
                while (aList.Count < aRequestSize && !mUsersDone)
                {
                    AddDatasourceRowsUsers(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.DATASOURCE_STATUS_OPEN, mContactsFound + mUsersFound, aTotal);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException e)
            {
                if (e.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow($@"Error querying users: Apex27 returned 401-Unauthorized. Please check your API key - Server response: {e.ResponseBody}");
                }
                LogErrorAndThrow($@"Error querying users: {e.Message}");
            }
            catch (Exception e)
            {
                LogErrorAndThrow($@"Error querying users: {e.Message}. {(e.InnerException != null ? e.InnerException.Message : "")}");
            }

            // aIndex reports people found across both sources, not rows added to the list.
            aIndex = mContactsFound + mUsersFound;
            // Returns true while either source still has pages, which tells the caller more rows
            // may follow.
            return !mContactsDone || !mUsersDone;
        }

        /// <summary>
        /// Fetches the next page of contacts from the Apex27 API and adds phone rows to the list
        /// </summary>
        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            // The API key goes in a header on every request; no other authentication is sent.
            var headers = new Dictionary<string, string>
            {
                { "X-Api-Key", mSettings.ApiKey }
            };
            // mContactsPage starts at 1 and the page size is fixed at 100.
            string url = $@"{cApex27ApiBaseUrl}/contacts?page={mContactsPage}&pageSize=100";

            HttpGet(url, null, "application/json", headers, 30000, out string result);

            // An empty or whitespace body ends paging for contacts without an error.
            if (string.IsNullOrWhiteSpace(result))
            {
                mContactsDone = true;
                return;
            }

            // The body is read as a bare JSON array of contacts; any deserialization failure is
            // reported with the raw response text.
            List<GetApex27ContactsResponseItem> contacts = null;
            try
            {
                contacts = JsonConvert.DeserializeObject<List<GetApex27ContactsResponseItem>>(result);
            }
            catch
            {
                LogErrorAndThrow("Unable to deserialize response: " + result);
            }

            // An empty array or a JSON null also marks the last page.
            if (contacts == null || contacts.Count == 0)
            {
                mContactsDone = true;
                return;
            }

            // Track if this page had any valid contacts
            bool foundValidContact = false;

            // Process each contact and create rows for each phone number
            foreach (GetApex27ContactsResponseItem contact in contacts)
            {
                // Entries without an id are skipped, and a page where no entry has an id is
                // treated as the end of the data.
                if (contact != null && contact.id.HasValue)
                {
                    foundValidContact = true;
                    
                    // Collect all available phone numbers
                    HashSet<string> phoneNumbers = new HashSet<string>();

                    // The set drops identical strings, so a contact whose phone and mobile are
                    // both the same number gets one row, not two; numbers that differ only in
                    // spacing stay separate.
                    if (!string.IsNullOrWhiteSpace(contact.phone))
                        phoneNumbers.Add(contact.phone);

                    if (!string.IsNullOrWhiteSpace(contact.mobile))
                        phoneNumbers.Add(contact.mobile);

                    if (!string.IsNullOrWhiteSpace(contact.workPhone))
                        phoneNumbers.Add(contact.workPhone);

                    // If no phone numbers found for this contact, don't add rows
                    if (phoneNumbers.Count > 0)
                    {
                        // Counted once per contact, not per number, and only when the contact has
                        // at least one number.
                        mContactsFound++;
                        string id = contact.id.ToString();
                        // Trim removes the joining space when a part is missing: firstName null
                        // and lastName "Smith" gives " Smith" and then "Smith"; both null gives an
                        // empty string.
                        string displayName = $@"{contact.firstName ?? string.Empty} {contact.lastName ?? string.Empty}".Trim();
                        string city = contact.city ?? string.Empty;
                        // The contact's county value fills the country column.
                        string country = contact.county ?? string.Empty;
                        string postalCode = contact.postalCode ?? string.Empty;
                        string email = contact.email ?? string.Empty;
                        // The two address lines are joined with one space, with the same trimming
                        // as the display name.
                        string address = $@"{contact.address1 ?? string.Empty} {contact.address2 ?? string.Empty}".Trim();
                        // Relies on mInstanceDomain already being normalized; before
                        // BuildInstanceUrl runs it is empty and this would be a relative path.
                        string popUpUri = $@"{mInstanceDomain}/contacts/{id}/update";
                        string organization = contact.companyName ?? string.Empty;

                        // Each distinct number gets its own row, and the other nine columns repeat
                        // the same contact data.
                        foreach (string phone in phoneNumbers)
                        {
                            // The ten values follow the field order in CreateDatasourceFields;
                            // rows carry no column names, so position is the only link between the
                            // two.
                            var contactRow = new List<string>
                            {
                                phone,
                                id,
                                displayName,
                                city,
                                country,
                                postalCode,
                                email,
                                address,
                                popUpUri,
                                organization
                            };
                            // Every cell is trimmed, so a phone stored as " 0123 " is written as
                            // "0123"; no value here is null, because each one was defaulted to an
                            // empty string above.
                            aList.Add(contactRow.Select(d => d.Trim()).ToArray());
                        }
                    }
                }
            }

            // If we found any contact, increment page counter, otherwise all are done
            if (foundValidContact)
            {
                // The page advances only after at least one contact with an id was seen, so a page
                // with none stops paging instead of looping on it.
                mContactsPage++;
            }
            else
            {
                mContactsDone = true;
            }
        }

        /// <summary>
        /// Fetches the next page of users from the Apex27 API and adds phone rows
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList)
        {
            // Same request shape as the contact fetch, but with its own page counter and done
            // flag, so the two sources page independently.
            var headers = new Dictionary<string, string>
            {
                { "X-Api-Key", mSettings.ApiKey }
            };
            string url = $@"{cApex27ApiBaseUrl}/users?page={mUsersPage}&pageSize=100";

            // The response goes into result; an empty or whitespace body ends user paging below.
            HttpGet(url, null, "application/json", headers, 30000, out string result);

            if (string.IsNullOrWhiteSpace(result))
            {
                mUsersDone = true;
                return;
            }

            // Users endpoint returns an array directly at root level
            List<GetApex27UsersResponseItem> users = null;
            try
            {
                // Like contacts, the body is read as a bare JSON array, and a failure is reported
                // with the raw text.
                users = JsonConvert.DeserializeObject<List<GetApex27UsersResponseItem>>(result);
            }
            catch
            {
                LogErrorAndThrow("Unable to deserialize response: " + result);
            }

            // An empty array or a JSON null also marks the last users page.
            if (users == null || users.Count == 0)
            {
                mUsersDone = true;
                return;
            }

            // Track if this page had any valid users
            bool foundValidUser = false;

            // Process each user and create rows for each phone number
            foreach (GetApex27UsersResponseItem user in users)
            {
                // Entries without an id are skipped; a page with no id at all ends user paging.
                if (user != null && user.id.HasValue)
                {
                    foundValidUser = true;

                    // Collect all available phone numbers
                    HashSet<string> phoneNumbers = new HashSet<string>();

                    // Users offer only phone and mobile, so a user yields at most two rows;
                    // identical strings collapse to one.
                    if (!string.IsNullOrWhiteSpace(user.phone))
                        phoneNumbers.Add(user.phone);

                    if (!string.IsNullOrWhiteSpace(user.mobile))
                        phoneNumbers.Add(user.mobile);

                    // If no phone numbers found for this user, don't add rows
                    if (phoneNumbers.Count > 0)
                    {
                        // Counted once per user with at least one number, matching the contact
                        // counter that shares the progress total.
                        mUsersFound++;
                        string id = user.id.ToString();
                        string displayName = $@"{user.firstName ?? string.Empty} {user.lastName ?? string.Empty}".Trim();
                        // Users have no city, country, postal code, address or organization, so
                        // those columns stay empty to keep the row at ten cells.
                        string city = string.Empty;
                        string country = string.Empty;
                        string postalCode = string.Empty;
                        string email = user.email ?? string.Empty;
                        string address = string.Empty;
                        // User links point at the admin user editor and pass the id as a query
                        // parameter, not in the path as contact links do.
                        string popUpUri = $@"{mInstanceDomain}/admin/users/update?id={id}";
                        string organization = string.Empty;

                        foreach (string phone in phoneNumbers)
                        {
                            var userRow = new List<string>
                            {
                                phone,
                                id,
                                displayName,
                                city,
                                country,
                                postalCode,
                                email,
                                address,
                                popUpUri,
                                organization
                            };
                            // Cells are trimmed just as for contacts, so user and contact rows
                            // share one format.
                            aList.Add(userRow.Select(d => d.Trim()).ToArray());
                        }
                    }
                }
            }

            // If we found any user, increment page counter, otherwise all are done
            if (foundValidUser)
            {
                // Advances to the next users page only when this page held a user with an id.
                mUsersPage++;
            }
            else
            {
                // A page with no user ids is treated as the end, which also stops
                // AddDatasourceRows from asking for more users.
                mUsersDone = true;
            }
        }

        /// <summary>
        /// Called to request the datasource to create its column fields
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // Create required fields
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cPhone,
                FieldLabel = TDatasourceRequiredFields.cPhone,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_PHONE,
                Disabled = false
            });
            // Each field keeps the same value for Identifier and FieldLabel, and the order of
            // these calls matches the order of values in the row arrays.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cID,
                FieldLabel = TDatasourceRequiredFields.cID,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_ID,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cDisplayName,
                FieldLabel = TDatasourceRequiredFields.cDisplayName,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_DISPLAYNAME,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cCity,
                FieldLabel = TDatasourceRequiredFields.cCity,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_CITY,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cCountry,
                FieldLabel = TDatasourceRequiredFields.cCountry,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_COUNTRY,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cPostalCode,
                FieldLabel = TDatasourceRequiredFields.cPostalCode,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_STRING,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cEmail,
                FieldLabel = TDatasourceRequiredFields.cEmail,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_EMAIL,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cAddress,
                FieldLabel = TDatasourceRequiredFields.cAddress,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_ADDRESS,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cPopUpUri,
                FieldLabel = TDatasourceRequiredFields.cPopUpUri,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_POPUPURI,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = TDatasourceRequiredFields.cOrganization,
                FieldLabel = TDatasourceRequiredFields.cOrganization,
                FieldType = TDatasourceFieldTypeEnum.DATASOURCE_FIELDTYPE_ORGANIZATION,
                Disabled = false
            });
        }

        /// <summary>
        /// Called when the datasource is initialized with settings
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base class sees the raw settings before this class parses its own copy.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Parse settings from JSON
            mSettings = JsonConvert.DeserializeObject<Apex27Settings>(aJsonDatasourceSettings);
            // Runs before BuildInstanceUrl because that method reads InstanceDomain directly and
            // would fail on a null settings object or a null domain.
            ValidateSettings();
            BuildInstanceUrl();
        }

        /// <summary>
        /// Normalizes and builds the instance URL by ensuring https:// prefix and removing trailing slashes
        /// </summary>
        private void BuildInstanceUrl()
        {
            // Trailing slashes are removed so the pop-up paths appended later do not produce a
            // double slash.
            mInstanceDomain = mSettings.InstanceDomain.TrimEnd('/');
            if (!mInstanceDomain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !mInstanceDomain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                mInstanceDomain = $"https://{mInstanceDomain}";
            }
        }

        /// <summary>
        /// Validates the user supplied settings
        /// </summary>
        private void ValidateSettings()
        {
            // DeserializeObject returns null for a JSON body of null, which is caught here before
            // any property is read.
            if (mSettings == null) throw new ArgumentException("Invalid Apex27 Datasource settings");
            // Whitespace-only values are rejected along with empty ones, because they would build
            // an unusable URL.
            if (string.IsNullOrWhiteSpace(mSettings.InstanceDomain)) throw new ArgumentException("Missing setting: Instance domain");
            // The key is only checked for presence; it is first sent to the API on the first page
            // fetch.
            if (string.IsNullOrWhiteSpace(mSettings.ApiKey)) throw new ArgumentException("Missing setting: API key");
        }

        /// <summary>
        /// Query information from the datasource
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            // Every query is logged at debug level, including names this method does not handle.
            FireLogEvent(TDatasourceLogLevelEnum.LOG_LEVEL_DEBUG, "DatasourceGetInfo (Info=" + aInfo + ")");
            // The name must match exactly, including case; any other value falls through to null.
            if (aInfo == @"ActiveSettings")
            {
                // The domain returned is the normalized one with its scheme, not the raw value
                // from the settings.
                var settings = new Dictionary<string, object>();
                settings["InstanceDomain"] = mInstanceDomain;
                // The key is returned exactly as found in the parsed settings.
                settings["ApiKey"] = mSettings.ApiKey;
                return settings;
            }
            // Null tells the caller that this datasource does not recognize the requested info
            // name.
            return null;
        }
    }
}
