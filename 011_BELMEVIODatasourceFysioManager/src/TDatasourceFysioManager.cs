/*
 * Pulls a phone-list export from a remote REST API and turns it into datasource rows, one per
 * distinct phone number of each patient. InitializeDatasource runs first: it reads the JSON
 * settings, normalizes the domain used for the screen-pop links, and calls GetAccessToken, which
 * trades the username and password for a bearer token through a client-credentials request.
 * AddDatasourceRows then downloads the export with that token, skips the heading line, splits
 * every other line with GetDelimitedDataFromLine and emits five-column records in the order
 * CreateDatasourceFields declares. Web errors in both requests are logged with the server's
 * response body before being rethrown or replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using CloudCTI;
using CloudCTI.Datasource2;

namespace BELMEVIODatasourceFysioManager
{
    /// <summary>
    /// The three fields below are filled during initialization and read while rows are added, so
    /// the base class must call InitializeDatasource before AddDatasourceRows.
    /// </summary>
    public class TDatasourceFysioManager : TDatasourceBase
    {

        /// <summary>
        /// Base address for both the token request and the export download; it does not come from
        /// the settings.
        /// </summary>
        private string cApiDomain = "https://api.fysiomanager.nl";
        /// <summary>
        /// Set from the Domain setting in InitializeDatasource and used as the prefix of both popup
        /// links; until then it is empty and the links would have no host.
        /// </summary>
        private string mScreenpopDomain = "";

        /// <summary>
        /// GetAccessToken reads Username and Password from here, so it must not run before
        /// InitializeDatasource assigns this.
        /// </summary>
        private TFysioManagerDatasourceSettings mSettings;

        /// <summary>
        /// Set by GetAccessToken; stays empty if the token reply deserializes to null, which
        /// InitializeDatasource rejects.
        /// </summary>
        private string mAccessToken = "";

        /// <summary>
        /// Downloads the whole export in one request and appends records to aList. When
        /// aRequestSize is 100 or less it stops as soon as aList holds that many records and
        /// returns without touching aIndex. Otherwise every line is read and aIndex is set to the
        /// number of data lines seen, including lines that produced no record. Both normal exits
        /// return false.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            HttpWebRequest lRequest = (HttpWebRequest) WebRequest.Create(cApiDomain + "/export/download/v1/latest?export_name=telefoonlijst");

            lRequest.Method = "GET";              //Request method
            // Sixty seconds, longer than the token call, because the full export arrives in one
            // response.
            lRequest.Timeout = 60000;

            // The token comes from GetAccessToken during initialization.
            lRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
            // The first non-empty line holds column headings and is skipped.
            bool lHeaderLine = true;
            // Counts non-empty lines after the heading, whether or not they yield a record.
            int lIndex = 0;

            try
            {
                using (HttpWebResponse lResult = (HttpWebResponse) lRequest.GetResponse())
                {
                    using (StreamReader lReader = new StreamReader(lResult.GetResponseStream()))
                    {
                        string lText = lReader.ReadToEnd();
                        // Splitting on CR and LF separately makes each CRLF pair leave an empty
                        // entry between them; those, like blank lines, are dropped by the empty
                        // check below.
                        string[] lLines = lText.Split(new char[] { '\r', '\n' });

                        foreach (string lLine in lLines)
                        {
                            string lLineText = lLine.Trim();

                            if (!string.IsNullOrEmpty(lLineText))
                            {
                                if (!lHeaderLine)
                                {
                                    lIndex++;

                                    // A malformed line comes back as an empty array and so fails
                                    // the six-column check.
                                    string[] lData = GetDelimitedDataFromLine(lLineText);

                                    // Expected columns are a name, four phone numbers and the
                                    // linking identifier; lines with any other count are ignored.
                                    if ((lData.Length == 6))
                                    {
                                        //Get linking identifier and make sure that it's not empty
                                        string lScreenpopIdentifier = lData[5];

                                        //"naam","telefoonnummer een","telefoonnummer twee","telefoonnummer drie","telefoonnummer vier","identifier"
                                        HashSet<string> lPhones = new HashSet<string>();

                                        // The set drops repeated numbers, so a patient listing the
                                        // same number twice yields one record for it; empty
                                        // columns are skipped.
                                        if (!string.IsNullOrEmpty(lData[1]))
                                            lPhones.Add(lData[1]);

                                        if (!string.IsNullOrEmpty(lData[2]))
                                            lPhones.Add(lData[2]);

                                        if (!string.IsNullOrEmpty(lData[3]))
                                            lPhones.Add(lData[3]);

                                        if (!string.IsNullOrEmpty(lData[4]))
                                            lPhones.Add(lData[4]);


                                        //Only add datasource items if we have a ScreenpopIdentifier
                                        if ((!String.IsNullOrEmpty(lScreenpopIdentifier)) && (lPhones.Count > 0))
                                        {
                                            string lName = lData[0];

                                            // Both links combine the normalized domain with the
                                            // identifier; for identifier 42 the paths end in
                                            // patient-kaart/l/42 and patient-agenda/l/42.
                                            string lPopUpUri = mScreenpopDomain + "/app/redirect/patient-kaart/l/" + lScreenpopIdentifier;
                                            string lPopUpUriAgenda = mScreenpopDomain + "/app/redirect/patient-agenda/l/" + lScreenpopIdentifier;


                                            // One record per distinct number, each repeating the
                                            // same name, identifier and links.
                                            foreach (string lPhone in lPhones)
                                            {

                                                //Add to list
                                                List<string> lRecord = new List<string>()
                                                {
                                                    lPhone,
                                                    lName,
                                                    lPopUpUri,     //Link to overview patient (to view call history)
                                                    lScreenpopIdentifier,
                                                    lPopUpUriAgenda //Link to agenda for patient
                                                };

                                                // Column order must match the field order in
                                                // CreateDatasourceFields: Phone, DisplayName,
                                                // PopUpUri, Identifier, PopUpUriAgenda.
                                                aList.Add(lRecord.Select(d => d.Trim()).ToArray());

                                                // Early stop applies only to small requests, and
                                                // aList.Count includes records already in the list
                                                // before this call. With aRequestSize 10 the method
                                                // returns once the list reaches 10, even between two
                                                // numbers of one patient; a size of 500 reads the
                                                // whole export regardless.
                                                if ((aRequestSize <= 100) && (aList.Count >= aRequestSize))
                                                {
                                                    return false;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    //Skip the first line since it's a description line
                                    lHeaderLine = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException lEx)
            {
                // ProtocolError means the server answered with a non-success status, so a response
                // with a body can be logged.
                if (lEx.Status == WebExceptionStatus.ProtocolError)
                {
                   HttpWebResponse lResponse = lEx.Response as HttpWebResponse;

                    if (lResponse != null)
                    {
                        //Get information about the exception
                        string lInfo = "";

                        // The error body is read into the log before deciding what to throw.
                        using (StreamReader lHttpReader = new StreamReader(lResponse.GetResponseStream()))
                        {
                            lInfo = lHttpReader.ReadToEnd();
                        }

                        FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager AddDatasourceRows() raised webexception[ " + lResponse.StatusCode.ToString() + ":" + lEx.Message + "]" + lInfo + ".");

                        // 401 and 403 become new exceptions with readable messages, replacing the
                        // WebException; any other status rethrows it unchanged.
                        switch (lResponse.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:

                                //Invalid access token
                                throw new Exception("The retrieved access token was invalid");

                            case HttpStatusCode.Forbidden:

                                //We don't have acces to the application
                                throw new Exception("You do not have access to the application export data");

                            default:
                                throw;
                        }
                    }
                    else
                    {
                        // A protocol error without an HTTP response is logged without a body and
                        // rethrown.
                        FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager AddDatasourceRows() raised webexception: " + lEx.Message);
                        throw;
                    }
                }
                else
                {
                    // Timeouts, connection and name-resolution failures land here and are logged
                    // and rethrown unchanged.
                    FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager AddDatasourceRows() raised exception: " + lEx.Message);
                    throw;
                }
            }

            // Only reached after every line of the export was processed.
            aIndex = lIndex;

            return false;
        }

        /// <summary>
        /// Declares the five columns in the order AddDatasourceRows fills each record; changing one
        /// side requires changing the other.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftTelephone, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dsftString, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftHyperlink, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.dsftInteger, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUriAgenda", FieldLabel = "PopUpUriAgenda", FieldType = TDatasourceFieldTypeEnum.dsftHyperlink, Disabled = false });
        }
        /// <summary>
        /// Splits one comma-separated line, honouring double quotes, with three states: plain,
        /// inside quotes, and just after a closing quote. A doubled quote inside a quoted value
        /// yields one quote; after a closing quote, any character other than a comma or quote
        /// rejects the line with an empty array. For example "a ""b""",c gives the two values a "b"
        /// and c. Values are trimmed, and an empty line gives one empty value.
        /// </summary>
        protected string[] GetDelimitedDataFromLine(string aLine)
        {
            try
            {
                // Line breaks are stripped here as well, so the method does not depend on the
                // caller having split on them.
                string lText = aLine.Replace("\r", "").Replace("\n", "");

                List<string> lResult = new List<string>();
                string lValue = "";
                bool lQuoted = false;
                bool lAfterQuote = false;

                //Loop through the characters of the line
                foreach (char lChar in lText)
                {
                    // Just after a closing quote, only a comma or a second quote may follow.
                    if (lAfterQuote)
                    {
                        //Check the delimiter
                        if (lChar == ',')
                        {
                            lAfterQuote = false;
                            lResult.Add(lValue);
                            lValue = "";
                        }
                        else if (lChar == '"')
                        {
                            //A doubled quote inside quotes stands for one quote
                            lValue = lValue + lChar.ToString();
                            // The second quote of a pair returns to the quoted state, so the value
                            // continues.
                            lAfterQuote = false;
                            lQuoted = true;
                        }
                        else
                        {
                            //We have a problem, don't import the line
                            return new string[0];
                        }
                    }
                    else
                    {
                        // Inside quotes, commas are kept as part of the value.
                        if (lQuoted)
                        {
                            //Check unquoted
                            if (lChar == '"')
                            {
                                lQuoted = false;
                                lAfterQuote = true;
                            }
                            else
                            {
                                //Add the char and move on
                                lValue = lValue + lChar.ToString();
                            }
                        }
                        else
                        {
                            //Check for quote
                            if (lChar == '"')
                            {
                                // A quote in an unquoted value opens quoting even mid-value, so
                                // ab"c" reads as abc.
                                lQuoted = true;
                            }
                            else
                            {
                                // An unquoted comma ends the current value, and consecutive commas
                                // produce empty values.
                                if (lChar == ',')
                                {
                                    lResult.Add(lValue);
                                    lValue = "";
                                }
                                else
                                {
                                    //Add the char
                                    lValue = lValue + lChar.ToString();
                                }
                            }
                        }
                    }
                }

                // The last value has no trailing comma, so it is added after the loop; an unclosed
                // quote still adds whatever was collected.
                lResult.Add(lValue);
                return lResult.Select(d => d.Trim()).ToArray();
            }
            catch (Exception lEx)
            {
                // Any failure is logged and turned into an empty array, which the row loop treats
                // as an unusable line.
                FireLogEvent(TDatasourceLogLevelEnum.rdllCritical, "Exception in GetDelimitedDataFromLine() Line=\"" + aLine + "\" Error=" + lEx.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Sets the settings, the link domain and the access token that AddDatasourceRows depends
        /// on. A missing username, password or domain throws, as does an empty token.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base class receives the settings before this class validates them.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            //Convert the settings to our connection settings

            mSettings = JsonConvert.DeserializeObject<TFysioManagerDatasourceSettings>(aJsonDatasourceSettings);

            // DeserializeObject returns null for input such as the JSON literal null.
            if ((mSettings == null))
            {
                throw new ArgumentException("Invalid Lime settings.");
            }


            //Check if all required settings are supplied
            if (string.IsNullOrEmpty(mSettings.Username))
            {
                throw new Exception("No username found");
            }

            if (string.IsNullOrEmpty(mSettings.Password))
            {
                throw new Exception("No password found");
            }

            if (string.IsNullOrEmpty(mSettings.Domain))
            {
                throw new Exception("No domain found");
            }

            mScreenpopDomain = mSettings.Domain.TrimEnd('/');

            string lPreHttpsText = mScreenpopDomain.StartsWith("https://") ? "" : "https://";
            string lPostFmText = mScreenpopDomain.EndsWith(".fysiomanager.nl") ? "" : ".fysiomanager.nl";

            mScreenpopDomain = lPreHttpsText + mScreenpopDomain + lPostFmText;

            // A failing request throws from GetAccessToken; a reply without a usable token leaves
            // mAccessToken empty and is caught by the check below.
            GetAccessToken();

            if (string.IsNullOrEmpty(mAccessToken))
            {
                throw new Exception("Failed to retrieve access token");
            }

        }

        /// <summary>
        /// Requests a client-credentials token, sending Username and Password from mSettings as
        /// Basic credentials, and stores access_token in mAccessToken. Expiry and refresh token are
        /// not kept, so each initialization fetches a new token.
        /// </summary>
        protected void GetAccessToken()
        {
            //Get an access token using client credentials
            //Request header("Authorization:Basic + (Client Id : Client Secret)")
            //Request body		{"grant_type" : "client_credentials","scope" : "fm_export"}

            HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(cApiDomain + "/oauth/v2/token");

            lRequest.Accept = "application/json";
            lRequest.Method = "POST";
            // Ten seconds, shorter than the export download.
            lRequest.Timeout = 10000;
            // Credentials are joined as user:password and Base64-encoded for the Basic scheme.
            byte[] lAuth = Encoding.ASCII.GetBytes(mSettings.Username + ":" + mSettings.Password);

            lRequest.Headers["Authorization"] = "Basic " + Convert.ToBase64String(lAuth);

            string lData = "{\"grant_type\":\"client_credentials\",\"scope\":\"fm_export\"}";
            byte[] lDataAsBytes = System.Text.Encoding.UTF8.GetBytes(lData);

            // ContentLength is the byte count of the UTF-8 body and is set before the body is
            // written.
            lRequest.ContentLength = lDataAsBytes.Length;

            // Sending the body happens outside the try below, so failures while writing it reach
            // the caller without being logged.
            using (System.IO.Stream lStreamWriter = lRequest.GetRequestStream())
            {
                lStreamWriter.Write(lDataAsBytes, 0, lDataAsBytes.Length);
                lStreamWriter.Close();
            }

            try
            {
                using (HttpWebResponse lResult = (HttpWebResponse)lRequest.GetResponse())
                {
                    using (StreamReader lReader = new StreamReader(lResult.GetResponseStream()))
                    {
                        string lText = lReader.ReadToEnd();
                        FysioManagerAccessTokenResponse lResponse = JsonConvert.DeserializeObject<FysioManagerAccessTokenResponse>(lText);

                        // A reply that deserializes to null leaves mAccessToken unchanged.
                        if (lResponse != null)
                        {
                            mAccessToken = lResponse.access_token;
                        }

                    }
                }
            }
            catch (WebException lEx)
            {
                if (lEx.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse lResponse = lEx.Response as HttpWebResponse;

                    if (lResponse != null)
                    {
                        //Get information about the exception
                        string lInfo = "";

                        using (StreamReader lHttpReader = new StreamReader(lResponse.GetResponseStream()))
                        {
                            lInfo = lHttpReader.ReadToEnd();
                        }

                        FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager GetAccessToken() raised webexception[ " + lResponse.StatusCode.ToString() + ":" + lEx.Message + "]" + lInfo + ".");

                        // Only 401 is mapped, to an invalid-credentials message; other statuses
                        // rethrow the original exception.
                        switch (lResponse.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:

                                //Invalid credentials
                                throw new Exception("Invalid username or password");

                            default:
                                throw;
                        }
                    }
                    else
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager GetAccessToken() raised webexception: " + lEx.Message);
                        throw;
                    }
                }
                else
                {
                    FireLogEvent(TDatasourceLogLevelEnum.rdllError, "FysioManager GetAccessToken() raised exception: " + lEx.Message);
                    throw;
                }
            }
        }
    }
}
