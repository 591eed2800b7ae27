/*
 * Loads SupportPal users, organizations and operators page by page over the REST API and turns
 * each one into a row per phone number for the CTI datasource framework. InitializeDatasource
 * parses, validates and normalises the settings. ValidateGetDataRequest then looks up the
 * organization custom field whose name contains "Phone". AddDatasourceRows works through the three
 * kinds strictly in that order, using offset, counter and done fields for each kind that persist
 * between calls. Every fetch sends Basic auth built from the API token, and AddRecord writes eight
 * trimmed columns in the order CreateDatasourceFields declares.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace BELMEVIODatasourceSupportPal {
  public class TDatasourceSupportPal : TDatasourceBase {

    #region Private Properties

    /// <summary>
    /// Parsed in InitializeDatasource; every request method dereferences it, so it must be set
    /// before any fetch.
    /// </summary>
    private SupportPalSettings mSettings;
    /// <summary>
    /// Sent as the limit parameter; a page that returns fewer items than this marks that kind as
    /// finished.
    /// </summary>
    private const int cPageSize = 100;
    private const int cHttpTimeoutInSeconds = 30;

    #region Users
    /// <summary>
    /// Counts entities added, not rows: a user with three numbers adds three rows but raises this
    /// by one. It feeds the progress events and aIndex.
    /// </summary>
    private int mUsersFound = 0;
    /// <summary>
    /// Offset sent as start in the next users request; it advances by cPageSize only after a full
    /// page.
    /// </summary>
    private int mUsersStart = 0;
    /// <summary>
    /// Set when a short or empty page arrives; nothing here resets it, so a finished stage is not
    /// queried again.
    /// </summary>
    private bool mUsersDone = false;
    #endregion

    #region Organizations
    /// <summary>
    /// Id of the organization custom field that holds phone numbers, kept as text so it can be
    /// compared with field_id.ToString(); while empty, organizations are skipped entirely.
    /// </summary>
    private string mOrganizationPhoneFieldId = string.Empty;
    private int mOrganizationsFound = 0;
    private int mOrganizationsStart = 0;
    private bool mOrganizationsDone = false;
    #endregion

    #region Operators
    private int mOperatorsFound = 0;
    private int mOperatorsStart = 0;
    private bool mOperatorsDone = false;
    #endregion

    #endregion

    #region Protected Methods

    #region Datasource hooks

    /// <summary>
    /// Fills aList until it holds at least aRequestSize rows or all three kinds are exhausted,
    /// resuming where the previous call stopped. Because a whole page is added at once, the list
    /// can overshoot: with aRequestSize 50 and a page of 100 users with one number each, it ends
    /// with 100 rows. A later kind starts only once the earlier ones are done and space remains, so
    /// users come before organizations, and organizations before operators.
    /// </summary>
    protected override bool AddDatasourceRows(
        ref int aIndex,
        int aRequestSize,
        int? aTotal,
        List<string[]> aList) {

      try {
        // Each pass fetches one page; the progress event reports the entity total across all three
        // kinds against aTotal.
        while ((aList.Count < aRequestSize) && (!mUsersDone)) {
          AddDatasourceRowsUsers(aList);
          FireProgressInfoEvent(
              TDatasourceStatusEnum.dssQuerying,
              mUsersFound + mOrganizationsFound + mOperatorsFound,
              aTotal);
        }
      } catch (DatasourceHttpException e) {
        // A 401 gets its own message with the server's response body, so a bad token is easy to
        // tell apart from other HTTP errors.
        if (e.ResponseCode == HttpStatusCode.Unauthorized) {
          LogErrorAndThrow("Error querying users: SupportPal returned 401-Unauthorized. Please check your API token - Server response: " + e.ResponseBody);
        }
        LogErrorAndThrow("Error querying users: " + e.Message);

      } catch (Exception e) {
        // Also catches the JsonException rethrown by the page methods, and appends the inner
        // exception's message when there is one.
        LogErrorAndThrow("Error querying users: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : ""));

      }

      try {
        // Skipped when users have already filled the list; the organizations stage then starts on
        // a later call.
        while ((aList.Count < aRequestSize) && (!mOrganizationsDone)) {
          AddDatasourceRowsOrganizations(aList);
          FireProgressInfoEvent(
              TDatasourceStatusEnum.dssQuerying,
              mUsersFound + mOrganizationsFound + mOperatorsFound,
              aTotal);
        }
      } catch (DatasourceHttpException e) {
        if (e.ResponseCode == HttpStatusCode.Unauthorized) {
          LogErrorAndThrow("Error querying organizations: SupportPal returned 401-Unauthorized. Please check your API token - Server response: " + e.ResponseBody);
        }
        LogErrorAndThrow("Error querying organizations: " + e.Message);

      } catch (Exception e) {
        LogErrorAndThrow("Error querying organizations: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : ""));
      }

      try {
        while ((aList.Count < aRequestSize) && (!mOperatorsDone)) {
          AddDatasourceRowsOperators(aList);
          FireProgressInfoEvent(
              TDatasourceStatusEnum.dssQuerying,
              mUsersFound + mOrganizationsFound + mOperatorsFound,
              aTotal);
        }
      } catch (DatasourceHttpException e) {
        if (e.ResponseCode == HttpStatusCode.Unauthorized) {
          LogErrorAndThrow("Error querying operators: SupportPal returned 401-Unauthorized. Please check your API token - Server response: " + e.ResponseBody);
        }
        LogErrorAndThrow("Error querying operators: " + e.Message);

      } catch (Exception e) {
        LogErrorAndThrow("Error querying operators: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : ""));

      }

      // aIndex reports the entities found so far across the three kinds, not the number of rows in
      // aList.
      aIndex = mUsersFound + mOrganizationsFound + mOperatorsFound;

      // True while any kind still has pages left, which tells the caller to ask again.
      return !mUsersDone || !mOrganizationsDone || !mOperatorsDone;
    }

    /// <summary>
    /// Fetches one users page at mUsersStart and adds a row for each phone number of every user
    /// that has an id and at least one number. Example: 250 users lead to requests at start 0, 100
    /// and 200; the third returns 50 items, fewer than cPageSize, so mUsersDone is set.
    /// </summary>
    protected void AddDatasourceRowsUsers(List<string[]> aList) {
      // build the URL for the rerquest
      string url = string.Format(
          "{0}/api/user/user?start={1}&limit={2}",
          mSettings.InstanceDomain,
          mUsersStart,
          cPageSize);

      // make the request
      string body;
      HttpGet(
          url,
          null,
          "application/json",
          GetSupportPalAuthHeader(),
          cHttpTimeoutInSeconds,
          out body);

      // An empty body ends the users stage instead of raising an error.
      if (string.IsNullOrWhiteSpace(body)) {
        mUsersDone = true;
        return;
      }

      // convert the JSON to object
      GetSupportPalUsersResponse response;
      try {
        response = JsonConvert.DeserializeObject<GetSupportPalUsersResponse>(body);
      } catch (JsonException ex) {
        // Rethrown with the raw body attached, so the caller's log shows what the server sent.
        throw new JsonException("Unable to deserialize response: " + ex.Message + ". Body: " + body);
      }

      // A missing or empty data list also ends the stage; this covers a total that is an exact
      // multiple of cPageSize.
      if ((response?.data == null) || (response.data.Count == 0)) {
        mUsersDone = true;
        return;
      }

      foreach (GetSupportPalUsersResponseItem value in response.data) {

        // sanity check
        if ((value == null) || (!value.id.HasValue)) {
          continue;
        }

        // Users without phone numbers produce no rows and are not counted.
        if ((value.phonenumbers == null) || (value.phonenumbers.Count == 0)) {
          continue;
        }

        // Numbers are gathered first, so the entity is counted and emitted only when the set ends
        // up non-empty.
        HashSetPhones phones = new HashSetPhones();
        foreach (GetSupportPalUsersResponseItemPhoneNumber pno in value.phonenumbers) {
          phones.Add(pno?.number);
        }

        if (phones.Count > 0) {
          mUsersFound++;
          // The id text is used both as the ID column and inside the popup link.
          string id = value.id.ToString();
          string displayname = value.formatted_name ?? string.Empty;
          string organization = value.organisation ?? string.Empty;
          string email = value.email ?? string.Empty;
          string country = value.country ?? string.Empty;
          string type = "User";
          // Link to the user's edit page in the SupportPal admin, built from the normalised
          // InstanceDomain.
          string popupUri = mSettings.InstanceDomain + "/admin/user/manage/" + id + "/edit";

          AddRecord(aList, phones, id, displayname, organization, email, country, type, popupUri);
        }
      }

      // The offset moves only after a full page; a short page means no users are left.
      if (response.data.Count < cPageSize) {
        mUsersDone = true;
      } else {
        mUsersStart += cPageSize;
      }
    }

    /// <summary>
    /// Same paging as for users, against the organisation endpoint, but the numbers come from the
    /// custom field whose id equals mOrganizationPhoneFieldId; other custom fields and blank values
    /// are ignored.
    /// </summary>
    protected void AddDatasourceRowsOrganizations(List<string[]> aList) {
      // Without a phone field id from GetOrganizationCustomFields there is nothing to read, so the
      // stage ends without sending a request.
      if (string.IsNullOrWhiteSpace(mOrganizationPhoneFieldId)) {
        mOrganizationsDone = true;
        return;
      }

      // build the URL for the rerquest
      string url = string.Format(
          "{0}/api/user/organisation?start={1}&limit={2}",
          mSettings.InstanceDomain,
          mOrganizationsStart,
          cPageSize);

      // make the request
      string body;
      HttpGet(
          url,
          null,
          "application/json",
          GetSupportPalAuthHeader(),
          cHttpTimeoutInSeconds,
          out body);
      if (string.IsNullOrWhiteSpace(body)) {
        mOrganizationsDone = true;
        return;
      }

      // convert the JSON to object
      GetSupportPalOrganizationsResponse response;
      try {
        response = JsonConvert.DeserializeObject<GetSupportPalOrganizationsResponse>(body);
      } catch (JsonException ex) {
        throw new JsonException("Unable to deserialize response: " + ex.Message + ". Body: " + body);
      }

      if ((response?.data == null) || (response.data.Count == 0)) {
        mOrganizationsDone = true;
        return;
      }

      foreach (GetSupportPalOrganizationsResponseItem value in response.data) {

        // sanity check
        if ((value == null) || (!value.id.HasValue) || (value.customfields == null) || (value.customfields.Count == 0)) {
          continue;
        }

        HashSetPhones phones = new HashSetPhones();
        foreach (GetSupportPalOrganizationsResponseItemCustomFields cf in value.customfields) {

          // sanity check
          if ((cf == null) || (!cf.field_id.HasValue) || (string.IsNullOrWhiteSpace(cf.value))) {
            continue;
          }

          // field_id is compared as its decimal text, so 7 becomes "7", matching the way the id
          // was stored.
          if (cf.field_id.ToString() != mOrganizationPhoneFieldId) {
            continue;
          }

          phones.Add(cf.value);
        }

        if (phones.Count > 0) {
          mOrganizationsFound++;

          string id = value.id.ToString();
          string organization = value.name ?? string.Empty;
          string displayname = string.Empty;
          string email = string.Empty;
          string country = value.country ?? string.Empty;
          string type = "Organization";
          string popupUri = mSettings.InstanceDomain + "/admin/user/organisation/" + id + "/edit";

          AddRecord(aList, phones, id, organization, displayname, email, country, type, popupUri);
        }
      }

      if (response.data.Count < cPageSize) {
        mOrganizationsDone = true;
      } else {
        mOrganizationsStart += cPageSize;
      }
    }

    /// <summary>
    /// Operator counterpart of the users method; here null entries and blank numbers are skipped
    /// before they reach the set.
    /// </summary>
    protected void AddDatasourceRowsOperators(List<string[]> aList) {
      // build the URL for the rerquest
      string url = string.Format(
          "{0}/api/user/operator?start={1}&limit={2}",
          mSettings.InstanceDomain,
          mOperatorsStart,
          cPageSize);

      // make the request
      string body;
      HttpGet(
          url,
          null,
          "application/json",
          GetSupportPalAuthHeader(),
          cHttpTimeoutInSeconds,
          out body);

      if (string.IsNullOrWhiteSpace(body)) {
        mOperatorsDone = true;
        return;
      }

      // convert the JSON to object
      GetSupportPalOperatorsResponse response;
      try {
        response = JsonConvert.DeserializeObject<GetSupportPalOperatorsResponse>(body);
      } catch (JsonException ex) {
        throw new JsonException("Unable to deserialize response: " + ex.Message + ". Body: " + body);
      }

      if ((response?.data == null) || (response.data.Count == 0)) {
        mOperatorsDone = true;
        return;
      }

      foreach (GetSupportPalOperatorsResponseItem value in response.data) {

        // sanity check
        if ((value == null) || (!value.id.HasValue) || (value.phonenumbers == null) || (value.phonenumbers.Count == 0)) {
          continue;
        }

        HashSetPhones phones = new HashSetPhones();
        foreach (GetSupportPalOperatorsResponseItemPhoneNumber pno in value.phonenumbers) {
          if ((pno == null) || (string.IsNullOrWhiteSpace(pno.number))) {
            continue;
          }

          phones.Add(pno.number);
        }

        if (phones.Count > 0) {
          mOperatorsFound++;

          string id = value.id.ToString();
          string displayname = value.formatted_name ?? string.Empty;
          string organization = string.Empty;
          string email = value.email ?? string.Empty;
          string country = value.country ?? string.Empty;
          string type = "Operator";
          string popupUri = mSettings.InstanceDomain + "/admin/user/operator/manage/" + id + "/edit";

          AddRecord(aList, phones, id, displayname, organization, email, country, type, popupUri);
        }
      }

      if (response.data.Count < cPageSize) {
        mOperatorsDone = true;
      } else {
        mOperatorsStart += cPageSize;
      }
    }

    /// <summary>
    /// Declares the columns in the same order AddRecord builds each row: phone, id, display name,
    /// organization, email, country, type and popup link.
    /// </summary>
    protected override void CreateDatasourceFields() {
      AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftPhone, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dsftTitle, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftOrganization, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dsftEmail, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dsftCountry, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.dsftText, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftURI, Disabled = false });
    }

    /// <summary>
    /// Base initialisation runs first, then the settings JSON is parsed. ValidateSettings must come
    /// before BuildInstanceUrl, because the latter calls TrimEnd on InstanceDomain and would fail
    /// on null.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
      mSettings = JsonConvert.DeserializeObject<SupportPalSettings>(aJsonDatasourceSettings);

      ValidateSettings();

      BuildInstanceUrl();
    }

    /// <summary>
    /// Runs the custom-field lookup so the organizations stage knows which field holds phone
    /// numbers; it returns true whenever the lookup returns.
    /// </summary>
    protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest) {
      return GetOrganizationCustomFields();
    }

    /// <summary>
    /// Reads the organization custom-field definitions and stores the id of a field whose name
    /// contains "Phone", matched case-sensitively. When several match, the last one in the list
    /// wins. Empty or missing data is treated as having no fields rather than as an error.
    /// </summary>
    protected bool GetOrganizationCustomFields() {
      // build the URL for the rerquest
      string url = mSettings.InstanceDomain + "/api/user/organisationcustomfield";

      try {
        // make the request
        HttpGet(
            url,
            null,
            "application/json",
            GetSupportPalAuthHeader(),
            cHttpTimeoutInSeconds,
            out string body);

        // An empty body counts as no custom fields, so the phone field id is left as it is.
        if (string.IsNullOrWhiteSpace(body)) {
          return true;
        }

        // convert the JSON to object
        GetSupportPalOrganizationFieldsResponse response;
        try {
          response = JsonConvert.DeserializeObject<GetSupportPalOrganizationFieldsResponse>(body);
        } catch (JsonException ex) {
          throw new JsonException("Unable to deserialize response: " + ex.Message + ". Body: " + body);
        }

        if ((response?.data == null) || (response.data.Count == 0)) {
          return true;
        }

        foreach (GetSupportPalOrganizationFieldsResponseData item in response.data) {

          // sanity check
          if ((item == null) || (!item.id.HasValue) || (string.IsNullOrWhiteSpace(item.name))) {
            continue;
          }

          if (item.name.Contains("Phone")) {
            mOrganizationPhoneFieldId = item.id.ToString();
          }
        }
      } catch (DatasourceHttpException e) {
        if (e.ResponseCode == HttpStatusCode.Unauthorized) {
          LogErrorAndThrow("Error querying organisationcustomfields: SupportPal returned 401-Unauthorized. Please check your API token - Server response: " + e.ResponseBody);
        }
        LogErrorAndThrow("Error querying organisationcustomfields: " + e.Message);

      } catch (Exception e) {
        LogErrorAndThrow("Error querying organisationcustomfields: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : ""));

      }

      return true;
    }

    #endregion

    private void BuildInstanceUrl() {
      // remove the forward slash on the end, if there is one
      mSettings.InstanceDomain = mSettings.InstanceDomain.TrimEnd('/');

      // does the URL have a scheme?  if not, add https://
      if (!mSettings.InstanceDomain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
          !mSettings.InstanceDomain.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
        mSettings.InstanceDomain = "https://" + mSettings.InstanceDomain;
      }
    }

    /// <summary>
    /// Rejects null settings and a blank domain or token before anything uses them.
    /// </summary>
    private void ValidateSettings() {
      if (mSettings == null)
        throw new ArgumentException("Invalid SupportPal Datasource settings");
      if (string.IsNullOrWhiteSpace(mSettings.InstanceDomain))
        throw new ArgumentException("Missing setting: Instance domain");
      if (string.IsNullOrWhiteSpace(mSettings.ApiToken))
        throw new ArgumentException("Missing setting: API token");
    }

    /// <summary>
    /// Only the exact, case-sensitive key "ActiveSettings" returns data: a dictionary holding the
    /// current, already normalised domain and the token. Any other key gives null.
    /// </summary>
    protected override object DatasourceGetInfo(string aInfo) {
      if ("ActiveSettings" == aInfo) {
        var results = new Dictionary<string, object>();
        results["InstanceDomain"] = mSettings.InstanceDomain;
        results["ApiToken"] = mSettings.ApiToken;
        return results;
      }

      return null;
    }

    /// <summary>
    /// Adds one eight-column row per number in aPhones, repeating the entity's other values in each
    /// row, and trims every cell.
    /// </summary>
    private void AddRecord(
        List<string[]> aList,
        HashSetPhones aPhones,
        string aId,
        string aDisplayName,
        string aOrganization,
        string aEmail,
        string aCountry,
        string aType,
        string aPopupUri) {

      foreach (string number in aPhones) {
        List<string> result = new List<string>(8) {
          number,
          aId,
          aDisplayName,
          aOrganization,
          aEmail,
          aCountry,
          aType,
          aPopupUri
        };

        // Trim runs on each cell, so a cell must not be null; the callers turn null text fields
        // into empty strings before passing them.
        aList.Add(result.Select(d => d.Trim()).ToArray());
      }
    }

    /// <summary>
    /// These identifiers match fields declared in CreateDatasourceFields.
    /// </summary>
    protected override List<string> GetAlwaysEnabledFields() {
      return new List<string>() {
        "Type",
        "ID"
      };
    }

    /// <summary>
    /// Builds HTTP Basic auth with the API token as the user name and X as the password,
    /// Base64-encoded from ASCII bytes; a token abc, for example, becomes the encoding of "abc:X".
    /// The header is rebuilt for every request.
    /// </summary>
    protected Dictionary<string, string> GetSupportPalAuthHeader() {
      string apiToken = mSettings.ApiToken + ":X";
      string base64ApiToken = Convert.ToBase64String(Encoding.ASCII.GetBytes(apiToken));
      return new Dictionary<string, string>() {
        { "Authorization", "Basic " + base64ApiToken }
      };
    }

    #endregion
  }
}
