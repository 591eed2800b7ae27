/*
 * Loads one location's contacts from the CRM into the directory and keeps the OAuth tokens used to
 * read them. InitializeDatasource checks the settings and takes a starting location id. GetTokens
 * trades the refresh token for a new access token, refresh token and location id.
 * AddDatasourceRows then calls AddDatasourceRowsContacts again and again, fetching one page each
 * time. Paging state lives in mContactsPage, mContactsFound and mContactsDone, so each call
 * carries on where the last one stopped.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace BELMEVIODatasourceGoHighLevel
{
	/// <summary>
	/// Settings read from the datasource JSON; only RefreshToken is required, and LocationId is a
	/// starting value that a token refresh replaces.
	/// </summary>
	public class GoHighLevelSettings
	{
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public string LocationId { get; set; }
	}

	/// <summary>
	/// Token endpoint reply; a non-blank error or error_description makes the refresh fail, and
	/// expires_in is in seconds.
	/// </summary>
	public class GoHighLevelGetTokensResponse
	{
		public string access_token { get; set; }
		public string refresh_token { get; set; }
		public string error { get; set; }
		public string error_description { get; set; }
		public int? expires_in { get; set; }
		public string locationId { get; set; }
	}

	/// <summary>
	/// One page of contacts; a null or empty list marks the end of paging.
	/// </summary>
	public class GoHighLevelGetContactsResponse
	{
		public List<GoHighLevelGetContactsResponseItem> contacts { get; set; }
	}

	/// <summary>
	/// A single contact; any field may be missing, and only entries with both id and phone become
	/// rows.
	/// </summary>
	public class GoHighLevelGetContactsResponseItem
	{
		public string id { get; set; }
		public string contactName { get; set; }
		public string companyName { get; set; }
		public string email { get; set; }
		public string phone { get; set; }
		public string type { get; set; }
		public string city { get; set; }
		public string state { get; set; }
		public string postalCode { get; set; }
		public string address1 { get; set; }
		public string country { get; set; }
	}

	public class TDatasourceGoHighLevel : TDatasourceBaseOAuth
	{
		private GoHighLevelSettings mSettings;

		private string mLocationId = string.Empty;
		/// <summary>
		/// Set to UtcNow plus expires_in on each successful refresh; until then it holds the
		/// construction time.
		/// </summary>
		private DateTime mTokenExpiresAt = DateTime.UtcNow;

		private const string cClientId = "YOUR_CLIENT_ID";
		private const string cClientSecret = "YOUR_CLIENT_SECRET";
		/// <summary>
		/// Contacts requested per page, also used to spot the last page when a reply holds fewer.
		/// </summary>
		private const int cPageSize = 100;

		/// <summary>
		/// Paging state shared across calls to AddDatasourceRows; mContactsFound counts only kept
		/// contacts, not skipped ones.
		/// </summary>
		private bool mContactsDone = false;
		private int mContactsPage = 1;
		private int mContactsFound = 0;

		protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
		{
			try
			{
				// Whole pages are appended, so the list can pass aRequestSize: with aRequestSize
				// 150, one page adds up to 100 rows, the loop runs again, and up to 200 come back.
				while (aList.Count < aRequestSize && !mContactsDone)
				{
					AddDatasourceRowsContacts(aList);
					FireProgressInfoEvent(TDatasourceStatusEnum.pdsLoadingFields, mContactsFound, aTotal);
				}
			}
			catch (DatasourceHttpException ex)
			{
				// 401 and 403 get their own messages; any other HTTP status gets the generic
				// message with the server body.
				if (ex.ResponseCode == HttpStatusCode.Unauthorized)
				{
					LogErrorAndThrow($"Error querying contacts: GoHighLevel returned 401-Unauthorized. The provided access token is invalid - Server response: {ex.ResponseBody}");
				}
				else if (ex.ResponseCode == HttpStatusCode.Forbidden)
				{
					LogErrorAndThrow($"Error querying contacts: GoHighLevel returned 403 Forbidden. The access token does not have permission to access this location. Server response: {ex.ResponseBody}");
				}
				else
					LogErrorAndThrow($"Error querying contacts: Server response: {ex.ResponseBody}");
			}

			// aIndex reports the running total of kept contacts, and true means more pages remain.
			aIndex = mContactsFound;
			return !mContactsDone;
		}

		protected void AddDatasourceRowsContacts(List<string[]> aList)
		{

			// Headers are rebuilt per page so each request carries the current mAccessToken.
			Dictionary<string, string> lHttpHeaders = new Dictionary<string, string>
			{
				{ "Authorization", $"Bearer {mAccessToken}" },
				{ "Version", "2021-07-28" }
			};

			// Page numbers start at 1 and advance only after a full page.
			string lUrl = $"https://services.leadconnectorhq.com/contacts/?locationId={mLocationId}&limit={cPageSize}&page={mContactsPage}";

			string lJsonString;
			HttpGet(lUrl, null, "application/json", lHttpHeaders, 30, out lJsonString);

			GoHighLevelGetContactsResponse lResponse = null;

			try
			{
				lResponse = JsonConvert.DeserializeObject<GoHighLevelGetContactsResponse>(lJsonString);
			}
			catch (Exception lEx)
			{
				LogErrorAndThrow("Received an invalid response object, " + lEx);
			}

			// This also stops paging when the total is an exact multiple of the page size: 200
			// contacts lead to a third, empty page.
			if (lResponse?.contacts == null || lResponse.contacts.Count == 0)
			{
				mContactsDone = true;
				return;
			}

			foreach (GoHighLevelGetContactsResponseItem lJsonItem in lResponse.contacts)
			{
				// Entries without an id or phone are skipped and not counted, yet they still count
				// toward the full-page test below.
				if (string.IsNullOrWhiteSpace(lJsonItem?.id) || string.IsNullOrWhiteSpace(lJsonItem.phone))
				{
					continue;
				}

				mContactsFound++;
				string lPhone = lJsonItem.phone;

				string id = lJsonItem.id;
				// Every optional field falls back to an empty string, so the Trim below never
				// meets null.
				string name = lJsonItem.contactName ?? string.Empty;
				string lEmail = lJsonItem.email ?? string.Empty;
				string lOrganization = lJsonItem.companyName ?? string.Empty;
				string type = lJsonItem.type ?? string.Empty;
				string city = lJsonItem.city ?? string.Empty;
				string state = lJsonItem.state ?? string.Empty;
				string postalCode = lJsonItem.postalCode ?? string.Empty;
				string address = lJsonItem.address1 ?? string.Empty;
				string country = lJsonItem.country ?? string.Empty;
				// Link to the contact's page in the CRM, built from the location id and the
				// contact id.
				string lPopupLink = $"https://app.gohighlevel.com/v2/location/{mLocationId}/contacts/detail/{id}";

				List<string> lRow = new List<string>();

				// Column order follows the field order in CreateDatasourceFields; keep both in
				// step when adding or moving a column.
				lRow.Add(id);                  //  0 - id
				lRow.Add(lPhone);              //  1 - PHONE
				lRow.Add(name);                //  2 - DISPLAYNAME
				lRow.Add(lEmail);              //  3 - EMAIL
				lRow.Add(lOrganization);       //  4 - ORGANIZATION
				lRow.Add(type);                //  5 - TYPE
				lRow.Add(city);                //  6 - CITY
				lRow.Add(state);               //  7 - STATE
				lRow.Add(postalCode);          //  8 - POSTALCODE
				lRow.Add(address);             //  9 - ADDRESS
				lRow.Add(country);             // 10 - COUNTRY

				lRow.Add(lPopupLink);          // 11 - POPUPLINK

				aList.Add(lRow.Select(lItem => lItem.Trim()).ToArray());
			}

			// Fewer raw entries than cPageSize means the last page: 250 contacts give pages of
			// 100, 100 and 50, and the 50 ends paging without another request.
			if (lResponse.contacts.Count < cPageSize)
			{
				mContactsDone = true;
				return;
			}

			mContactsPage++;
		}

		/// <summary>
		/// Declares the twelve columns in row order; GetAlwaysEnabledFields refers to these
		/// Identifier values.
		/// </summary>
		protected override void CreateDatasourceFields()
		{
			AddDatasourceField(new TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dftPhone, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dftString, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dftEmail, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dftOrganization, Disabled = false });

			AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dftLongString, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "State", FieldLabel = "State", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "PostalCode", FieldLabel = "PostalCode", FieldType = TDatasourceFieldTypeEnum.dftText, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.dftStreet, Disabled = false });
			AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dftCountry, Disabled = false });

			AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dftLink, Disabled = false });
		}

		protected override string GetTokens(string aRefreshToken)
		{
			string lJsonString = null;
			// Both tokens are cleared first, so any path that does not finish the refresh returns
			// an empty string; an empty aRefreshToken skips the request.
			mAccessToken = "";
			mRefreshToken = "";

			if (!string.IsNullOrEmpty(aRefreshToken))
			{
				// Each value is escaped for the form-encoded body.
				string lPostRequest = $"grant_type=refresh_token&client_id={Uri.EscapeDataString(cClientId)}&client_secret={Uri.EscapeDataString(cClientSecret)}&refresh_token={Uri.EscapeDataString(aRefreshToken)}";
				try
				{
					HttpPost("https://services.leadconnectorhq.com/oauth/token", lPostRequest, "application/x-www-form-urlencoded", System.Text.Encoding.UTF8, null, "application/json", null, 30, ref lJsonString);
					GoHighLevelGetTokensResponse lTokensResponse = null;

					try
					{
						lTokensResponse = JsonConvert.DeserializeObject<GoHighLevelGetTokensResponse>(lJsonString);
					}
					catch (Exception lEx)
					{
						LogErrorAndThrow($"Invalid GoHighLevel token response: {lEx.Message}");
					}

					if (!string.IsNullOrWhiteSpace(lTokensResponse?.error) || !string.IsNullOrWhiteSpace(lTokensResponse?.error_description))
					{
						LogErrorAndThrow($"Failed to get tokens from GoHighLevel, Error: {lTokensResponse.error ?? string.Empty} Description: {lTokensResponse.error_description ?? string.Empty}");
					}

					// All three values are required; on success mLocationId takes the location
					// from the reply, overriding the settings value.
					if (string.IsNullOrWhiteSpace(lTokensResponse?.access_token) || string.IsNullOrWhiteSpace(lTokensResponse?.refresh_token) || string.IsNullOrWhiteSpace(lTokensResponse?.locationId))
					{
						FireLogEvent(TDatasourceLogLevelEnum.llError, "GoHighLevel tokens refresh failed. Response is missing access token, refresh token or location id.");
						return string.Empty;
					}

					mAccessToken = lTokensResponse.access_token;
					mRefreshToken = lTokensResponse.refresh_token;
					mLocationId = lTokensResponse.locationId;
					// Without expires_in, the expiry defaults to 24*60*60-1 = 86399 seconds from
					// now.
					mTokenExpiresAt = DateTime.UtcNow.AddSeconds(lTokensResponse?.expires_in ?? (24 * 60 * 60 - 1));
				}
				catch (DatasourceHttpException ex)
				{
					// HTTP failures are logged rather than rethrown here, and the method returns
					// the cleared empty token.
					FireLogEvent(TDatasourceLogLevelEnum.llError, $"GoHighLevel refreshing token failed. Error={ex.ResponseError}");
				}
			}

			return mAccessToken;

		}

		protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
		{
			mSettings = JsonConvert.DeserializeObject<GoHighLevelSettings>(aJsonDatasourceSettings);
			if (mSettings == null)
			{
				throw new ArgumentException("Invalid GoHighLevel Datasource settings");
			}

			if (string.IsNullOrWhiteSpace(mSettings.RefreshToken))
			{
				throw new ArgumentException("Missing setting refresh token");
			}

			// The location id from the settings is used until a successful GetTokens supplies one.
			mLocationId = mSettings.LocationId;

			// The base receives the settings serialized again after the checks above.
			base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);

			// AccessToken is blanked only after the base has received the serialized settings.
			mSettings.AccessToken = "";
		}


		/// <summary>
		/// These must match Identifier values declared in CreateDatasourceFields.
		/// </summary>
		protected override List<string> GetAlwaysEnabledFields()
		{
			return new List<string> { "Type", "ID" };
		}

		protected override string DatasourceCaption()
		{
			return "GoHighLevel";
		}

		protected override object DatasourceGetInfo(string aInfo)
		{
			// Only the ActiveSettings key is answered, and other keys give null; ExpireAt is in
			// UTC.
			if (aInfo == "ActiveSettings")
			{
				Dictionary<string, object> lDatasourceInfo = new Dictionary<string, object>();
				lDatasourceInfo["AccessToken"] = mAccessToken;
				lDatasourceInfo["LocationId"] = mLocationId;
				lDatasourceInfo["ExpireAt"] = mTokenExpiresAt;
				return lDatasourceInfo;
			}
			else
				return null;
		}

	}
}
