/*
 * Imports contacts as caller-lookup rows by paging through the remote contact API one page at a
 * time. InitializeDatasource must run first: it validates the settings and logs in, storing the
 * token and the API base URL that every later request uses. ValidateGetDataRequest then loads the
 * phone and e-mail communication type ids and, when IntegrationGuid is set, a map from every
 * vehicle id to its plate. AddDatasourceRows repeatedly fetches the next contact page and that
 * page's communications, then emits one row per distinct phone number until the request is full or
 * no contacts remain.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BELMEVIODatasourceAutoflex
{
	/// <summary>
	/// Import state lives in instance fields, so each AddDatasourceRows call resumes at the next
	/// contact page.
	/// </summary>
	public class TDatasourceAutoflex : TDatasourceBase
	{
		/// <summary>
		/// Sent only as the api_key query parameter of the login request.
		/// </summary>
		private const string cApiKey = "YOUR_API_KEY";
		/// <summary>
		/// Set by InitializeDatasource; it is null only when the settings JSON deserializes to
		/// null, which ValidateSettings rejects.
		/// </summary>
		private AutoflexSettings mSettings;

		// API Variables
		private string mApiBaseDomain = String.Empty;
		/// <summary>
		/// Both this and mApiBaseDomain are filled by GetToken; the token goes in a Token header on
		/// every later request and the base domain prefixes every later URL.
		/// </summary>
		private string mToken = string.Empty;

		// Required info for building response rows
		private Dictionary<string, string> mVehicles = null;
		/// <summary>
		/// Holds the contacts of the current page only, keyed by contact_id. GetContacts fills it
		/// and it is cleared after rows are built, so an empty map after GetContacts means no
		/// contacts remain.
		/// </summary>
		private Dictionary<string, AutoflexContact> mContacts = new Dictionary<string, AutoflexContact>();
		/// <summary>
		/// Filled by GetCommunicationTypes; a communication whose type id is in neither set is
		/// ignored.
		/// </summary>
		private HashSet<string> mCommunicationTypeIdPhones = new HashSet<string>();
		private HashSet<string> mCommunicationTypeIdEmails = new HashSet<string>();
		/// <summary>
		/// Holds the communications of the contacts in mContacts and is refilled for each contact
		/// page.
		/// </summary>
		private List<GetContactsCommunicationResponseData> mContactCommunications = new List<GetContactsCommunicationResponseData>();

		// Keeping track of import progress
		private int mContactsFound = 0;
		/// <summary>
		/// Next contact page to request, starting at 1; GetContacts advances it only after a
		/// non-empty page.
		/// </summary>
		private int mContactsPage = 1;
		/// <summary>
		/// Set once no contact page remains, or after the first batch with rows when
		/// IntegrationGuid is empty; it ends the AddDatasourceRows loop and makes it return false.
		/// </summary>
		private bool mContactsDone = false;

		/// <summary>
		/// Fills aList until it holds aRequestSize rows or the contacts run out. Each loop pass
		/// handles a whole contact page, so the list can end up larger than aRequestSize. aIndex
		/// receives the number of rows emitted so far across all calls, and the result tells the
		/// caller whether more remain.
		/// </summary>
		protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
		{
			while (aList.Count < aRequestSize && !mContactsDone)
			{

				AddDatasourceRowsContacts(aList);

				FireProgressInfoEvent(TDatasourceStatusEnum.dssProgressUpdate, mContactsFound, aTotal);
			}

			aIndex = mContactsFound;
			return !mContactsDone;
		}

		/// <summary>
		/// Turns one contact page into rows by fetching the page, then its communications, then
		/// building one row per distinct phone number of each contact. Contacts with no
		/// communications or no phone-type value give no rows. An empty page ends the import.
		/// </summary>
		protected void AddDatasourceRowsContacts(List<string[]> aList)
		{

			GetContacts();
			GetContactsCommunications();

			if (mContacts.Count > 0)
			{

				// Grouping once lets each contact find its communications by id instead of
				// scanning the whole list; contacts absent from the map have none and are skipped.
				Dictionary<string, List<GetContactsCommunicationResponseData>> groupedMap = mContactCommunications
					.GroupBy(c => c.contact_id)
					.ToDictionary(g => g.Key, g => g.ToList());

				foreach (var contact in mContacts)
				{
					var item = contact.Value;

					if (item == null)
					{
						continue;
					}
					var contactId = item.ID;

					if (!groupedMap.TryGetValue(contactId, out var group))
					{
						continue;
					}

					var email = string.Empty;
					var phones = new HashSet<string>();

					// The first e-mail-type value wins and later ones are ignored; phone values go
					// into a HashSet, so a number listed twice yields one row.
					foreach (var com in group)
					{
						if (email == string.Empty && mCommunicationTypeIdEmails.Contains(com.contact_communication_type_id))
							email = com.communication_value;

						else if (mCommunicationTypeIdPhones.Contains(com.contact_communication_type_id))
							phones.Add(com.communication_value);
					}

					// Get license plate(s)
					var licensePlates = string.Empty;
					var licensePlatesList = new List<string>();

					// Plates come from the map loaded by GetVehicles, and ids missing from it or
					// with blank plates are dropped; for example, plates AB-12 and CD-34 give
					// "AB-12 / CD-34".
					if (mVehicles != null && item.VehicleIds != null)
					{
						foreach (var vehicleId in item.VehicleIds)
						{
							if (mVehicles.TryGetValue(vehicleId, out var plate) && !String.IsNullOrWhiteSpace(plate))
							{
								licensePlatesList.Add(plate);
							}
						}
						licensePlates = string.Join(" / ", licensePlatesList);
					}

					// Activate only when user rule is doing a search, expensive to choose all fields, license plates are loaded to the list after the query is done
					if (mVehicles == null && aList.Count == 0)
					{
						licensePlates = GetContactLicensePlate(item.VehicleIds);
					}

					if (phones.Count > 0)
					{
						foreach (var phone in phones)
						{
							// Counts rows, not contacts, so a contact with two phone numbers adds
							// 2 here and to aIndex.
							mContactsFound++;

							// The order must match the fields added in CreateDatasourceFields, and
							// the empty string fills PopUpUri. No value is null here because
							// GetContacts replaces missing name and address parts with empty
							// strings, so Trim is always applied to a string.
							var row = new List<string>
								{
									phone,
									item.Name,
									contactId,
									item.Organization,
									item.City,
									item.Address,
									email,
									string.Empty,
									licensePlates
								};

							aList.Add(row.Select(d => d.Trim()).ToArray());
						}
					}
				}

				// Cleared so that the next GetContacts call fills the map with the next page
				// alone.
				mContacts.Clear();

				// Without an IntegrationGuid, the first batch that yields rows ends the import and
				// later pages are not fetched.
				if (String.IsNullOrEmpty(IntegrationGuid) && aList.Count > 0)
				{
					mContactsDone = true;
				}
			}
			else
			{
				mContactsDone = true;
			}
		}

		/// <summary>
		/// The order of these fields is the column order of every row built in
		/// AddDatasourceRowsContacts.
		/// </summary>
		protected override void CreateDatasourceFields()
		{
			AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.string50Normalized, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.screenPopUri, Disabled = false });
			AddDatasourceField(new TDatasourceField() { Identifier = "LicensePlates", FieldLabel = "LicensePlates", FieldType = TDatasourceFieldTypeEnum.string50, Disabled = false });

		}

		/// <summary>
		/// Order matters: the settings are validated before GetToken reads the username, password
		/// and environment.
		/// </summary>
		protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
		{
			base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
			mSettings = JsonConvert.DeserializeObject<AutoflexSettings>(aJsonDatasourceSettings);

			ValidateSettings();
			GetToken();
		}

		/// <summary>
		/// Loads communication types for every request. The full vehicle map is loaded only when
		/// IntegrationGuid is set; otherwise mVehicles stays null and plates are looked up per
		/// contact.
		/// </summary>
		protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
		{
			bool result = GetCommunicationTypes();

			if (result && !String.IsNullOrEmpty(IntegrationGuid))
			{
				result = GetVehicles();
			}

			return result;
		}

		/// <summary>
		/// Validates the datasource settings.
		/// </summary>
		private void ValidateSettings()
		{
			if (mSettings == null) throw new ArgumentException("Invalid Autoflex Datasource settings");
			// Blank or whitespace credentials are rejected before any request is made.
			if (string.IsNullOrWhiteSpace(mSettings.Username)) throw new ArgumentException("Missing setting: username");
			if (string.IsNullOrWhiteSpace(mSettings.Password)) throw new ArgumentException("Missing setting: password");
		}

		/// <summary>
		/// Gets the authentication token from the Autoflex API.
		/// </summary>
		protected void GetToken()
		{
			// TestEnvironment picks only the login host; every later request goes to the api_url
			// returned by the login.
			string baseUrl = mSettings.TestEnvironment ? "https://api.autoflex10.work" : "https://api.autoflex10.eu";
			// The username and password are URL-encoded so that characters such as & or = cannot
			// split the query string.
			string url = $"{baseUrl}/v2/authenticate?api_key={cApiKey}&username={WebUtility.UrlEncode(mSettings.Username)}&password={WebUtility.UrlEncode(mSettings.Password)}";

			try
			{
				string res;
				HttpGet(url, null, "application/json", null, 30, out res);

				AutoflexGetTokenResponse tokenResponse = JsonConvert.DeserializeObject<AutoflexGetTokenResponse>(res);

				// Both the token and api_url must be non-empty; the null-conditional also covers a
				// body that deserializes to null.
				if (String.IsNullOrEmpty(tokenResponse?.token) || string.IsNullOrEmpty(tokenResponse?.api_url))
				{
					LogErrorAndThrow("Received a null response for getting token and API URL");
				}

				mToken = tokenResponse.token;
				mApiBaseDomain = tokenResponse.api_url;
			}
			catch (DatasourceHttpException ex)
			{
				// Unauthorized and other HTTP failures are reported with different messages, both
				// through LogErrorAndThrow.
				if (ex.ResponseCode == HttpStatusCode.Unauthorized)
				{
					LogErrorAndThrow("Failed to retrieve the token, Please check your settings. Error:" + ex.ResponseError);
				}
				else
				{
					LogErrorAndThrow("Failed to retrieve the token. Please check your settings. Error=" + ex.ResponseError);
				}
			}
		}

		/// <summary>
		/// Gets contacts from the Autoflex API.
		/// </summary>
		protected void GetContacts()
		{
			try
			{
				String url = $"{mApiBaseDomain}/contact?page={mContactsPage}&fields=address,city,company_name,contact_id,firstname,house_number,lastname,middlename,vehicle_ids";

				var headers = new Dictionary<string, string>
				{
					{ "Token", mToken }
				};

				string res;

				HttpGet(url, null, "application/json", headers, 30, out res);

				AutoflexGetContactsResponse contactsResponse = JsonConvert.DeserializeObject<AutoflexGetContactsResponse>(res);

				// An empty page returns without advancing mContactsPage and leaves mContacts
				// empty, so the caller ends the import.
				if (contactsResponse?.data == null || contactsResponse.data.Count == 0)
				{
					return;
				}

				foreach (var contact in contactsResponse.data)
				{
					// Entries without an id are skipped, since the id keys both the map and the
					// communication filter.
					if (string.IsNullOrEmpty(contact?.contact_id))
					{
						continue;
					}
					// Blank name parts are dropped before joining. For example, first name Ann,
					// middle name null and last name Lee give "Ann Lee"; if all parts are blank
					// the result is an empty string.
					var fullName = String.Join(" ", new[] { contact.firstname, contact.middlename, contact.lastname }
						.Where(n => !String.IsNullOrWhiteSpace(n)) ?? Enumerable.Empty<string>());

					var vehicles = contact.vehicle_ids?.ToList();

					// The indexer assignment lets a repeated contact_id overwrite the earlier
					// entry instead of throwing.
					mContacts[contact.contact_id] = new AutoflexContact
					{
						ID = contact.contact_id,
						Address = contact.address ?? "",
						City = contact.city ?? "",
						Name = fullName,
						Organization = contact.company_name ?? "",
						Phones = new HashSet<string>(),
						Email = String.Empty,
						VehicleIds = vehicles
					};


				}

				mContactsPage++;
			}
			catch (DatasourceHttpException ex)
			{
				if (ex.ResponseCode == HttpStatusCode.Unauthorized)
				{
					LogErrorAndThrow("Failed to retrieve contacts, The provided token is invalid. Error:" + ex.ResponseError);
				}
				else
				{
					LogErrorAndThrow("Failed to retrieve contacts. Error=" + ex.ResponseError);
				}
			}
		}

		/// <summary>
		/// Sorts every communication type id into mCommunicationTypeIdEmails (category 4) or
		/// mCommunicationTypeIdPhones (categories 1 and 2). Other categories, and entries with no
		/// id or category, are ignored. An empty list is reported as an error. The sets are never
		/// cleared, but because they are HashSets a repeated call adds no duplicates.
		/// </summary>
		protected bool GetCommunicationTypes()
		{
			// Not filtering client choice because we must know what communication type to use
			string url = $"{mApiBaseDomain}/util/list?list=communicationtype";

			var headers = new Dictionary<string, string>
			{
				{ "Token", mToken }
			};

			try
			{
				string res;
				HttpGet(url, null, "application/json", headers, 30, out res);

				AutoflexGetCommunicationTypesResponse types = JsonConvert.DeserializeObject<AutoflexGetCommunicationTypesResponse>(res);

				if (types?.communicationtype?.data == null || types.communicationtype.data.Count == 0)
				{
					LogErrorAndThrow("No communication types found");
				}

				foreach (var type in types.communicationtype.data)
				{
					if (string.IsNullOrEmpty(type?.contact_communication_type_id) || type.contact_communication_category == null)
					{
						continue;
					}

					if (type.contact_communication_category == 4)
					{
						mCommunicationTypeIdEmails.Add(type.contact_communication_type_id);
					}
					else if (type.contact_communication_category == 1 || type.contact_communication_category == 2)
					{
						mCommunicationTypeIdPhones.Add(type.contact_communication_type_id);
					}
				}

				return true;
			}
			catch (DatasourceHttpException ex)
			{
				if (ex.ResponseCode == HttpStatusCode.Unauthorized)
				{
					LogErrorAndThrow("Failed to retrieve communication types, The provided token is invalid. Error:" + ex.ResponseError);
				}
				else
				{
					LogErrorAndThrow("Failed to retrieve communication types. Error=" + ex.ResponseError);
				}
			}

			return false;

		}

		/// <summary>
		/// Builds mVehicles, mapping vehicle id to plate, by paging until a page is empty or
		/// nextpage is false. Entries with a blank id or plate are skipped, and a repeated id keeps
		/// its last plate. Always returns true when it completes; failures go through
		/// LogErrorAndThrow.
		/// </summary>
		protected bool GetVehicles()
		{
			// Replaced rather than cleared, so a second call rebuilds the map from scratch.
			mVehicles = new Dictionary<string, string>();
			int page = 1;
			bool hasMore = true;
			while (hasMore)
			{
				// Reset on each pass; only a non-empty page with nextpage set keeps the loop
				// going.
				hasMore = false;
				string url = $"{mApiBaseDomain}/vehicle?page={page}&fields=formatted_license_plate";

				var headers = new Dictionary<string, string>
				{
					{ "Token", mToken }
				};

				try
				{
					string res;
					HttpGet(url, null, "application/json", headers, 30, out res);

					AutoflexGetVehiclesResponse vehicles = null;
					try
					{
						vehicles = JsonConvert.DeserializeObject<AutoflexGetVehiclesResponse>(res);
					}
					catch (JsonException ex)
					{
						LogErrorAndThrow("Received an invalid response object." + ex);
					}

					if (vehicles?.data != null && vehicles.data.Count > 0)
					{
						foreach (var vehicle in vehicles.data)
						{
							if (string.IsNullOrWhiteSpace(vehicle?.vehicle_id) || string.IsNullOrWhiteSpace(vehicle.formatted_license_plate))
							{
								continue;
							}
							mVehicles[vehicle.vehicle_id] = vehicle.formatted_license_plate;
						}

						if (vehicles.nextpage)
						{
							page++;
							hasMore = true;
						}
					}
				}
				catch (DatasourceHttpException ex)
				{
					if (ex.ResponseCode == HttpStatusCode.Unauthorized)
					{
						LogErrorAndThrow("Failed to retrieve vehicles, The provided token is invalid. Error:" + ex.ResponseError);
					}
					else
					{
						LogErrorAndThrow("Failed to retrieve vehicles. Error=" + ex.ResponseError);
					}
				}
			}

			return true;

		}

		/// <summary>
		/// Loads the communications of the contacts currently in mContacts, paging through the
		/// filtered endpoint until nextpage is false or a page is empty. Entries missing a value,
		/// type id or contact id are skipped. Does nothing when mContacts is empty.
		/// </summary>
		protected void GetContactsCommunications()
		{
			// If no contacts, return
			if (mContacts.Count == 0)
			{
				return;
			}

			// Cleared so that communications from the previous contact page are not matched again.
			mContactCommunications.Clear();
			int page = 1;
			bool next = true;

			while (next)
			{
				next = false;

				// Build filter
				var filter = "contact_id[in]:" + string.Join(";", mContacts.Keys);

				// Mandatory URL Encoding for filter
				var filterEncoded = WebUtility.UrlEncode(filter);

				// With contact ids 7 and 9 the filter is contact_id[in]:7;9 before encoding, and
				// the same filter is sent on every page.
				var url = $"{mApiBaseDomain}/contactcommunication" + $"?page={page}" + "&fields=contact_id,communication_value,contact_communication_type_id" + "&filter=" + filterEncoded;

				var headers = new Dictionary<string, string>
				{
					{ "Token", mToken }
				};

				try
				{
					string res;
					HttpGet(url, null, "application/json", headers, 30, out res);

					GetContactsCommunicationResponse contactsCommunication = JsonConvert.DeserializeObject<GetContactsCommunicationResponse>(res);

					if (contactsCommunication == null)
					{
						LogErrorAndThrow("Failed to parse communications response.");
					}

					if (contactsCommunication.data == null || contactsCommunication.data.Count < 1)
					{
						// An empty page ends the loop but keeps the communications gathered from
						// earlier pages.
						return;
					}

					foreach (var contactCommunication in contactsCommunication.data)
					{
						if (string.IsNullOrEmpty(contactCommunication?.communication_value) || string.IsNullOrEmpty(contactCommunication.contact_communication_type_id) || String.IsNullOrEmpty(contactCommunication.contact_id))
						{
							continue;
						}

						mContactCommunications.Add(contactCommunication);
					}

					if (contactsCommunication.nextpage)
					{
						next = true;
						page++;
					}
				}
				catch (DatasourceHttpException ex)
				{
					if (ex.ResponseCode == HttpStatusCode.Unauthorized)
					{
						LogErrorAndThrow("Failed to retrieve communications, The provided token is invalid. Error:" + ex.ResponseError);
					}
					else
					{
						LogErrorAndThrow("Failed to retrieve communications. Error=" + ex.ResponseError);
					}
				}
			}
		}

		/// <summary>
		/// Answers only the ActiveSettings query, returning the current token and API base domain;
		/// any other query returns null.
		/// </summary>
		protected override object DatasourceGetInfo(string aInfo)
		{
			if (aInfo == "ActiveSettings")
			{
				var result = new Dictionary<string, object>();
				result["Token"] = mToken;
				result["ApiBaseDomain"] = mApiBaseDomain;
				return result;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Fetches the plates for one contact's vehicles in a single filtered request, without
		/// paging, and joins the non-blank ones with " / ". Returns an empty string when there are
		/// no ids or no results.
		/// </summary>
		protected string GetContactLicensePlate(List<string> aVehicleIds)
		{
			if (aVehicleIds == null || aVehicleIds.Count == 0)
				return string.Empty;

			// With ids 3 and 5 the filter is vehicle_id[in]:3;5 before URL encoding.
			var filter = "vehicle_id[in]:" + string.Join(";", aVehicleIds);

			var filterEncoded = WebUtility.UrlEncode(filter);

			var url = $"{mApiBaseDomain}/vehicle?fields=formatted_license_plate" + "&filter=" + filterEncoded;

			var headers = new Dictionary<string, string>
			{
				["Token"] = mToken
			};

			try
			{
				HttpGet(url, null, "application/json", headers, 30, out string res);

				AutoflexGetVehiclesResponse vehicles;
				try
				{
					vehicles = JsonConvert.DeserializeObject<AutoflexGetVehiclesResponse>(res);
				}
				catch (JsonException ex)
				{
					LogErrorAndThrow("Received an invalid response object. " + ex);
					return string.Empty;
				}

				if (vehicles?.data == null || vehicles.data.Count == 0)
					return string.Empty;

				var plates = new List<string>();

				foreach (var item in vehicles.data)
				{
					if (!string.IsNullOrWhiteSpace(item?.formatted_license_plate))
						plates.Add(item.formatted_license_plate);
				}

				return string.Join(" / ", plates);
			}
			catch (DatasourceHttpException ex) when (ex.ResponseCode == HttpStatusCode.Unauthorized)
			{
				LogErrorAndThrow("Failed to retrieve vehicles. The provided token is invalid. " + ex);
			}
			catch (DatasourceHttpException ex)
			{
				LogErrorAndThrow("Failed to retrieve vehicles. " + ex);
			}

			return string.Empty;
		}

	}
}
