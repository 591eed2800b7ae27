/*
 * Reads contacts page by page from a remote address API and turns each phone number into one row
 * for the datasource base class. InitializeDatasource must run first, because it loads and checks
 * the token and secret that every request and HMAC needs. AddDatasourceRows repeatedly calls
 * AddDatasourceRowsAddresses, which posts one signed read for a page, keeps records that have a
 * phone, and calls GetAddressesDeepLinks to attach a link URL to each address before emitting
 * rows. The offset, the found count and the done flag are fields, so paging state carries over
 * from one call to the next.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace VellaVia
{
    public class TDatasourceOnOffice : TDatasourceBase
    {
        /// <summary>
        /// Null until InitializeDatasource runs, and every request and HMAC reads it.
        /// </summary>
        private OnOfficeSettings mSettings;
        private const string cOnOfficeApiUrl = "https://api.onoffice.de/api/stable/api.php";
        /// <summary>
        /// Number of records asked for per read. A page shorter than this is taken as the last one.
        /// </summary>
        private const int cPageSize = 100;
        /// <summary>
        /// Running count of records kept because they had a phone number, summed over all pages. It
        /// is reported as progress and handed back as aIndex.
        /// </summary>
        private int mAddressesFound = 0;
        /// <summary>
        /// Offset of the next page to read. It goes 0, 100, 200 and so on, and it only advances
        /// after a full page.
        /// </summary>
        private int mAddressesOffset = 0;
        /// <summary>
        /// Set once a read returns no results, no records or a short page, and this stops the loop
        /// in AddDatasourceRows.
        /// </summary>
        private bool mAddressesDone = false;
        private const string cGetAddressesActionId = "urn:onoffice-de-ns:smart:2.5:smartml:action:read";
        private const string cGetAddressesResourceType = "address";
        private const string cGetDeepLinksActionId = "urn:onoffice-de-ns:smart:2.5:smartml:action:get";
        private const string cGetDeepLinksResourceType = "getlink";
        private const string cGetDeepLinksResourceId = "address";
        private const string cHmacVersion = "2";

        /// <summary>
        /// Fills aList until it holds aRequestSize rows or paging ends, and returns true while more
        /// pages remain. A page adds all its rows at once and one address can add two rows, so
        /// aList can end above aRequestSize: 95 rows plus a page giving 20 phones leaves 115.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // get pages until requested size of people with valid phone number has been returned (aRequestSize)
                // note: its possible that the inital dump might not have many peoples with valid phone numbers at all
                // for example on the very first query there might be only addresses with missing numbers
                // record number (aIndex) will be incremented based on number of records returned by API queries, not aList as only few may have been added
                while (aList.Count < aRequestSize && !mAddressesDone)
                {
                    AddDatasourceRowsAddresses(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.dsReadingData, mAddressesFound, aTotal);
                }
            }
            catch (DatasourceHttpException ex)
            {
                // HTTP errors and all other errors both go to LogErrorAndThrow with their message;
                // the second case also appends the inner exception message when there is one.
                LogErrorAndThrow($"Error querying addresses: {ex.Message}");
            }
            catch (Exception ex)
            {
                LogErrorAndThrow($"Error querying addresses: {ex.Message}. {ex.InnerException?.Message}");
            }

            // aIndex becomes the running count of kept addresses, not aList.Count and not the API
            // offset. For example, after two full pages that held 150 records with phones, it is
            // 150.
            aIndex = mAddressesFound;
            return !mAddressesDone;
        }

        /// <summary>
        /// Reads one page at mAddressesOffset, keeps records that have an id and a phone, fetches
        /// their links, and appends one row per distinct phone number. It then either sets
        /// mAddressesDone or moves the offset forward.
        /// </summary>
        protected void AddDatasourceRowsAddresses(List<string[]> aList)
        {
            // get deep links for all returned addresses, there's no URL field
            PostOnOfficeAddressesBodyRequestActionsParameters postParameters = new PostOnOfficeAddressesBodyRequestActionsParameters
            {
                listlimit = cPageSize,
                listoffset = mAddressesOffset,
                data = new List<string>
				{
					"Anrede",
					"Vorname",
					"Name",
					"Zusatz1",
					"Strasse",
					"Plz",
					"Ort",
					"Land",
					"Telefon1",
					"Telefon2",
					"Email"
				}
            };

            // Unix seconds, used both as the action timestamp and as the first part of the signed
            // message, so both must be this same string.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // The signed message is the timestamp, token, resource type and action id joined with
            // no separator, so the HMAC is bound to exactly these values.
            string message = timestamp + mSettings.ApiToken + cGetAddressesResourceType + cGetAddressesActionId;
            string hmac = CreateOnOfficeHmac(message);

            PostOnOfficeAddressesBodyRequestActions action = new PostOnOfficeAddressesBodyRequestActions()
            {
                actionid = cGetAddressesActionId,
                hmac = hmac,
                hmac_version = cHmacVersion,
                identifier = string.Empty,
                timestamp = timestamp,
                parameters = postParameters,
                resourceid = string.Empty,
                resourcetype = cGetAddressesResourceType,
            };

            PostOnOfficeAddressesBodyRequest request = new PostOnOfficeAddressesBodyRequest
            {
                actions = new List<PostOnOfficeAddressesBodyRequestActions>
				{
					action
				}
            };

            PostOnOfficeAddressesBody body = new PostOnOfficeAddressesBody
            {
                request = request,
                token = mSettings.ApiToken
            };

            HttpPost(cOnOfficeApiUrl, JsonConvert.SerializeObject(body), "application/json", Encoding.UTF8,
                null, "application/json", null, 30, out string response, 1, 2);

            GetOnOfficeAddressesResponse onOfficeResponse = null;
            try
            {
                onOfficeResponse = JsonConvert.DeserializeObject<GetOnOfficeAddressesResponse>(response);
            }
            catch
            {
                // Any parse failure is replaced by an exception carrying the raw response text,
                // and the original exception is dropped.
                throw new Exception($"Unable to deserialize response: {response}");
            }

            // A missing or blank status message is not treated as an error. Only a non-empty
            // message other than OK throws, and the not-authenticated case gets its own text.
            if (!string.IsNullOrWhiteSpace(onOfficeResponse?.status?.message)
                && onOfficeResponse.status.message != "OK")
            {
                if (onOfficeResponse.status.message == "not authenticated")
                {
                    throw new Exception("OnOffice returned with not authenticated, please check your API token and secret");
                }
                else
                {
                    throw new Exception(onOfficeResponse.status.message);
                }
            }

            // Missing or empty results, like missing records below, end paging instead of
            // throwing.
            if (onOfficeResponse?.response?.results == null
                  || onOfficeResponse.response.results.Count == 0)
            {
                mAddressesDone = true;
                return;    // no more data to query, nothing more to do
            }

            // Only the first result is read, because the body sends a single action.
            var result = onOfficeResponse.response.results[0];
            if (result?.data == null || result.data.records == null
                || result.data.records.Count == 0)
            {
                mAddressesDone = true;
                return;    // no more data to query, nothing more to do
            }

            // process addresses
            var addresses = new Dictionary<string, OnOfficeAddress>();
            foreach (var record in result.data.records)
            {
                // Records without elements or an id are skipped and are not counted.
                if (record?.elements == null || !record.elements.id.HasValue)
                {
                    continue;
                }

                // check phone numbers
                if (string.IsNullOrWhiteSpace(record.elements.Telefon1)
                        && string.IsNullOrWhiteSpace(record.elements.Telefon2))
                {
                    continue;   // no phone numbers, skip address
                }

                // The count rises before the address is stored. If two records share an id, both
                // are counted, but the dictionary keeps only the later one.
                mAddressesFound++;

                // The set collapses equal numbers: if Telefon1 and Telefon2 are both 123, one row
                // is emitted, not two.
                HashSet<string> phoneNumbers = new HashSet<string>();
                if (!string.IsNullOrWhiteSpace(record.elements.Telefon1))
                {
                    phoneNumbers.Add(record.elements.Telefon1);
                }
                if (!string.IsNullOrWhiteSpace(record.elements.Telefon2))
                {
                    phoneNumbers.Add(record.elements.Telefon2);
                }

                string addressId = record.elements.id.Value.ToString();
                OnOfficeAddress address = new OnOfficeAddress
                {
                    Id = addressId,
                    DisplayName = $"{record.elements.Vorname ?? string.Empty} {record.elements.Name ?? string.Empty}".Trim(),
                    Organization = record.elements.Zusatz1 ?? string.Empty,
                    Address = record.elements.Strasse ?? string.Empty,
                    PostalCode = record.elements.Plz ?? string.Empty,
                    City = record.elements.Ort ?? string.Empty,
                    Country = record.elements.Land ?? string.Empty,
                    Email = record.elements.Email ?? string.Empty,
                    PhoneNumbers = new HashSet<string>(phoneNumbers)
                };

                addresses[addressId] = address;
            }

            // query for deep links for all found addresses
            GetAddressesDeepLinks(addresses);

            // add query results
            foreach (var address in addresses.Values)
            {
                foreach (var phoneNumber in address.PhoneNumbers)
                {
                    // Column order must match the field order in CreateDatasourceFields: phone,
                    // id, display name, organization, street, postal code, city, country, email,
                    // link.
                    var row = new List<string>();
                    row.Add(phoneNumber);
                    row.Add(address.Id);
                    row.Add(address.DisplayName);
                    row.Add(address.Organization);
                    row.Add(address.Address);
                    row.Add(address.PostalCode);
                    row.Add(address.City);
                    row.Add(address.Country);
                    row.Add(address.Email);
                    row.Add(address.PopUpUrl);

                    // Every value here is non-null, because each one has a ?? fallback, a default,
                    // or comes from a non-blank phone, so Trim runs on all of them.
                    aList.Add(row.Select(d => d.Trim()).ToArray());
                }
            }

            // check if no more results
            if (result.data.records.Count < cPageSize)
            {
                mAddressesDone = true;
                return;    // no more data to query, nothing more to do
            }

            // increase offset for next data pull
            mAddressesOffset += cPageSize;
        }

        /// <summary>
        /// Sends one signed request holding one action per address and copies each returned URL
        /// into the matching address's PopUpUrl. Addresses with no link keep an empty string, and
        /// an empty dictionary sends nothing.
        /// </summary>
        protected void GetAddressesDeepLinks(Dictionary<string, OnOfficeAddress> aAddresses)
        {
            if (aAddresses.Count == 0)
            {
                return;
            }

            // create deep link request
            var deepLinkActions = new List<PostOnOfficeDeepLinkBodyRequestAction>();

            // The signed message contains no record id, so one timestamp and one HMAC serve every
            // action in the batch.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string message = timestamp + mSettings.ApiToken + cGetDeepLinksResourceType + cGetDeepLinksActionId;
            string hmac = CreateOnOfficeHmac(message);

            foreach (var address in aAddresses.Values)
            {
                // The ids passed in here were built from int values, so they parse. An id that
                // failed to parse would get no action and keep an empty link.
                if (!int.TryParse(address.Id, out var addressId))
                {
                    continue;
                }

                PostOnOfficeDeepLinkBodyRequestActionsParameters postParameters = new PostOnOfficeDeepLinkBodyRequestActionsParameters
                {
                    recordId = addressId,
                    type = cGetDeepLinksResourceId
                };

                PostOnOfficeDeepLinkBodyRequestAction action = new PostOnOfficeDeepLinkBodyRequestAction()
                {
                    actionid = cGetDeepLinksActionId,
                    hmac = hmac,
                    hmac_version = cHmacVersion,
                    identifier = string.Empty,
                    parameters = postParameters,
                    resourceid = cGetDeepLinksResourceId,
                    resourcetype = cGetDeepLinksResourceType,
                    timestamp = timestamp
                };

                deepLinkActions.Add(action);
            }

            PostOnOfficeDeepLinkBodyRequest request = new PostOnOfficeDeepLinkBodyRequest
            {
                actions = deepLinkActions
            };

            PostOnOfficeDeepLinkBody body = new PostOnOfficeDeepLinkBody
            {
                request = request,
                token = mSettings.ApiToken
            };

            HttpPost(cOnOfficeApiUrl, JsonConvert.SerializeObject(body), "application/json", Encoding.UTF8,
                  null, "application/json", null, 30, out string response, 1, 2);

            GetOnOfficeDeepLinksResponse deepLinkResponse = null;
            try
            {
                deepLinkResponse = JsonConvert.DeserializeObject<GetOnOfficeDeepLinksResponse>(response);
            }
            catch
            {
                throw new Exception($"Unable to deserialize response: {response}");
            }

            // Unlike the address read, an empty result list here throws, and that aborts the
            // current page through AddDatasourceRows.
            if (deepLinkResponse?.response?.results == null || deepLinkResponse.response.results.Count == 0)
            {
                throw new Exception($"DeepLink query returned empty result list");
            }

            if (!string.IsNullOrWhiteSpace(deepLinkResponse?.status?.message)
                 && deepLinkResponse.status.message != "OK")
            {
                throw new Exception(deepLinkResponse.status.message);
            }

            // Results are matched back by the id in each result's first record, not by their
            // position in the list.
            foreach (var result in deepLinkResponse.response.results)
            {
                if (result?.data?.records == null || result.data.records.Count == 0)
                {
                    continue;    // no more data to query, nothing more to do
                }

                var record = result.data.records[0];
                if (record?.id.HasValue != true || record.elements == null || string.IsNullOrWhiteSpace(record.elements.url))
                {
                    continue;
                }

                // An id that is not in the dictionary is ignored.
                if (aAddresses.TryGetValue(record.id.Value.ToString(), out var address))
                    address.PopUpUrl = record.elements.url;
            }
        }

        /// <summary>
        /// Declares the ten columns. Their order is the order of the values in each row built by
        /// AddDatasourceRowsAddresses.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftTelephone });
            AddDatasourceField(new TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dsftIdentifier });
            AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dsftDisplayName });
            AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftOrganisation });
            AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.dsftStreetAddress });
            AddDatasourceField(new TDatasourceField { Identifier = "PostalCode", FieldLabel = "PostalCode", FieldType = TDatasourceFieldTypeEnum.dsftIdentifier });
            AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dsftCity });
            AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dsftCountry });
            AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dsftEMailAddress });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftURIAddress });
        }

        /// <summary>
        /// Base initialization runs first, then the settings are parsed from the same JSON and
        /// checked. A null parse or a blank token or secret throws ArgumentException.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<OnOfficeSettings>(aJsonDatasourceSettings);
            ValidateSettings();
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 message, keyed with the UTF-8 bytes of the secret,
        /// and returns it as Base64. The same inputs always give the same string.
        /// </summary>
        protected string CreateOnOfficeHmac(string aMessage)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(mSettings.Secret);
            byte[] messageBytes = Encoding.UTF8.GetBytes(aMessage);
            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                byte[] hashValue = hmac.ComputeHash(messageBytes);
                return Convert.ToBase64String(hashValue);
            }
        }


        private void ValidateSettings()
        {
            if (mSettings == null)
                throw new ArgumentException("Invalid OnOffice Datasource settings");

            if (string.IsNullOrWhiteSpace(mSettings.ApiToken))
                throw new ArgumentException("Missing setting: API token");

            if (string.IsNullOrWhiteSpace(mSettings.Secret))
                throw new ArgumentException("Missing setting: Secret");
        }

        /// <summary>
        /// "ID" matches the identifier declared in CreateDatasourceFields.
        /// </summary>
        protected override List<string> GetAlwaysEnabledFields()
        {
            return new List<string> { "ID" };
        }
    }
}
