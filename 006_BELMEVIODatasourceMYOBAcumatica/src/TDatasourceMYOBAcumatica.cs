/*
 * Imports MYOB Acumatica contacts as rows with one phone number each, using an OAuth datasource
 * base class. InitializeDatasource validates the JSON settings and turns the instance URL into
 * mDomain. If no refresh token is configured, it gets tokens with the password grant before
 * passing the serialized settings to the base. GetTokens tries a refresh-token grant and falls
 * back to the password grant, storing the results in the base's mAccessToken and mRefreshToken.
 * AddDatasourceRows pulls pages of 100 contacts through AddDatasourceRowsContacts, which advances
 * the shared paging state in mContactsIndex, mContactsFound and mContactsDone.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace BELMEVIODatasourceMYOBAcumatica
{
	public class TDatasourceMYOBAcumatica 
		: CloudCTI.Datasource2.TDatasourceBaseOAuth
	{
		/// <summary>
		/// Normalized base URL built in InitializeDatasource; every token, contact and pop-up URL
		/// is prefixed with it.
		/// </summary>
		private string mDomain = string.Empty;
		/// <summary>
		/// Updated only when a token response carries expires_in; it is read back only by
		/// DatasourceGetInfo.
		/// </summary>
		private DateTime mTokenExpiresAt = DateTime.UtcNow;

		/// <summary>
		/// Counts contacts that have at least one phone number, not rows: a contact with three
		/// different numbers adds 1 here but three rows to the list.
		/// </summary>
		private int mContactsFound = 0;
		// The current index for getting contacts. Incremented with each call.
		private int mContactsIndex = 0;
		/// <summary>
		/// Set when a page comes back empty or holds only null entries; this stops the paging loop.
		/// </summary>
		private bool mContactsDone = false;

		/// <summary>
		/// Stays null until InitializeDatasource runs; GetTokens dereferences it, so it needs
		/// initialization first.
		/// </summary>
		MYOBAcumaticaSettings mSettings = null;

		/// <summary>
		/// Returns true while more pages may remain. It sets aIndex to the number of contacts
		/// found, not the number of rows added.
		/// </summary>
		protected override bool AddDatasourceRows(
			ref int aIndex,
			int aRequestSize,
			int? aTotal,
			List<string[]> aList)
		{
			try
			{
				// Whole pages are added, so the list can overshoot: with aRequestSize 50 and a
				// first page of 100 contacts with one number each, the loop stops after that page
				// with 100 rows.
				while (aList.Count < aRequestSize && !mContactsDone)
				{
					AddDatasourceRowsContacts(aList);
					FireProgressInfoEvent(
						CloudCTI.Datasource2.TDatasourceStatusEnum.Importing,
						mContactsFound,
						aTotal);
				}
			}
			catch (DatasourceHttpException httpException)
			{
				// A 401 gets a dedicated message that includes the raw server body; other HTTP
				// failures use ResponseError.
				if(httpException.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
				{
					LogErrorAndThrow("Error querying contacts: MYOB Acumatica returned 401-Unauthorized. The provided access token is invalid - Server response: "+httpException.ResponseBody);
				}

				LogErrorAndThrow("Error querying contacts: " + httpException.ResponseError);
			}
			catch (Exception exception)
			{
				// The inner exception's message is appended when there is one, otherwise an empty
				// string.
				LogErrorAndThrow("Error querying contacts: " + exception.Message + ". " + (exception.InnerException == null ? "" : exception.InnerException.Message));
			}

			aIndex = mContactsFound;
			return !mContactsDone;
		}

		/// <summary>
		/// Adds rows from contacts.
		/// </summary>
		protected void AddDatasourceRowsContacts(
			List<string[]> aList,
			int aRateLimitExceededCount = 0)
		{
			// Becomes true for any non-null contact, even one without phone numbers, so a page of
			// phone-less contacts does not end the paging.
			var contactsReceived = false;

			// Uses the bearer token held in the base class's mAccessToken.
			var headers = new Dictionary<string, string>
			{
				{ "Authorization", "Bearer "+mAccessToken }
			};

			// The page size of 100 matches the step added to mContactsIndex; for example, the
			// third call requests $skip=200.
			var url = mDomain + "/entity/Default/23.200.001/Contact?$top=100&$skip=" + mContactsIndex.ToString();
			HttpGet(
				url,
				null,
				"application/json",
				headers,
				30000,
				out string response);

			// The body is parsed as a bare JSON array of contacts, not as the Contacts wrapper
			// class.
			var responseObject = JsonConvert.DeserializeObject<List<MYOBAcumaticaGetContactsResposneContact>>(response);
			if(responseObject == null || responseObject.Count < 1)
			{
				mContactsDone = true;
				return;
			}

			foreach (var contact in responseObject)
			{
				if(contact == null)
				{
					continue;
				}

				contactsReceived = true;

				// The set removes duplicates: if Phone1 and Phone2 hold the same string, only one
				// row is produced for it.
				var phoneNumbers = new HashSet<string>();
				if (!string.IsNullOrEmpty(contact.Phone1?.value))
				{
					phoneNumbers.Add(contact.Phone1?.value);
				}
				if (!string.IsNullOrEmpty(contact.Phone2?.value))
				{
					phoneNumbers.Add(contact.Phone2?.value);
				}
				if (!string.IsNullOrEmpty(contact.Phone3?.value))
				{
					phoneNumbers.Add(contact.Phone3?.value);
				}

				// Contacts with no phone number are skipped and are not counted in mContactsFound.
				if (phoneNumbers.Count < 1)
				{
					continue;
				}

				mContactsFound++;

				foreach (var phoneNumber in phoneNumbers)
				{
					// When the ContactID is missing, id is empty and the pop-up URL ends in
					// "ContactID=".
					var id = contact.ContactID?.value != null ? contact.ContactID.value.ToString() : String.Empty;
					var organization = contact.CompanyName?.value ?? String.Empty;
					var displayName = contact.DisplayName?.value ?? String.Empty;
					var email = contact.Email?.value ?? String.Empty;
					var jobtitle = contact.JobTitle?.value ?? String.Empty;
					var popUri = mDomain + "/Main?ScreenId=CR302000&ContactID=" + id;
					// The order must match the fields declared in CreateDatasourceFields: Phone,
					// ID, Organization, DisplayName, Email, JobTitle, PopUpUri.
					var values = new List<string>
					{
						phoneNumber,
						id,
						organization,
						displayName,
						email,
						jobtitle,
						popUri
					};

					aList.Add(
						values
						.Select(d => d.Trim())
						.ToArray());
				}
			}

			// Contacts were received, just call for more.
			if (contactsReceived)
			{
				// The index advances by a full page even when fewer than 100 came back; the next
				// request then returns an empty page, which sets mContactsDone.
				mContactsIndex += 100;
			}
			// There wasn't any contacts, done!
			else
			{
				mContactsDone = true;
			}
		}

		/// <summary>
		/// Declares seven columns, whose order the row arrays built in AddDatasourceRowsContacts
		/// must follow.
		/// </summary>
		protected override void CreateDatasourceFields()
		{
			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "Phone",
				FieldLabel = "Phone",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.PhoneNumber,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "ID",
				FieldLabel = "ID",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.String,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "Organization",
				FieldLabel = "Organization",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.Organization,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "DisplayName",
				FieldLabel = "DisplayName",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.Name,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "Email",
				FieldLabel = "Email",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.Email,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "JobTitle",
				FieldLabel = "JobTitle",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.String,
				Disabled = false
			});

			AddDatasourceField(new CloudCTI.Datasource2.TDatasourceField()
			{
				Identifier = "PopUpUri",
				FieldLabel = "PopUpUri",
				FieldType = CloudCTI.Datasource2.TDatasourceFieldTypeEnum.Uri,
				Disabled = false
			});
		}

		/// <summary>
		/// Both tokens are cleared first, so a failed or partial refresh leaves mAccessToken empty
		/// and the password grant below runs. The method may return an empty string if the response
		/// lacks access_token.
		/// </summary>
		protected override string GetTokens(string aRefreshToken)
		{
			mAccessToken = "";
			mRefreshToken = "";

			// Refresh the tokens if a refresh token was supplied.
			if (!string.IsNullOrEmpty(aRefreshToken))
			{
				// Every value is URL-escaped so characters such as & or + in a secret or token
				// cannot break the form body.
				var data = $"grant_type=refresh_token&client_id={Uri.EscapeDataString(mSettings.ClientId)}&client_secret={Uri.EscapeDataString(mSettings.ClientSecret)}&refresh_token={Uri.EscapeDataString(aRefreshToken)}";
				try
				{
					HttpPost(mDomain + "/identity/connect/token",
						data,
						"application/x-www-form-urlencoded",
						Encoding.UTF8,
						null,
						"application/json",
						null,
						30000,
						out string response);
					var responseObject = JsonConvert.DeserializeObject<MYOBAcumaticaGetTokensResponse>(response);
					if(responseObject != null)
					{
						mAccessToken = responseObject.access_token ?? "";
						mRefreshToken = responseObject.refresh_token ?? "";
						if(responseObject.expires_in.HasValue)
						{
							mTokenExpiresAt = DateTime.UtcNow.AddSeconds(responseObject.expires_in.Value);
						}
					}
				}
				catch(DatasourceHttpException httpException)
				{
					// Only HTTP failures of the refresh are caught and logged as a warning; the
					// password grant below then takes over.
					FireLogEvent(
						CloudCTI.Datasource2.TDatasourceLogLevelEnum.Warning,
						"MYOB Acumatica refreshing token failed. Error=" + httpException.ResponseError);
				}
			}

			// This runs when no refresh token was given, when refreshing failed, or when the
			// refresh returned no access token.
			if (string.IsNullOrEmpty(mAccessToken))
			{
				// The offline_access scope asks the identity server for a refresh token as well.
				var data = $"grant_type=password&client_id={Uri.EscapeDataString(mSettings.ClientId)}&client_secret={Uri.EscapeDataString(mSettings.ClientSecret)}&username={Uri.EscapeDataString(mSettings.Username)}&password={Uri.EscapeDataString(mSettings.Password)}&scope=openid profile api offline_access";
				HttpPost(mDomain + "/identity/connect/token",
					data,
					"application/x-www-form-urlencoded",
					Encoding.UTF8,
					null,
					"application/json",
					null,
					30000,
					out string response);
				var responseObject = JsonConvert.DeserializeObject<MYOBAcumaticaGetTokensResponse>(response);
				if (responseObject != null)
				{
					mAccessToken = responseObject.access_token ?? "";
					mRefreshToken = responseObject.refresh_token ?? "";
					if (responseObject.expires_in.HasValue)
					{
						mTokenExpiresAt = DateTime.UtcNow.AddSeconds(responseObject.expires_in.Value);
					}
				}
			}

			return mAccessToken;
		}

		/// <summary>
		/// Username and password are required even when a refresh token is configured.
		/// </summary>
		protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
		{
			mSettings = JsonConvert.DeserializeObject<MYOBAcumaticaSettings>(aJsonDatasourceSettings);
			if (mSettings == null)
			{
				throw new ArgumentException("Invalid MYOB Acumatica Datasource settings");
			}

			if (string.IsNullOrEmpty(mSettings.ClientId))
			{
				throw new ArgumentException("Missing setting client ID");
			}

			if (string.IsNullOrEmpty(mSettings.ClientSecret))
			{
				throw new ArgumentException("Missing setting client secret");
			}

			if (string.IsNullOrEmpty(mSettings.Username))
			{
				throw new ArgumentException("Missing setting username");
			}

			if (string.IsNullOrEmpty(mSettings.Password))
			{
				throw new ArgumentException("Missing setting password");
			}

			if (string.IsNullOrEmpty(mSettings.InstanceUrl))
			{
				throw new ArgumentException("Missing setting instance URL");
			}

			// Trim for consistency
			mDomain = mSettings.InstanceUrl.TrimEnd('/');

			// Add protocol and domain tail if needed
			string protocol = mDomain.StartsWith("https://") || mDomain.StartsWith("http://") ? "" : mDomain.StartsWith("//") ? "https:" : "https://";
			string domainTail = mDomain.EndsWith(".myobadvanced.com") ? "" : ".myobadvanced.com";

			mDomain = protocol + mDomain + domainTail;

			// If no refresh token, we're single-auth
			if (string.IsNullOrEmpty(mSettings.RefreshToken))
			{
				// Unlike GetTokens, the results are written into mSettings, possibly as null, so
				// they reach the base through the serialized settings.
				var data = $"grant_type=password&client_id={Uri.EscapeDataString(mSettings.ClientId)}&client_secret={Uri.EscapeDataString(mSettings.ClientSecret)}&username={Uri.EscapeDataString(mSettings.Username)}&password={Uri.EscapeDataString(mSettings.Password)}&scope=openid profile api offline_access";
				HttpPost(mDomain + "/identity/connect/token",
					data,
					"application/x-www-form-urlencoded",
					Encoding.UTF8,
					null,
					"application/json",
					null,
					30000,
					out string response);
				var responseObject = JsonConvert.DeserializeObject<MYOBAcumaticaGetTokensResponse>(response);
				if (responseObject != null)
				{
					mSettings.AccessToken = responseObject.access_token;
					mSettings.RefreshToken = responseObject.refresh_token;
					if (responseObject.expires_in.HasValue)
					{
						mTokenExpiresAt = DateTime.UtcNow.AddSeconds(responseObject.expires_in.Value);
					}
				}
			}

			// The base receives the settings including any tokens; afterwards AccessToken is
			// blanked in mSettings only, not in the JSON already passed.
			base.InitializeDatasource(
				JsonConvert.SerializeObject(mSettings),
				aFullImport);

			// Clear now, getting a new one when it's needed
			mSettings.AccessToken = "";
		}

		protected override string DatasourceCaption()
		{
			return "MYOBAcumatica";
		}

		/// <summary>
		/// Every call is logged; only "ActiveSettings" returns a dictionary, and any other request
		/// returns null.
		/// </summary>
		protected override object DatasourceGetInfo(string aInfo)
		{
			FireLogEvent(
				CloudCTI.Datasource2.TDatasourceLogLevelEnum.Info,
				"DatasourceGetInfo (Info=" + aInfo + ")");

			if (aInfo == "ActiveSettings")
			{
				var ctiSettings = new Dictionary<string, object>();

				// This reports the normalized domain, not the raw InstanceUrl setting.
				ctiSettings["InstanceUrl"] = mDomain;
				ctiSettings["AccessToken"] = mAccessToken;
				ctiSettings["TokenExpiresAt"] = mTokenExpiresAt;

				return ctiSettings;
			}
			else
			{
				return null;
			}
		}
	}
}
