/*
 * Loads the phone-bearing contacts and companies of a HubSpot account into rows of a CTI
 * datasource. It reads the CRM v3 API one page of up to 100 records per request and follows each
 * response's paging link. InitializeDatasource must run first: it parses the settings, picks
 * client credentials by DatasourceVersion, obtains an access token (from settings, or by
 * exchanging a refresh token kept encrypted in the registry), and reads the account's UI domain
 * and portal id. When an IntegrationGuid is set, it also preloads the latest deal per contact and
 * company. AddDatasourceRows then drains companies before contacts, so company names gathered on
 * the way can fill a contact's empty organization. The row layout depends on DatasourceVersion,
 * and a request answered Unauthorized triggers one token refresh and a retry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Linq;
using CloudCTI.Datasource2;
using BELMEVIO;

namespace DrateDor  
{
  /// <summary>
  /// Keeps paging state for contacts, companies and deals in fields, so one instance serves one
  /// import from its first page to its last.
  /// </summary>
  public class TDatasourceHubspot : TDatasourceBase
  {
    #region Private vars

    /// <summary>
    /// Null until InitializeDatasource deserializes it, so every method that reads the version or
    /// tokens depends on that call having run.
    /// </summary>
    private HubspotDatasourceSettings mSettings;

    /// <summary>
    /// Bearer token sent on every API request; replaced by each successful refresh-token exchange.
    /// </summary>
    private string mAccessToken = "";
    /// <summary>
    /// Only stored and reported through DatasourceGetInfo; nothing here checks it before a request.
    /// </summary>
    private int mAccessTokenExpiresIn = 0;
    /// <summary>
    /// Refresh token returned by the latest exchange; stays empty when the access token came
    /// straight from settings, so a later refresh attempt fails with "Missing refresh token".
    /// </summary>
    private string mRefreshToken = "";
    /// <summary>
    /// Set by RetrieveAccountSettings and used with mPortalId to build every popup URL.
    /// </summary>
    private string mUIDomain = "";
    private string mPortalId = "";
    /// <summary>
    /// Contacts paging state: the done flag, the next page URL (empty means start at the first
    /// page) and a running count of rows added, not of contacts.
    /// </summary>
    private bool mContactsDone = false;
    private string mContactsNextUrl = "";
    private int mContactsFound = 0;
    /// <summary>
    /// Companies paging state, kept the same way as the contacts fields above.
    /// </summary>
    private bool mCompaniesDone = false;
    private string mCompaniesNextUrl = "";
    private int mCompaniesFound = 0;
    /// <summary>
    /// Latest deal per contact or company id. Either map may also hold an "AccessDenied" entry that
    /// serves as the fallback for every id.
    /// </summary>
    private Dictionary<string, TDeal> mContactDeals = new Dictionary<string, TDeal>();
    private Dictionary<string, TDeal> mCompanyDeals = new Dictionary<string, TDeal>();
    /// <summary>
    /// Next deals page to fetch; GetDeals clears it before each request, so a failure or a last
    /// page ends its loop.
    /// </summary>
    private string mDealsUrl = "https://api.hubapi.com/crm/v3/objects/deals?limit=100&properties=dealname&associations=contact,company";
    /// <summary>
    /// Company id to name, filled while company pages are read and used to give contacts an
    /// organization.
    /// </summary>
    private Dictionary<string, string> mCompanyNames = new Dictionary<string, string>();

    private const string cHubspotBaseApiUrl = @"https://api.hubapi.com/";

    // For new refresh token
    private const string cTokensRegistryKey = @"SOFTWARE\CloudCTI\Datasources\Hubspot";

    /// <summary>
    /// Client credentials sent in the token exchange, chosen by version in InitializeDatasource.
    /// </summary>
    private string mClientId = "";
    private string mClientSecret = "";

    /// <summary>
    /// One-shot flags that let only the first contact and the first company get a live deal search
    /// when there is no IntegrationGuid.
    /// </summary>
    private bool mFirstContact = true;
    private bool mFirstCompany = true;

    #endregion


    #region Override Methods

    /// <summary>
    /// Fills aList until it holds aRequestSize rows, taking company pages first and then contact
    /// pages. A whole page is added at a time, so the list can overshoot. For example, a request
    /// for 50 rows met by a contact page with 100 contacts that each have two numbers yields 200
    /// rows. aIndex becomes the total of rows added across all calls so far. The method returns
    /// true while either source still has pages.
    /// </summary>
    protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
    {
      try
      {
        // Companies must be exhausted before contacts start, because the contact loop looks up
        // company names that only the company pages fill.
        while (aList.Count < aRequestSize && !mCompaniesDone)
        {
          AddDatasourceRowsCompanies(aList);
          // Reports progress after each page, with the combined row count so far.
          FireProgressInfoEvent(TDatasourceStatusEnum.dssPhase2, mContactsFound + mCompaniesFound, aTotal);
        }
      }
      catch (Exception e)
      {
        // Wraps the failure in a new exception carrying only the messages, with the phase named,
        // after logging it.
        string e_message = "Error querying Companies: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : "");
        FireLogEvent(TDatasourceLogLevelEnum.dslError, e_message);
        throw new Exception(e_message);
      }

      // Update with contacts
      try
      {
        while (aList.Count < aRequestSize && !mContactsDone)
        {
          AddDatasourceRowsContacts(aList);
          FireProgressInfoEvent(TDatasourceStatusEnum.dssPhase2, mContactsFound + mCompaniesFound, aTotal);
        }
      }
      catch (Exception e)
      {
        string e_message = "Error querying Contacts: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : "");
        FireLogEvent(TDatasourceLogLevelEnum.dslError, e_message);
        throw new Exception(e_message);
      }

      // A running total of rows, not a position in aList, so it keeps growing across calls.
      aIndex = mContactsFound + mCompaniesFound;
      // False only once both sources report done, which tells the caller to stop asking.
      return !mContactsDone || !mCompaniesDone;
    }


    /// <summary>
    /// Fetches one page of contacts, appends rows for those with a phone or mobile number, and
    /// advances mContactsNextUrl. A transport or HTTP failure throws. A record that fails to
    /// convert is logged and skipped, and the rest of the page is still processed.
    /// </summary>
    protected bool AddDatasourceRowsContacts(List<string[]> aList)
    {
      // An empty next URL means no page has been read yet, so the first page URL with the needed
      // properties is built.
      if (string.IsNullOrEmpty(mContactsNextUrl))
      {
        mContactsNextUrl = cHubspotBaseApiUrl + @"crm/v3/objects/contacts?limit=100&properties=phone,mobilephone,firstname,lastname,company,country,city,address,email,associatedcompanyid,jobtitle";
      }

      WebExceptionStatus response_status = WebExceptionStatus.Pending;
      HttpStatusCode? response_code = null;
      string response_body = null;

      // Goes through the Unauthorized refresh-and-retry path; the ref values describe the final
      // attempt.
      if (HubspotPerformHttpRequest(mContactsNextUrl, ref response_status, ref response_code, ref response_body))
      {
        JObject response_obj = JObject.Parse(response_body);
        try
        {
          // Null-conditional access makes a missing paging block yield null rather than throw,
          // which the next line treats as the last page.
          string response_next = (string)response_obj["paging"]?["next"]?["link"];
          // Also ends when the link equals the URL just fetched, so a page that points to itself
          // cannot loop forever.
          mContactsDone = string.IsNullOrEmpty(response_next) || (response_next == mContactsNextUrl);
          mContactsNextUrl = response_next;
        }
        catch
        {
          // No next - done
          mContactsDone = true;
        }

        // A response without "results" makes the foreach throw, and that error reaches
        // AddDatasourceRows as a contacts error.
        JToken lResults = response_obj["results"];
        foreach (JToken lValue in lResults)
        {
          // Per-record guard so one malformed contact does not abort the page.
          try
          {
            string lvalueId = (string)lValue["id"];
            if (!string.IsNullOrEmpty(lvalueId))
            {
              JToken lProperties = lValue["properties"];

              // A set, so equal phone and mobile values give a single row in the version 2 and 3
              // layout. For example, phone "+3120" and mobile "+3120" give one row.
              HashSet<string> numbers = new HashSet<string>();
              string phone = (string)lProperties["phone"];
              if (!string.IsNullOrEmpty(phone))
                numbers.Add(phone);
              string mobilephone = (string)lProperties["mobilephone"];
              if (!string.IsNullOrEmpty(mobilephone))
                numbers.Add(mobilephone);

              // Contacts with neither number produce no row at all.
              if (numbers.Count > 0)
              {
                string firstname = (string)lProperties["firstname"] ?? "";
                string lastname = (string)lProperties["lastname"] ?? "";
                string company = (string)lProperties["company"] ?? "";
                // Falls back to the associated company's name only when that company was already
                // read. A missing id becomes "", which is never a key, so the organization then
                // stays empty.
                if (string.IsNullOrEmpty(company))
                {
                  string companyId = (string)lProperties["associatedcompanyid"] ?? "";
                  if (mCompanyNames.ContainsKey(companyId))
                    company = mCompanyNames[companyId];
                }
                string email = (string)lProperties["email"] ?? "";
                string street = (string)lProperties["address"] ?? "";
                string city = (string)lProperties["city"] ?? "";
                string country = (string)lProperties["country"] ?? "";
                string jobtitle = (string)lProperties["jobtitle"] ?? "";

                string uri = ((mUIDomain.StartsWith("https://")) ? mUIDomain : "https://" + mUIDomain) + @"/contacts/" + mPortalId + @"/contact/" + lvalueId;

                // Get latest deal
                if (new string[] { "2", "3" }.Contains(mSettings.DatasourceVersion))
                {
                  // Looked up once per contact and shared by all of that contact's rows.
                  string latestDeal = FindLatestDealContacts(lvalueId);

                  // Build entry for CTI
                  foreach (string phoneNumber in numbers)
                  {
                    // Add row to datasource table
                    List<string> nums = new List<string>();
                    // Column order here must match the version 2 and 3 field order in
                    // CreateDatasourceFields, which matches fields by position.
                    nums.Add(phoneNumber); // phone
                    nums.Add(firstname + " " + lastname); // displayname
                    nums.Add(company); // org
                    nums.Add(email); // email
                    nums.Add(street); // street        
                    nums.Add(city); // city
                    nums.Add(country); // country
                    nums.Add(uri); // url
                    nums.Add(latestDeal); // LatestDeal
                    nums.Add(jobtitle); // JobTitle
                    nums.Add("Contact"); // Type         
                    nums.Add(lvalueId); // ID

                    // Trim and add
                    aList.Add(nums.Select(d => d.Trim()).ToArray());
                    // Counts rows, so a contact with two distinct numbers adds two.
                    mContactsFound++;
                  }
                }
                else
                {
                  // Original method of one record per contact
                  if (!string.IsNullOrEmpty(phone))
                  {
                    // Add row to datasource table
                    List<string> nums = new List<string>();
                    // Legacy layout of six columns in the order of the legacy field list; each
                    // number gets its own row tagged with its property name.
                    nums.Add(lvalueId); // ID
                    nums.Add(firstname + " " + lastname); // displayname
                    nums.Add(phone); // phone
                    // The property name is written as the number type, so mobile rows carry
                    // "mobilephone" instead.
                    nums.Add("phone"); // TelephoneNumberType
                    nums.Add("Contact"); // Type
                    nums.Add(uri); // url

                    // Trim and add
                    aList.Add(nums.Select(d => d.Trim()).ToArray());
                    mContactsFound++;
                  }

                  // Also mobile
                  if (!string.IsNullOrEmpty(mobilephone))
                  {
                    // Add row to datasource table
                    List<string> nums = new List<string>();
                    nums.Add(lvalueId); // ID
                    nums.Add(firstname + " " + lastname); // displayname
                    nums.Add(mobilephone); // phone
                    nums.Add("mobilephone"); // TelephoneNumberType
                    nums.Add("Contact"); // Type
                    nums.Add(uri); // url

                    // Trim and add
                    aList.Add(nums.Select(d => d.Trim()).ToArray());
                    mContactsFound++;
                  }
                }
              }

            }
          }
          catch (Exception e)
          {
            // The raw record is serialized into the log so the skipped contact can be identified.
            FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot contact skipped. " + e.Message + ". ContactRecord=" + JsonConvert.SerializeObject(lValue));
          }
        }
      }
      else
      {
        // An HTTP status means the server answered, and its body is included; otherwise only the
        // transport status is known.
        if (response_code.HasValue)
          throw new Exception("AddDatasourceRowsContacts HTTP protocol error " + response_code.ToString() + ". " + response_body);
        else
          throw new Exception("AddDatasourceRowsContacts HTTP " + response_status.ToString() + " error");
      }

      // Reached only on success, so callers rely on the done flag rather than this value.
      return true;
    }


    /// <summary>
    /// Fetches one page of companies, records every company's name for later contact rows, and
    /// appends rows for companies with a phone. Paging, skipping and error handling follow the
    /// contacts method.
    /// </summary>
    protected bool AddDatasourceRowsCompanies(List<string[]> aList)
    {
      if (string.IsNullOrEmpty(mCompaniesNextUrl))
      {
        // First page URL, requesting the properties that the rows below read.
        mCompaniesNextUrl = cHubspotBaseApiUrl + @"crm/v3/objects/companies?limit=100&properties=phone,name,country,city,address,type";
      }

      WebExceptionStatus response_status = WebExceptionStatus.Pending;
      HttpStatusCode? response_code = null;
      string response_body = null;
      if (HubspotPerformHttpRequest(mCompaniesNextUrl, ref response_status, ref response_code, ref response_body))
      {
        JObject response_obj = JObject.Parse(response_body);
        try
        {
          string response_next = (string)response_obj["paging"]?["next"]?["link"];
          // Same end rule as contacts: no link, or a link equal to the page just fetched.
          mCompaniesDone = string.IsNullOrEmpty(response_next) || (response_next == mCompaniesNextUrl);
          mCompaniesNextUrl = response_next;
        }
        catch
        {
          // No next - done
          mCompaniesDone = true;
        }

        JToken lResults = response_obj["results"];
        foreach (JToken lValue in lResults)
        {
          try
          {
            string lvalueId = (string)lValue["id"];
            if (!string.IsNullOrEmpty(lvalueId))
            {
              JToken lProperties = lValue["properties"];
              string name = (string)lProperties["name"] ?? "";

              // KEep a list of company names
              mCompanyNames[lvalueId] = name;

              string phone = (string)lProperties["phone"];
              // Companies without a phone number add no row.
              if (!string.IsNullOrEmpty(phone))
              {
                string street = (string)lProperties["address"] ?? "";
                string city = (string)lProperties["city"] ?? "";
                string country = (string)lProperties["country"] ?? "";

                string uri = ((mUIDomain.StartsWith("https://")) ? mUIDomain : "https://" + mUIDomain) + @"/contacts/" + mPortalId + @"/company/" + lvalueId;
                // Uses the company's own HubSpot type when set, otherwise "Company", in the Type
                // column.
                string type = string.IsNullOrEmpty((string)lProperties["type"]) ? "Company" : (string)lProperties["type"];

                if (new string[] { "2", "3" }.Contains(mSettings.DatasourceVersion))
                {
                  // Add row to datasource table
                  List<string> nums = new List<string>();
                  nums.Add(phone); // phone
                  nums.Add(name); // displayname
                  // Organization and email do not apply to a company row, so those columns stay
                  // empty to keep positions aligned.
                  nums.Add(""); // org
                  nums.Add(""); // email   
                  nums.Add(street); // street        
                  nums.Add(city); // city
                  nums.Add(country); // country
                  nums.Add(uri); // url
                  // Latest deal name, or the access-denied text, or "".
                  nums.Add(FindLatestDealCompanies(lvalueId)); // LatestDeal
                  nums.Add(""); // JobTitle
                  nums.Add(type); // Type         
                  nums.Add(lvalueId); // ID

                  // Trim and add
                  aList.Add(nums.Select(d => d.Trim()).ToArray());
                  mCompaniesFound++;
                }
                else
                {
                  // Add row to datasource table
                  List<string> nums = new List<string>();
                  // The legacy layout always writes "Company" as the type and ignores the type
                  // property.
                  nums.Add(lvalueId); // ID
                  nums.Add(name); // displayname
                  nums.Add(phone); // phone
                  nums.Add("phone"); // TelephoneNumberType
                  nums.Add("Company"); // Type
                  nums.Add(uri); // url

                  // Trim and add
                  aList.Add(nums.Select(d => d.Trim()).ToArray());
                  mCompaniesFound++;
                }
              }

            }
          }
          catch (Exception e)
          {
            FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot company skipped. " + e.Message + ". CompanyRecord=" + JsonConvert.SerializeObject(lValue));
          }
        }
      }
      else
      {
        if (response_code.HasValue)
          throw new Exception("AddDatasourceRowsContacts HTTP protocol error " + response_code.ToString() + ". " + response_body);
        else
          throw new Exception("AddDatasourceRowsContacts HTTP " + response_status.ToString() + " error");
      }

      return true;
    }


    /// <summary>
    /// Declares the columns in the exact order the row builders fill them. Versions "2" and "3" get
    /// the twelve-column layout, and every other version gets the six-column legacy one.
    /// </summary>
    protected override void CreateDatasourceFields()
    {
      if (!new string[] { "2", "3" }.Contains(mSettings.DatasourceVersion))
      {
        // Original layout of one record per number, in the order the rows are built
        AddDatasourceField(new TDatasourceField() { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
        AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
        AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftPhone, Disabled = false });
        AddDatasourceField(new TDatasourceField() { Identifier = "TelephoneNumberType", FieldLabel = "TelephoneNumberType", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
        AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
        AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftPopupUri, Disabled = false });
        // Stops here so the legacy layout does not also receive the twelve newer fields.
        return;
      }
      // The twelve-column order: phone first and ID last, matching the version 2 and 3 row
      // builders.
      AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftPhone, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftOrganization, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dsftEmail, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Street", FieldLabel = "Street", FieldType = TDatasourceFieldTypeEnum.dsftAddress, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dsftCity, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dsftCountry, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftPopupUri, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "LatestDeal", FieldLabel = "LatestDeal", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "JobTitle", FieldLabel = "JobTitle", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
    }


    /// <summary>
    /// Answers only "ActiveSettings", with the current access token and its stated lifetime; any
    /// other key returns null.
    /// </summary>
    protected override object DatasourceGetInfo(string aInfo)
    {
      FireLogEvent(TDatasourceLogLevelEnum.dslDebug, "DatasourceGetInfo (Info=" + aInfo + ")");
      if (aInfo == "ActiveSettings")
      {
        Dictionary<string, object> activeSettings = new Dictionary<string, object>();
        activeSettings["AccessToken"] = mAccessToken;
        activeSettings["AccessTokenExpiresIn"] = mAccessTokenExpiresIn;
        return activeSettings;
      }
      return null;
    }


    #endregion


    #region Public

    /// <summary>
    /// Exchanges a refresh token for new tokens at the HubSpot OAuth endpoint, sending the client
    /// credentials and token in the query string. On success all three token fields are
    /// overwritten, including the refresh token returned by the exchange, which callers then
    /// persist. On failure it logs, puts a reason in aError and returns false.
    /// </summary>
    protected bool GetAccessTokenFromRefreshToken(string aRefreshToken, ref string aError)
    {
      // Rejected before any request is made; this is the path taken when the token came from
      // settings and mRefreshToken is empty.
      if (string.IsNullOrEmpty(aRefreshToken))
      {
        aError = "Missing refresh token";
        return false;
      }

      HttpWebRequest webRequest1 = (HttpWebRequest)WebRequest.Create(@"https://api.hubapi.com/oauth/v1/token?grant_type=refresh_token&client_id=" + mClientId + "&client_secret=" + mClientSecret + "&refresh_token=" + aRefreshToken);
      webRequest1.ContentType = "application/x-www-form-urlencoded";
      webRequest1.Method = "POST";
      webRequest1.Timeout = 30000;

      WebExceptionStatus response_status = WebExceptionStatus.Pending;
      HttpStatusCode? response_code = null;
      string response_body = null;
      // BadGateway is passed as a status to retry, with delay values 1000, 2000 and 10000.
      if (PerformHttpRequest(webRequest1, new HttpStatusCode[] { HttpStatusCode.BadGateway }, false, false, new int[] { 1000, 2000, 10000 }, ref response_status, ref response_code, ref response_body))
      {
        try
        {
          // An empty body deserializes to null and falls into the parse-failure branch below.
          HubspotAccessTokenResponse tokenResponse = JsonConvert.DeserializeObject<HubspotAccessTokenResponse>(response_body??"");

          if (tokenResponse != null)
          {
            mAccessToken = tokenResponse.access_token;
            mAccessTokenExpiresIn = tokenResponse.expires_in;
            mRefreshToken = tokenResponse.refresh_token;
            return true;
          }
          else
          {
            FireLogEvent(TDatasourceLogLevelEnum.dslError, "Failed to parse GetAccessTokenFromRefreshToken response. Response=" + response_body);
            aError = "Failed to retrieve valid access token";
            return false;
          }
        }
        catch (Exception e)
        {
          FireLogEvent(TDatasourceLogLevelEnum.dslError, "Error parsing GetAccessTokenFromRefreshToken response. Response=" + response_body + ". Error=" + e.Message);
          aError = e.Message;
          return false;
        }
      }
      else
      {
        FireLogEvent(TDatasourceLogLevelEnum.dslError, "Error in GetAccessTokenFromRefreshToken request. Response=" + response_body + ". Status=" + response_status.ToString());
        // Prefers the server's body as the error text and falls back to the transport status when
        // there is none.
        aError = string.IsNullOrEmpty(response_body) ? response_status.ToString() : response_body;
        return false;
      }
    }


    /// <summary>
    /// Performs an authenticated GET with one recovery step. If the first attempt is answered
    /// Unauthorized, it exchanges the stored refresh token, persists the result and retries. Any
    /// other failure is also retried once with the unchanged token. The ref parameters and the
    /// return value reflect the final attempt.
    /// </summary>
    protected bool HubspotPerformHttpRequest(string aRequestUrl, ref WebExceptionStatus aResponseStatus, ref HttpStatusCode? aResponseCode, ref string aResponseBody)
    {
      HttpWebRequest webRequest1 = (HttpWebRequest)WebRequest.Create(aRequestUrl);
      webRequest1.Headers["Authorization"] = @"Bearer " + mAccessToken;
      webRequest1.Accept = @"application/json";
      webRequest1.Method = "GET";
      webRequest1.Timeout = 30000;

      if (PerformHttpRequest(webRequest1, new HttpStatusCode[] { HttpStatusCode.BadGateway }, false, true, new int[] { 1000, 2000, 10000 }, ref aResponseStatus, ref aResponseCode, ref aResponseBody))
        return true;

      // Only this status triggers a token refresh; other failures go straight to the second
      // attempt.
      if (aResponseCode == HttpStatusCode.Unauthorized)
      {
        // Try refreshing token and running again
        FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "Hubspot request returned Unauthorized. Attempting to retrieve new token.");
        string refreshErr = "";
        if (GetAccessTokenFromRefreshToken(mRefreshToken, ref refreshErr))
        {
          // Saves the new refresh token, and the configured one as the initial token, so the next
          // start recognises the stored pair.
          RegistryWriteTokens(mRefreshToken, mSettings.RefreshToken);

          FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "New token retrieved. Retrying request");
        }
        else
        {
          FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "Failed to retrieve new token. " + refreshErr);
          // Throws instead of returning false, so callers see a refresh failure as an exception.
          throw new Exception("Failed to retrieve new token.");
        }
      }

      // A fresh request object is built because an HttpWebRequest cannot be sent twice, and it
      // must carry the possibly new token.
      HttpWebRequest webRequest2 = (HttpWebRequest)WebRequest.Create(aRequestUrl);
      webRequest2.Headers["Authorization"] = @"Bearer " + mAccessToken;
      webRequest2.Accept = @"application/json";
      webRequest2.Method = "GET";
      webRequest2.Timeout = 30000;

      // This attempt passes Unauthorized, not BadGateway, as its status list, and true for the
      // third flag.
      return PerformHttpRequest(webRequest2, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, true, true, new int[] { 1000, 2000, 10000 }, ref aResponseStatus, ref aResponseCode, ref aResponseBody);
    }


    //
    // Get the access and refresh tokens from the registry
    // Parameters:  aRefreshToken                 Out - The refresh token, or empty string on any error
    //              aInitialRefreshToken          Out - The initial refresh token, or empty string on any error
    // 
    protected void RegistryReadTokens(ref string aRefreshToken, ref string aInitialRefreshToken)
    {
      // Values sit under one HKLM key, named with the IntegrationGuid as prefix, so several
      // integrations can share it. A missing key leaves both outputs as the caller passed them.
      FireLogEvent(TDatasourceLogLevelEnum.dslTrace, "Reading registry tokens");

      try
      {
        // Opened read-only; OpenSubKey returns null when the key does not exist, which the next
        // line guards.
        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(cTokensRegistryKey))
        if (rk != null)
        {
          string refreshTokenKey = IntegrationGuid + "_refreshtoken";
          string initialRefreshTokenKey = IntegrationGuid + "_initialrefreshtoken";
          string[] valueNames = rk.GetValueNames();
          // A value is decrypted only when its name exists; an absent name yields "".
          aRefreshToken = (valueNames.Contains(refreshTokenKey)) ? BELMEVIOProtection.UnencryptRegistry(rk.GetValue(refreshTokenKey).ToString(), "") : "";
          aInitialRefreshToken = (valueNames.Contains(initialRefreshTokenKey)) ? BELMEVIOProtection.UnencryptRegistry(rk.GetValue(initialRefreshTokenKey).ToString(), "") : "";
        }
      }
      catch (Exception e)
      {
        // Errors are logged, not thrown, so callers just see empty or unchanged tokens.
        FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "Exception when reading accesstoken: e=" + e.Message);
      }
    }


    //
    // Write the refresh tokens to the registry
    // Parameters:  aRefreshToken                 In - The refresh token
    //              aInitialRefreshToken          In - The initial refresh token, written only when not empty
    // 
    protected void RegistryWriteTokens(string aRefreshToken, string aInitialRefreshToken = null)
    {
      // Writes the rotated refresh token, and optionally the initial one, encrypted under the
      // IntegrationGuid-prefixed names.
      FireLogEvent(TDatasourceLogLevelEnum.dslTrace, "Writing registry tokens");

      try
      {
        // Opens the key writable, or creates it when it does not exist yet.
        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(cTokensRegistryKey, true) ?? Registry.LocalMachine.CreateSubKey(cTokensRegistryKey))
        if (rk != null)
        {
          string refreshTokenKey = IntegrationGuid + "_refreshtoken";

          // The current refresh token is written on every call and overwrites the previous one.
          rk.SetValue(refreshTokenKey, BELMEVIOProtection.EncryptRegistry(aRefreshToken, ""));
          // Skipping an empty initial token keeps the stored one when only the rotated refresh
          // token changes.
          if (!string.IsNullOrEmpty(aInitialRefreshToken))
          {
            string initialRefreshTokenKey = IntegrationGuid + "_initialrefreshtoken";
            rk.SetValue(initialRefreshTokenKey, BELMEVIOProtection.EncryptRegistry(aInitialRefreshToken, ""));
          }
        }
      }
      catch (Exception e)
      {
        // A failed write is only logged; the in-memory token keeps working, but a later start
        // reads whatever was stored before.
        FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "Exception when reading accesstoken: e=" + e.Message);
      }
    }


    /// <summary>
    /// Reads the account details to learn the UI domain and portal id used in popup URLs. It makes
    /// one direct request, without the retry or token-refresh path. A WebException is rewrapped,
    /// and a missing value throws.
    /// </summary>
    protected void RetrieveAccountSettings()
    {
      // Get account details
      string url = cHubspotBaseApiUrl + @"account-info/v3/details";
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Headers["Authorization"] = @"Bearer " + mAccessToken;
      req.Accept = @"application/json";
      req.Method = "GET";
      req.Timeout = 30000;

      // Execute
      try
      {
        using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
        {
          using (StreamReader sr = new StreamReader(response.GetResponseStream()))
          {
            string retVal = sr.ReadToEnd();

            JObject tokenJson = JObject.Parse(retVal);

            // Get UIDomain. Eg. app-eu1.hubspot.com
            mUIDomain = (string)tokenJson["uiDomain"];
            // Get PortalId
            mPortalId = (string)tokenJson["portalId"];

            if (string.IsNullOrEmpty(mUIDomain))
              throw new Exception("Account details response has no 'uiDomain' value");
            if (string.IsNullOrEmpty(mPortalId))
              throw new Exception("Account details response has no 'portalId' value");
          }
        }
      }
      catch (WebException ex)
      {
        // Only WebException is rewrapped; parse errors and the missing-value exceptions above
        // propagate as thrown.
        throw new Exception("Failed to retrieve UIDomain. " + ex.Message);
      }
    }


    /// <summary>
    /// Chooses the token source in order of precedence: an access token in settings, then the
    /// registry pair, then a first-time exchange of the configured refresh token. Every exchange
    /// path persists the resulting refresh token. Returns false with aError set when an exchange
    /// fails.
    /// </summary>
    protected bool RetrieveTokens(ref string aError)
    {
      // Is there an Access Token in settings?
      if (!string.IsNullOrEmpty(mSettings.AccessToken))
      {
        mAccessToken = mSettings.AccessToken;
        mRefreshToken = "";
        return true;
      }

      string regRefreshToken = "";
      string regInitialRefreshToken = "";

      RegistryReadTokens(ref regRefreshToken, ref regInitialRefreshToken);
      // Both stored values are required; a stored refresh token without its initial one falls
      // through to the first-time path.
      if (!string.IsNullOrEmpty(regRefreshToken) && !string.IsNullOrEmpty(regInitialRefreshToken))
      {
        // If provided InitialRefreshtoken is different then the stored one, the one provided as configuration has precedence
        if (regInitialRefreshToken != mSettings.RefreshToken)
        {
          // Try to get new Accesstoken from new provided Refreshtoken
          if (GetAccessTokenFromRefreshToken(mSettings.RefreshToken, ref aError))
          {
            RegistryWriteTokens(mRefreshToken, mSettings.RefreshToken);
            return true;
          }
          else
          {
            return false;
          }
        }

        // Try to get new Accesstoken
        if (GetAccessTokenFromRefreshToken(regRefreshToken, ref aError))
        {
          RegistryWriteTokens(mRefreshToken);
          return true;
        }
        else
        {
          return false;
        }
      }

      // First time
      if (GetAccessTokenFromRefreshToken(mSettings.RefreshToken, ref aError))
      {
        RegistryWriteTokens(mRefreshToken, mSettings.RefreshToken);
        return true;
      }
      else
      {
        return false;
      }
    }


    #endregion

    #region Protected methods

    /// <summary>
    /// Prepares the instance for reading rows, and its order matters. Settings come before
    /// credentials, tokens come before account info, which needs the bearer token, and account info
    /// comes before any rows build URLs. Deals are preloaded only when an IntegrationGuid is set.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

      // Null results when the settings JSON is the literal null; malformed JSON throws from the
      // deserializer instead.
      mSettings = JsonConvert.DeserializeObject<HubspotDatasourceSettings>(aJsonDatasourceSettings);

      if (mSettings == null)
        throw new Exception("Invalid Hubspot settings");

      // Handle version differentiations
      switch (mSettings.DatasourceVersion)
      {
        case "3":
          mClientId = @"YOUR_HUBSPOT_CLIENT_ID_V3";
          mClientSecret = @"YOUR_HUBSPOT_CLIENT_SECRET_V3";
          break;
        default:
          mClientId = @"YOUR_HUBSPOT_CLIENT_ID";
          mClientSecret = @"YOUR_HUBSPOT_CLIENT_SECRET";
          break;
      }

      // Checked before RetrieveTokens, so a refresh token is required even when settings also
      // carry an access token.
      if (string.IsNullOrEmpty(mSettings.RefreshToken))
        throw new Exception("Missing setting RefreshToken");

      string err = "";
      // A failed token retrieval stops initialization with the exchange's error text.
      if (!RetrieveTokens(ref err))
        throw new Exception(err);

      // Reqrieve extra account info (UIDomain)
      RetrieveAccountSettings();

      // Without an IntegrationGuid the deal maps stay empty, and only the first contact and first
      // company get a live deal search.
      if (!string.IsNullOrEmpty(IntegrationGuid))
      {
        // Get deals for contacts and companies
        GetDeals();
      }
    }
    #endregion

    /// <summary>
    /// Pages through all deals with their contact and company associations and keeps, per
    /// associated id, the deal with the latest updatedAt. Any request error ends the loop without
    /// throwing, and deals gathered so far remain usable. A Forbidden response stores the
    /// access-denied placeholder instead.
    /// </summary>
    protected void GetDeals()
    {
      while (!string.IsNullOrEmpty(mDealsUrl))
      {
        try
        {
          HttpWebRequest req = (HttpWebRequest)WebRequest.Create(mDealsUrl);
          req.Headers.Add(@"Authorization", "Bearer " + mAccessToken);
          req.Accept = @"application/json";
          req.Method = @"GET";
          req.Timeout = 30000;

          // Cleared before the request, so an exception or a page without a next link leaves it
          // empty and ends the while loop.
          mDealsUrl = "";

          using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
          {
            using (Stream resStream = response.GetResponseStream())
            {
              using (StreamReader sr = new StreamReader(resStream))
              {
                string retVal = sr.ReadToEnd();

                HubspotGetResponseDeals resp = JsonConvert.DeserializeObject<HubspotGetResponseDeals>(retVal);

                if (resp != null)
                {
                  if (resp.paging != null && resp.paging.next != null)
                  {
                    mDealsUrl = resp.paging.next.link??"";
                  }

                  if (resp.results != null && resp.results.Count > 0)
                  {
                    foreach (HubspotGetResponseDealsResultDeal deal in resp.results)
                    {
                      try
                      {
                        // Per-deal guard: an unparsable updatedAt or a malformed deal is logged
                        // and skipped.
                        if (deal != null && deal.associations != null)
                        {
                          if (deal.associations.contacts != null && deal.associations.contacts.results != null)
                          {
                            foreach (HubspotGetResponseDealsDealAssociationsItemResult result in deal.associations.contacts.results)
                            {
                              if (result != null && !string.IsNullOrEmpty(result.id))
                              {
                                TDeal newDeal = new TDeal();
                                // The date is kept as the raw string and parsed again at each
                                // comparison.
                                newDeal.Date = deal.updatedAt;
                                newDeal.Name = deal.properties?.dealname ?? "";
                                if (mContactDeals.ContainsKey(result.id))
                                {
                                  TDeal existingDeal = mContactDeals[result.id];
                                  // Strictly greater, so of two deals with the same timestamp the
                                  // one read first is kept.
                                  if (DateTime.Parse(deal.updatedAt) > DateTime.Parse(existingDeal.Date))
                                  {
                                    mContactDeals[result.id] = newDeal;
                                  }
                                }
                                else
                                {
                                  mContactDeals[result.id] = newDeal;
                                }

                              }
                            }
                          }

                          // Companies are handled exactly like contacts above, in their own map.
                          if (deal.associations.companies != null && deal.associations.companies.results != null)
                          {
                            foreach (HubspotGetResponseDealsDealAssociationsItemResult result in deal.associations.companies.results)
                            {
                              if (result != null && !string.IsNullOrEmpty(result.id))
                              {
                                TDeal newDeal = new TDeal();
                                newDeal.Date = deal.updatedAt;
                                newDeal.Name = deal.properties?.dealname ?? "";
                                if (mCompanyDeals.ContainsKey(result.id))
                                {
                                  TDeal existingDeal = mCompanyDeals[result.id];
                                  if (DateTime.Parse(deal.updatedAt) > DateTime.Parse(existingDeal.Date))
                                  {
                                    mCompanyDeals[result.id] = newDeal;
                                  }
                                }
                                else
                                {
                                  mCompanyDeals[result.id] = newDeal;
                                }

                              }
                            }
                          }
                        }
                      }
                      catch (Exception e)
                      {
                        FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot Deal error. " + e.Message + ". DealRecord=" + JsonConvert.SerializeObject(deal));
                      }
                    }
                  }
                }
              }
            }
          }
        }
        catch (WebException ex)
        {
          // The response is null for transport failures such as timeouts, which are then logged as
          // plain errors.
          HttpWebResponse exr = (HttpWebResponse)ex.Response;
          if (exr != null && exr.StatusCode == HttpStatusCode.Forbidden)
          {
            // Shared placeholder keyed "AccessDenied". The Find methods return its name for any id
            // without its own deal, so a Forbidden first page labels every row with it.
            TDeal deal = new TDeal() { Name = "Access denied with deals", Date = DateTime.UtcNow.ToString("o") };
            mContactDeals["AccessDenied"] = deal;
            mCompanyDeals["AccessDenied"] = deal;

            FireLogEvent(TDatasourceLogLevelEnum.dslNormal, "Hubspot Deals access denied. Setting all deals to Access Denied");
          }
          else
          {
            FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot Deals error: " + ex.Message);
          }
          // Any web error stops paging for good; there is no retry here.
          break;
        }
        catch (Exception e)
        {
          FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot Deals error: " + e.Message);
          break;
        }
      }
    }

    /// <summary>
    /// Searches deals associated with one contact ("Contact") or, for any other aType, one company,
    /// and returns the name of the most recently updated match among at most 100 results. Every
    /// failure, including HTTP errors, returns "".
    /// </summary>
    protected string DealsSearch(string aType, string aItemId)
    {
      try
      {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.hubapi.com/crm/v3/objects/deals/search?limit=100&properties=dealname&associations=contact,company");
        req.Headers.Add(@"Authorization", "Bearer " + mAccessToken);
        req.Accept = @"application/json";
        req.ContentType = "application/json";
        req.Method = @"POST";
        req.Timeout = 30000;

        // Write body
        string id_str = ((aType == "Contact") ? "associations.contact" : "associations.company");
        // The JSON filter is built by string concatenation with the id placed between quotes.
        string body = "{\"filters\": [{\"propertyName\": \"" + id_str + "\",\"operator\": \"EQ\",\"value\": \"" + aItemId + "\"}]}";


        try
        {
          byte[] formBytes = Encoding.UTF8.GetBytes(body);
          using (System.IO.Stream post = req.GetRequestStream())
          {
            post.Write(formBytes, 0, formBytes.Length);
            post.Close();
          }
        }
        catch (Exception e)
        {
          throw new Exception("Error when writing Post body request. Error=" + e.Message);
        }

        using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
        {
          using (Stream resStream = response.GetResponseStream())
          {
            using (StreamReader sr = new StreamReader(resStream))
            {
              string retVal = sr.ReadToEnd();

              HubspotGetResponseSearchDeals resp = JsonConvert.DeserializeObject<HubspotGetResponseSearchDeals>(retVal);

              if (resp != null)
              {
                if (resp.results != null && resp.results.Count > 0)
                {
                  // Starts with an empty Date so the first usable result is taken unconditionally.
                  TDeal foundDeal = new TDeal();
                  foreach (HubspotGetResponseSearchDealsResultDeal result in resp.results)
                  {
                    try
                    {
                      if (result != null)
                      {
                        // A later updatedAt replaces the current pick; an unparsable one is logged
                        // and that result skipped.
                        if (string.IsNullOrEmpty(foundDeal.Date) || DateTime.Parse(result.updatedAt) > DateTime.Parse(foundDeal.Date))
                        {
                          foundDeal.Date = result.updatedAt;
                          foundDeal.Name = result.properties?.dealname ?? "";
                        }

                      }
                    }
                    catch (Exception e)
                    {
                      FireLogEvent(TDatasourceLogLevelEnum.dslError, "Hubspot DealSearch error. " + e.Message + ". DealRecord=" + JsonConvert.SerializeObject(result));
                    }
                  }

                  return foundDeal.Name;
                }
              }
            }
          }
        }
      }
      catch
      {
        //Swallow
      }
      // Reached on no results, a null response or any swallowed exception.
      return "";
    }


    /// <summary>
    /// Gives the latest deal name for a contact row. Without an IntegrationGuid only the first call
    /// does a live search, and later calls read the empty maps, so they return "". Otherwise it
    /// reads the preloaded map, falling back to the access-denied placeholder and then to "".
    /// </summary>
    protected string FindLatestDealContacts(string ContactId)
    {
      if (string.IsNullOrEmpty(IntegrationGuid) && mFirstContact)
      {
        // Special case where we have no integration Guid - return latest deal for newly added contact so it displays for first call
        mFirstContact = false;
        try
        {
          // Get deal that is latest for this contact
          return DealsSearch("Contact", ContactId);
        }
        catch
        {
          return "";
        }
      }

      // Get from list
      return mContactDeals.ContainsKey(ContactId) ? mContactDeals[ContactId].Name : (mContactDeals.ContainsKey("AccessDenied") ? mContactDeals["AccessDenied"].Name : "");
    }

    /// <summary>
    /// Same rules as FindLatestDealContacts, using the company map and a separate one-shot flag.
    /// </summary>
    protected string FindLatestDealCompanies(string CompanyId)
    {
      if (string.IsNullOrEmpty(IntegrationGuid) && mFirstCompany)
      {
        // Special case where we have no integration Guid - return latest deal for newly added company so it displays for first call
        mFirstCompany = false;
        try
        {
          // Get deal that is latest for this company
          return DealsSearch("Company", CompanyId);
        }
        catch
        {
          return "";
        }
      }

      // Get from list
      return mCompanyDeals.ContainsKey(CompanyId) ? mCompanyDeals[CompanyId].Name : (mCompanyDeals.ContainsKey("AccessDenied") ? mCompanyDeals["AccessDenied"].Name : "");
    }

  }
}
