/*
 * Imports client contacts as caller-lookup rows by paging through a GraphQL clients query with a
 * bearer token. InitializeDatasource checks the stored settings and hands them to the OAuth base
 * class. GetTokens, overriding that base, trades the refresh token for fresh tokens in
 * mAccessToken and mRefreshToken. AddDatasourceRows calls AddDatasourceRowsClients once per page,
 * and the page cursor, client count and done flag live in fields between calls. Each row's eleven
 * values follow the field order declared in CreateDatasourceFields.
 */
using System;
using System.Linq;
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;

namespace PriroTix
{
  public class TDatasourceJobber : TDatasourceBaseOAuth
  {
    private JobberSettings mSettings;
    /// <summary>
    /// Counts clients with at least one phone entry, not rows; it is reported as progress and
    /// handed back as aIndex.
    /// </summary>
    private int mClientsFound = 0;
    /// <summary>
    /// Set on the last page or on an empty page, ending both the paging loop and the import.
    /// </summary>
    private bool mClientsDone = false;
    private string mClientCursor = null;
        private const string cClientId = "YOUR_CLIENT_ID";
        private const string cClientSecret = "YOUR_CLIENT_SECRET";


        /// <summary>
        /// Fetches whole pages until aList holds aRequestSize rows or the pages run out, so a call
        /// can overshoot. With aRequestSize 50 and 48 rows queued, a page of 10 single-phone
        /// clients leaves 58. HTTP errors become logged exceptions, and a 401 is reported as an
        /// invalid access token. Returns true while more pages remain.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
    {
      try
      {
        while ((aList.Count < aRequestSize) && (!mClientsDone))
        {
          AddDatasourceRowsClients(aList);
          FireProgressInfoEvent(TDatasourceStatusEnum.dssImportData, mClientsFound, aTotal);
        }
      }
      catch (DatasourceHttpException h) 
      {
        if (h.ResponseCode == HttpStatusCode.Unauthorized)
          LogErrorAndThrow("Error querying clients: Jobber returned 401-Unauthorized. The provided access token is invalid - Server response: " + h.ResponseBody);
        else 
          LogErrorAndThrow("Error querying clients: Jobber response: " + h.ResponseBody);
      }
      
      // aIndex advances by clients, so a client with two numbers moves it by one.
      aIndex = mClientsFound;
      return !mClientsDone;
    }

    /// <summary>
    /// Fetches up to 10 clients after mClientCursor, the page size being fixed in the query text.
    /// It appends one row per distinct non-blank phone of each client, then moves the cursor or
    /// marks the import done.
    /// </summary>
    protected void AddDatasourceRowsClients(List<string[]> aList)
    {
      JobberAPIRequestClients request = new JobberAPIRequestClients();
      request.query = "query getClients($after: String) { clients(first: 10, after: $after) { edges { node { jobberWebUri isCompany isLead email phones{description number} companyName id name clientProperties{nodes{address{city country postalCode province street}}}  } cursor } pageInfo { endCursor hasNextPage } } }";
      request.variables.after = mClientCursor;
      string content;
      HttpPost(
          "https://api.getjobber.com/api/graphql",
          JsonConvert.SerializeObject(request),
          "application/json",
          System.Text.Encoding.UTF8,
          null,
          "application/json",
          new Dictionary<string, string> {
            { "Authorization", "Bearer " + mAccessToken },
            { "X-JOBBER-GRAPHQL-VERSION", "2025-04-16" }
          },
          30,
          out content,
          1,
          2
      );

      var json = default(JobberAPIResponseClients);

      try
      {
        json = JsonConvert.DeserializeObject<JobberAPIResponseClients>(content);
      }
      catch (JsonException e)
      {
        LogErrorAndThrow("Received an invalid response object, " + e);
      }

      // A reply with no edges ends the import, whatever pageInfo says.
      if ((json?.data?.clients?.edges == null) || (json.data.clients.edges.Count == 0))
        { mClientsDone = true; return; }

      foreach (var edge in json.data.clients.edges)
      {
          // Clients without an id or a phone list add no rows and are not counted.
          if (string.IsNullOrEmpty(edge?.node?.id))
              continue;
          
          if (edge.node.phones == null || edge.node.phones.Count <= 0)
              continue;
          
          // Counted before the numbers are checked, so a client whose phones are all blank raises
          // the count but adds no rows.
          mClientsFound++;
          
          // Drops exact repeats only: one number listed twice gives one row, but differently
          // formatted copies each get a row.
          HashSet<string> uniqueNumbers = new HashSet<string>();
              
          foreach (var phone in edge.node.phones)
          {
              if (string.IsNullOrWhiteSpace(phone?.number))
                  continue;
                  
              uniqueNumbers.Add(phone.number);
          }

          if (uniqueNumbers.Count <= 0) 
              continue;

          // Only the first property's address is used; a client with none gets empty address
          // columns.
          var adr = (edge.node.clientProperties?.nodes != null && edge.node.clientProperties.nodes.Count > 0) ? edge.node.clientProperties.nodes[0].address : null;
          
          foreach (var phoneNumber in uniqueNumbers)
          {
              List<string> row = new List<string>();
              row.Add(phoneNumber);
              row.Add(edge?.node?.id);

              // isCompany wins over isLead, so a node with both true is Company and one with
              // neither is Contact.
              row.Add(edge.node.isCompany ? "Company" : (edge.node.isLead ? "Lead" : "Contact"));
              row.Add(edge.node.name ?? "");
              row.Add(edge.node.companyName ?? "");
              row.Add(adr?.street ?? "");
              row.Add(adr?.postalCode ?? "");
              row.Add(adr?.city ?? "");
              row.Add(adr?.country ?? "");

              row.Add(edge.node.email ?? "");
              row.Add(edge.node.jobberWebUri ?? "");

              // Every value is non-null here, since the id was checked above, so Trim cannot fail.
              aList.Add(row.Select(d => d.Trim()).ToArray());
          }
      }
      
      // Paging goes on only with a non-empty endCursor that differs from the one just sent. A
      // reply that repeats its cursor therefore ends the import instead of refetching the same
      // page forever.
      if ((json?.data?.clients?.pageInfo != null)
      && json.data.clients.pageInfo.hasNextPage
      && (!string.IsNullOrEmpty(json.data.clients.pageInfo.endCursor))
      && (json.data.clients.pageInfo.endCursor != mClientCursor))
            mClientCursor = json.data.clients.pageInfo.endCursor;
      else
            mClientsDone = true;
    }

    /// <summary>
    /// Declares the eleven columns in the order AddDatasourceRowsClients fills them; reordering one
    /// without the other puts values into the wrong fields.
    /// </summary>
    protected override void CreateDatasourceFields()
    {
      /* Phone */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Phone",
        FieldLabel = "Phone",
        FieldType = TDatasourceFieldTypeEnum.dftTelephoneClean,
        Disabled = false
      });

      /* ID */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "ID",
        FieldLabel = "ID",
        FieldType = TDatasourceFieldTypeEnum.dftString,
        Disabled = false
      });

      /* Type */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Type",
        FieldLabel = "Type",
        FieldType = TDatasourceFieldTypeEnum.dftString,
        Disabled = false
      });

      /* DisplayName */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "DisplayName",
        FieldLabel = "DisplayName",
        FieldType = TDatasourceFieldTypeEnum.dftContactName,
        Disabled = false
      });

      /* Organization */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Organization",
        FieldLabel = "Organization",
        FieldType = TDatasourceFieldTypeEnum.dftCompanyName,
        Disabled = false
      });

      /* Address */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Address",
        FieldLabel = "Address",
        FieldType = TDatasourceFieldTypeEnum.dftAddress,
        Disabled = false
      });
      /* PostalCode */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "PostalCode",
        FieldLabel = "PostalCode",
        FieldType = TDatasourceFieldTypeEnum.dftString,
        Disabled = false
      });

      /* City */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "City",
        FieldLabel = "City",
        FieldType = TDatasourceFieldTypeEnum.dftLocation,
        Disabled = false
      });

      /* Country */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Country",
        FieldLabel = "Country",
        FieldType = TDatasourceFieldTypeEnum.dftCountry,
        Disabled = false
      });

      /* Email */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "Email",
        FieldLabel = "Email",
        FieldType = TDatasourceFieldTypeEnum.dftEmail,
        Disabled = false
      });

      /* PopUpUri */
      AddDatasourceField(new TDatasourceField()
      {
        Identifier = "PopUpUri",
        FieldLabel = "PopUpUri",
        FieldType = TDatasourceFieldTypeEnum.dftPopUpUrl,
        Disabled = false
      });

    }

    /// <summary>
    /// Trades aRefreshToken for a new token pair and returns the access token. Both tokens are
    /// cleared first. An empty refresh token, an HTTP failure (logged, not thrown) or a reply
    /// lacking a token therefore leaves them empty.
    /// </summary>
    protected override string GetTokens(string aRefreshToken)
    {
      mAccessToken = "";
      mRefreshToken = "";

      if (!string.IsNullOrEmpty(aRefreshToken))
      {
        var data = "grant_type=refresh_token" +
                   "&client_id=" + Uri.EscapeDataString(cClientId) +
                   "&client_secret=" + Uri.EscapeDataString(cClientSecret) +
                   "&refresh_token=" + Uri.EscapeDataString(aRefreshToken) +
                   "&redirect_uri=" + Uri.EscapeDataString("https://auth.bravalor.nl/webapi/oauth2");

        try
        {
          string response;
          HttpPost("https://api.getjobber.com/api/oauth/token", data, "application/x-www-form-urlencoded", System.Text.Encoding.UTF8, null, "application/json", null, 30, out response, 1, 2);
          var responseContent = JsonConvert.DeserializeObject<JobberAPITokenResponse>(response);

          if (responseContent != null)
          {
            mAccessToken = responseContent.access_token ?? "";
            mRefreshToken = responseContent.refresh_token ?? "";
          }

        }
        catch (DatasourceHttpException ex)
        {
          FireLogEvent(TDatasourceLogLevelEnum.dllError, $"Jobber refreshing token failed. Error={ex.ResponseError}");
        }
      }

      return mAccessToken;
    }

    /// <summary>
    /// Rejects settings that fail to parse or lack a refresh token. It passes a serialized copy to
    /// the base and only then blanks AccessToken locally.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      mSettings = JsonConvert.DeserializeObject<JobberSettings>(aJsonDatasourceSettings);
      
      if (mSettings == null)
      {
        throw new ArgumentException("Invalid Jobber Datasource settings");
      }

      if (string.IsNullOrEmpty(mSettings.RefreshToken))
      {
        throw new ArgumentException($"Missing setting refresh token");
      }

      base.InitializeDatasource(JsonConvert.SerializeObject(mSettings), aFullImport);

      mSettings.AccessToken = "";
    }

    protected override string DatasourceCaption()
    {
      return "Jobber";
    }

    /// <summary>
    /// Answers only ActiveSettings, returning the current access token; any other name gets null.
    /// </summary>
    protected override object DatasourceGetInfo(string aInfo)
    {
      FireLogEvent(TDatasourceLogLevelEnum.dllDetailed, $"DatasourceGetInfo (Info={aInfo})");
      if (aInfo == "ActiveSettings")
      {
        var info = new Dictionary<string, object>();
        info["AccessToken"] = mAccessToken;
        return info;
      }
      else
        return null;
    }

    protected override List<string> GetAlwaysEnabledFields()
    {
        return new List<string> { "ID", "Type" };
    }
  }
}
