/*
 * Imports Zendesk users as contact rows for the datasource base class. InitializeDatasource checks
 * the settings, builds the API base URL and the first-page URLs for organizations and users. Each
 * AddDatasourceRows call first drains all organization pages into an id-to-name map when
 * IntegrationGuid is set, then reads user pages until the batch is big enough or no page remains.
 * Users with a phone become eight-column rows in the order CreateDatasourceFields declares. Every
 * request goes through ZendeskHttpGet, which adds Basic authentication and waits and retries on
 * server errors, timeouts and rate limiting. The next-page URLs, user count and organization map
 * persist between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace BELMEVIODatasourceZendesk
{
  /// <summary>
  /// Filled from the datasource JSON settings. Url and UserName are required, plus Password or
  /// ApiKey, and ApiKey takes precedence when both are set.
  /// </summary>
  public class TZendeskDatasourceSettings
  {
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Url { get; set; }
    public string ApiKey { get; set; }
  }

  /// <summary>
  /// Shape of a Zendesk error body, where only the "error" text is read. It defaults to empty so a
  /// body without that property yields no message.
  /// </summary>
  public class ZendeskError
  {
    public string error { get; set; } = "";
  }

  public class TDatasourceZendesk : TDatasourceBase
  {
    private TZendeskDatasourceSettings mSettings;
    private string mBaseUrl = "";
    /// <summary>
    /// Cursor for the next organization page; empty or null means all pages were read. It is only
    /// advanced after a page is parsed, so on failure it still holds the URL that failed.
    /// </summary>
    private string mNextOrganizationsUrl = "";
    private string mNextUsersUrl = "";
    /// <summary>
    /// Counts every user read, including those skipped for having no phone, and is reported back as
    /// aIndex.
    /// </summary>
    private int mUserCount = 0;
    /// <summary>
    /// Organization id to name, filled before users are read so each user row can carry its
    /// organization name.
    /// </summary>
    private Dictionary<long, string> mOrganizations = new Dictionary<long, string>();

    /// <summary>
    /// Returns true while more user pages remain. Whole pages are appended, so a batch can exceed
    /// aRequestSize: with a request size of 50 and a page of 100 users with phones, the list ends
    /// with 100 rows. Without IntegrationGuid the map stays empty and the organization column is
    /// blank.
    /// </summary>
    protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
    {
      int lLastTicks = Environment.TickCount;
      if (!string.IsNullOrEmpty(IntegrationGuid))
      {
        try
        {
          while (!string.IsNullOrEmpty(mNextOrganizationsUrl))
          {
            GetOrganizations();

            int lCurrTicks = Environment.TickCount;
            // Progress is reported at most about once per second, not once per page.
            if (lCurrTicks >= (lLastTicks + (1 * 1000)))
            {
              lLastTicks = lCurrTicks;
              FireProgressInfoEvent(TDatasourceStatusEnum.Querying, mOrganizations.Count, aTotal);
            }
          }

          FireLogEvent(TDatasourceLogLevelEnum.Information, "Zendesk organizations query finished with " + mOrganizations.Count.ToString() + " items");
        }
        catch (Exception lException)
        {
          string lMessage = "Error querying organizations: " + lException.Message;
          FireLogEvent(TDatasourceLogLevelEnum.Error, lMessage + ", Url=" + mNextOrganizationsUrl);
          // Marks the datasource as failed before rethrowing with a message that omits the URL,
          // which goes only to the log.
          Failed = true;
          throw new Exception(lMessage);
        }
      }

      try
      {
        // Checked before each page, so a call stops only between pages.
        while ((aList.Count < aRequestSize) && !string.IsNullOrEmpty(mNextUsersUrl))
        {
          AddDatasourceRowsUsers(aList);

          int lCurrTicks = Environment.TickCount;
          if (lCurrTicks >= (lLastTicks + (1 * 1000)))
          {
            lLastTicks = lCurrTicks;
            FireProgressInfoEvent(TDatasourceStatusEnum.Querying, mOrganizations.Count + mUserCount, aTotal);
          }

          if (string.IsNullOrEmpty(mNextUsersUrl))
          {
            FireLogEvent(TDatasourceLogLevelEnum.Information, "Zendesk users query finished with " + mUserCount.ToString() + " items");
          }
        }
      }
      catch (Exception lException)
      {
        string lMessage = "Error querying users: " + lException.Message;
        FireLogEvent(TDatasourceLogLevelEnum.Error, lMessage + ", Url=" + mNextUsersUrl);
        Failed = true;
        throw new Exception(lMessage);
      }

      // This is the number of users read, not the number of rows added.
      aIndex = mUserCount;
      return !string.IsNullOrEmpty(mNextUsersUrl);
    }

    /// <summary>
    /// Fetches the page at mNextUsersUrl, appends rows for users with a non-empty phone and
    /// advances the cursor.
    /// </summary>
    protected void AddDatasourceRowsUsers(List<string[]> aList)
    {
      HttpWebResponse lHttpWebResponse = ZendeskHttpGet(mNextUsersUrl);
      using (StreamReader lStreamReader = new StreamReader(lHttpWebResponse.GetResponseStream()))
      {
        string lResponseText = lStreamReader.ReadToEnd();
        JObject lUserResult = JObject.Parse(lResponseText);
        JArray lJsonUsers = (JArray)lUserResult["users"];
        foreach (JToken lJsonUser in lJsonUsers)
        {
          JObject lUser = (JObject)lJsonUser;
          mUserCount++;

          string lPhone = (string)lUser["phone"];
          if (!string.IsNullOrEmpty(lPhone))
          {
            string lId = (string)lUser["id"];
            string lName = (string)lUser["name"];
            string lOrganization = "";
            try
            {
              // A missing or null organization_id makes the cast throw, and the catch leaves the
              // name empty. An unknown id makes TryGetValue set the name to null, which the ??
              // below turns into empty.
              mOrganizations.TryGetValue((long)lUser["organization_id"], out lOrganization);
            }
            catch
            {
              lOrganization = "";
            }
            string lEmail = (string)lUser["email"];
            // Built from the base URL, so it keeps the /api/v2 suffix before
            // "/agent/users/{id}/assigned_tickets".
            string lPopUpUri = mBaseUrl + "/agent/users/" + lId + "/assigned_tickets";

            // Column order must match the field order in CreateDatasourceFields. The last two
            // values are fixed labels.
            List<string> lResult = new List<string>();
            lResult.Add(lId ?? "");
            lResult.Add(lPhone);
            lResult.Add(lName ?? "");
            lResult.Add(lOrganization ?? "");
            lResult.Add(lEmail ?? "");
            lResult.Add(lPopUpUri ?? "");
            lResult.Add("Phone");
            lResult.Add("User");

            // Every value is non-null here, so Trim cannot fail.
            aList.Add(lResult.Select(d => d.Trim()).ToArray());
          }
        }

        // Cursor pagination: a missing "next" ends the loop. A JSON null "next" casts to a null
        // string, which IsNullOrEmpty treats the same way.
        if ((lUserResult["links"] != null) && (lUserResult["links"]["next"] != null))
        {
          mNextUsersUrl = (string)lUserResult["links"]["next"];
        }
        else
        {
          mNextUsersUrl = "";
        }
      }
    }

    /// <summary>
    /// Declares the eight columns in the same order that AddDatasourceRowsUsers fills each row.
    /// </summary>
    protected override void CreateDatasourceFields()
    {
      AddDatasourceField(new TDatasourceField { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.BigInt, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.VarChar, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.NVarChar, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Memo, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Url, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.BigInt, Disabled = false });
      AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.BigInt, Disabled = false });
    }

    /// <summary>
    /// Reads one organization page into mOrganizations and advances mNextOrganizationsUrl. Entries
    /// without an id or name are skipped, and a repeated id makes Dictionary.Add throw, which is
    /// reported as an organization query error.
    /// </summary>
    protected void GetOrganizations()
    {
      HttpWebResponse lHttpWebResponse = ZendeskHttpGet(mNextOrganizationsUrl);
      using (StreamReader lStreamReader = new StreamReader(lHttpWebResponse.GetResponseStream()))
      {
        string lResponseText = lStreamReader.ReadToEnd();
        JObject lOrganizationResult = JObject.Parse(lResponseText);
        JArray lJsonOrganizations = (JArray)lOrganizationResult["organizations"];
        foreach (JToken lJsonOrganization in lJsonOrganizations)
        {
          JObject lOrganization = (JObject)lJsonOrganization;
          if ((lOrganization["id"] != null) && (lOrganization["name"] != null))
          {
            mOrganizations.Add((long)lOrganization["id"], (string)lOrganization["name"]);
          }
        }

        if ((lOrganizationResult["links"] != null) && (lOrganizationResult["links"]["next"] != null))
        {
          mNextOrganizationsUrl = (string)lOrganizationResult["links"]["next"];
        }
        else
        {
          mNextOrganizationsUrl = "";
        }
      }
    }

    /// <summary>
    /// Throws on missing settings before any request is made. The two cursors start at page size
    /// 100 and are then followed through the "next" links.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

      mSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<TZendeskDatasourceSettings>(aJsonDatasourceSettings);
      if (mSettings == null)
      {
        throw new ArgumentException("Invalid Zendesk settings.");
      }
      if (string.IsNullOrEmpty(mSettings.Url))
      {
        throw new ArgumentNullException("Url");
      }
      if (string.IsNullOrEmpty(mSettings.UserName))
      {
        throw new ArgumentNullException("UserName");
      }
      if (string.IsNullOrEmpty(mSettings.Password) && string.IsNullOrEmpty(mSettings.ApiKey))
      {
        throw new ArgumentNullException("Password/ApiKey");
      }

      MakeBaseUrl(mSettings.Url);
      mNextOrganizationsUrl = mBaseUrl + "/organizations?page[size]=100";
      mNextUsersUrl = mBaseUrl + "/users?page[size]=100";
    }

    protected void MakeBaseUrl(string aSettingsUrl)
    {
      mBaseUrl = aSettingsUrl.ToLower();
      if (mBaseUrl.StartsWith("http://"))
      {
        mBaseUrl = mBaseUrl.Replace("http://", "https://");
      }

      if (!mBaseUrl.StartsWith("https://"))
      {
        mBaseUrl = "https://" + mBaseUrl;
      }

      if (!mBaseUrl.EndsWith("/api/v2"))
      {
        mBaseUrl = mBaseUrl.Split(new string[] { ".zendesk.com" }, StringSplitOptions.RemoveEmptyEntries)[0] + ".zendesk.com/api/v2";
      }
    }

    /// <summary>
    /// Performs an authenticated GET and returns the response, or throws with a readable message. A
    /// 500 error or a timeout is retried once after 10 seconds. A 429 response is retried after 30
    /// seconds and resets the retry flag. The call made after the eleventh consecutive 429 throws.
    /// </summary>
    protected HttpWebResponse ZendeskHttpGet(string aUrl, bool aIsRetry = false, int aRateLimitRepeat = 0)
    {
      if (aRateLimitRepeat > 10)
      {
        throw new Exception("Zendesk url " + aUrl + " returned 429-TooManyRequests over ten times in a row, waiting 30 seconds each time.");
      }

      HttpWebRequest lHttpWebRequest = (HttpWebRequest)WebRequest.Create(aUrl);
      lHttpWebRequest.Accept = "application/json";
      lHttpWebRequest.ContentType = "application/json";
      lHttpWebRequest.Method = "GET";
      // Timeout is in milliseconds, so one minute.
      lHttpWebRequest.Timeout = 60000;

      if (!string.IsNullOrEmpty(mSettings.ApiKey))
      {
        // With an API key Zendesk expects "user/token:key" as the Basic credentials; otherwise
        // "user:password" is sent.
        string lCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}/token:{1}", mSettings.UserName, mSettings.ApiKey)));
        lHttpWebRequest.Headers.Add("Authorization", "Basic " + lCredentials);
      }
      else
      {
        string lCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", mSettings.UserName, mSettings.Password)));
        lHttpWebRequest.Headers.Add("Authorization", "Basic " + lCredentials);
      }

      try
      {
        return (HttpWebResponse)lHttpWebRequest.GetResponse();
      }
      catch (WebException lWebException)
      {
        // ProtocolError means the server answered with a status code, so its body is read for an
        // error message. A failure while reading the body is ignored.
        if (lWebException.Status == WebExceptionStatus.ProtocolError)
        {
          HttpWebResponse lHttpWebResponse = lWebException.Response as HttpWebResponse;
          if (lHttpWebResponse != null)
          {
            string lResponseText = "";
            try
            {
              using (StreamReader lStreamReader = new StreamReader(lHttpWebResponse.GetResponseStream()))
              {
                lResponseText = lStreamReader.ReadToEnd();
              }
            }
            catch { }

            if ((!aIsRetry) && (lHttpWebResponse.StatusCode == HttpStatusCode.InternalServerError))
            {
              Thread.Sleep(10 * 1000);
              return ZendeskHttpGet(aUrl, true, aRateLimitRepeat);
            }

            if (lHttpWebResponse.StatusCode == (HttpStatusCode)429)
            {
              FireLogEvent(TDatasourceLogLevelEnum.Information, "Zendesk url " + aUrl + " returned 429-TooManyRequests. Waiting 30 seconds.");
              Thread.Sleep(30 * 1000);
              return ZendeskHttpGet(aUrl, false, aRateLimitRepeat + 1);
            }

            // Message precedence: first Zendesk's own "error" text, then fixed texts for 401 and
            // 403, otherwise the status code and raw body.
            string lMessage = "";
            if (!string.IsNullOrEmpty(lResponseText))
            {
              try
              {
                ZendeskError lError = JsonConvert.DeserializeObject<ZendeskError>(lResponseText);
                if (!string.IsNullOrEmpty(lError.error))
                {
                  lMessage = "Zendesk returned error message '" + lError.error + "'";
                }
              }
              catch { }
            }

            if (!string.IsNullOrEmpty(lMessage))
            {
              throw new Exception(lMessage);
            }
            else
            {
              if (lHttpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
              {
                throw new Exception("Invalid Zendesk credentials");
              }
              else
              {
                if (lHttpWebResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                  throw new Exception("Zendesk account does not have sufficient privileges");
                }
                else
                {
                  throw new Exception("Zendesk returned http error [" + lHttpWebResponse.StatusCode.ToString() + "] " + lResponseText);
                }
              }
            }
          }
          else
          {
            throw new Exception("Zendesk returned error: " + lWebException.Message);
          }
        }
        else
        {
          // Other failures, such as a connection that cannot be made, are not retried; only a
          // timeout gets one retry.
          if ((!aIsRetry) && (lWebException.Status == WebExceptionStatus.Timeout))
          {
            Thread.Sleep(10 * 1000);
            return ZendeskHttpGet(aUrl, true, aRateLimitRepeat);
          }
          throw new Exception("Zendesk returned error: " + lWebException.Message);
        }
      }
    }
  }
}
