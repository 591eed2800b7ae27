/*
 * Stand-in for the host program's datasource SDK (the real one can't be had): the base class every
 * plug-in derives from. A host creates a plug-in, sets IntegrationGuid, calls Initialize with the
 * JSON settings, then BeginGetData (which validates the request and declares the fields), then
 * GetData with a fresh list until it returns false, and GetInfo for whatever it wants to show.
 *
 * All web requests go through WebRequest.Create. When the environment variable
 * DATASOURCE_API_REDIRECT holds an address (http://127.0.0.1:PORT), every https: request is sent
 * there instead, with the original host in the Host header; that covers the plug-ins that build
 * their own HttpWebRequest as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace CloudCTI.Datasource2
{
    public abstract class TDatasourceBase
    {
        /// <summary>A web request answered with a status other than 2xx.</summary>
        public class DatasourceHttpException : Exception
        {
            public DatasourceHttpException(HttpStatusCode aResponseCode, string aResponseError, string aResponseBody)
                : base(aResponseError + " Response: " + aResponseBody)
            {
                ResponseCode = aResponseCode;
                ResponseError = aResponseError;
                ResponseBody = aResponseBody;
            }

            public HttpStatusCode ResponseCode { get; }
            public string ResponseError { get; }
            public string ResponseBody { get; }
        }

        /// <summary>Sends https: requests to DATASOURCE_API_REDIRECT when it is set.</summary>
        private class RedirectRequestCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri aUri)
            {
                string vRedirect = Environment.GetEnvironmentVariable("DATASOURCE_API_REDIRECT");
                if (string.IsNullOrEmpty(vRedirect))
                {
                    return WebRequest.CreateDefault(aUri);
                }
                var vRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(new Uri(vRedirect), aUri.PathAndQuery));
                vRequest.Host = aUri.Authority;
                return vRequest;
            }
        }

        static TDatasourceBase()
        {
            WebRequest.RegisterPrefix("https://", new RedirectRequestCreator());
        }

        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();

        /// <summary>Set by the host before Initialize; empty means a preview rather than an import.</summary>
        public string IntegrationGuid { get; set; } = "";

        /// <summary>Raised by a plug-in whose import failed.</summary>
        public bool Failed { get; set; }

        /// <summary>The settings the datasource was initialised with.</summary>
        public string DatasourceSettings { get; private set; }

        public bool FullImport { get; private set; }

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        public event Action<TDatasourceStatusEnum, int, int?> ProgressInfoEvent;

        /// <summary>All declared fields, in declaration order.</summary>
        public IEnumerable<TDatasourceField> DatasourceFields => mFields;

        public string Caption => DatasourceCaption();

        public List<string> AlwaysEnabledFields => GetAlwaysEnabledFields();

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        /// <summary>
        /// Validates the request and, when it is accepted, declares the fields; false means the
        /// datasource has no data to give for it.
        /// </summary>
        public bool BeginGetData(TDatasourceDataRequest aRequest)
        {
            if (!ValidateGetDataRequest(aRequest))
            {
                return false;
            }
            mFields.Clear();
            CreateDatasourceFields();
            return true;
        }

        /// <summary>Adds the next rows to aList; true while more rows follow.</summary>
        public bool GetData(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRows(ref aIndex, aRequestSize, aTotal, aList);
        }

        public object GetInfo(string aInfo)
        {
            return DatasourceGetInfo(aInfo);
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            DatasourceSettings = aJsonDatasourceSettings;
            FullImport = aFullImport;
        }

        protected virtual bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            return true;
        }

        protected virtual List<string> GetAlwaysEnabledFields()
        {
            return new List<string>();
        }

        protected virtual string DatasourceCaption()
        {
            return GetType().Name;
        }

        protected virtual object DatasourceGetInfo(string aInfo)
        {
            return null;
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected abstract void CreateDatasourceFields();

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aText)
        {
            LogEvent?.Invoke(aLevel, aText);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aFound, int? aTotal)
        {
            ProgressInfoEvent?.Invoke(aStatus, aFound, aTotal);
        }

        /// <summary>Logs aText at error level and throws it as a plain Exception.</summary>
        protected void LogErrorAndThrow(string aText)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Error, aText);
            throw new Exception(aText);
        }

        /// <summary>
        /// GET aUrl; the body of a 2xx reply comes back in aResponse. A 429 is tried again up to
        /// aRetries times, aRetryDelay seconds apart. aTimeout is in seconds.
        /// </summary>
        protected void HttpGet(string aUrl, HttpClientHandler aHandler, string aAccept, Dictionary<string, string> aHeaders, int aTimeout, out string aResponse, int aRetries = 0, int aRetryDelay = 0)
        {
            aResponse = HttpSend("GET", aUrl, null, null, null, aAccept, aHeaders, aTimeout, aRetries, aRetryDelay);
        }

        /// <summary>POST aContent to aUrl, as HttpGet.</summary>
        protected void HttpPost(string aUrl, string aContent, string aContentType, Encoding aEncoding, HttpClientHandler aHandler, string aAccept, Dictionary<string, string> aHeaders, int aTimeout, out string aResponse, int aRetries = 0, int aRetryDelay = 0)
        {
            aResponse = HttpSend("POST", aUrl, aContent, aContentType, aEncoding, aAccept, aHeaders, aTimeout, aRetries, aRetryDelay);
        }

        /// <summary>The same POST for callers that pass the result by ref.</summary>
        protected void HttpPost(string aUrl, string aContent, string aContentType, Encoding aEncoding, HttpMessageHandler aHandler, string aAccept, Dictionary<string, string> aHeaders, int aTimeout, ref string aResponse, int aRetries = 0, int aRetryDelay = 0)
        {
            aResponse = HttpSend("POST", aUrl, aContent, aContentType, aEncoding, aAccept, aHeaders, aTimeout, aRetries, aRetryDelay);
        }

        private string HttpSend(string aMethod, string aUrl, string aContent, string aContentType, Encoding aEncoding, string aAccept, Dictionary<string, string> aHeaders, int aTimeout, int aRetries, int aRetryDelay)
        {
            for (int vTry = 0; ; vTry++)
            {
                var vRequest = (HttpWebRequest)WebRequest.Create(aUrl);
                vRequest.Method = aMethod;
                vRequest.Timeout = aTimeout * 1000;
                vRequest.Accept = aAccept;
                foreach (var vHeader in aHeaders ?? new Dictionary<string, string>())
                {
                    vRequest.Headers[vHeader.Key] = vHeader.Value;
                }
                if (aContent != null)
                {
                    byte[] vBytes = (aEncoding ?? Encoding.UTF8).GetBytes(aContent);
                    vRequest.ContentType = aContentType;
                    vRequest.ContentLength = vBytes.Length;
                    using (var vStream = vRequest.GetRequestStream())
                    {
                        vStream.Write(vBytes, 0, vBytes.Length);
                    }
                }
                try
                {
                    using (var vResponse = vRequest.GetResponse())
                    {
                        return ReadBody(vResponse);
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse vResponse)
                {
                    string vBody = ReadBody(vResponse);
                    if (vResponse.StatusCode == (HttpStatusCode)429 && vTry < aRetries)
                    {
                        Thread.Sleep(aRetryDelay * 1000);
                        continue;
                    }
                    throw new DatasourceHttpException(vResponse.StatusCode, e.Message, vBody);
                }
            }
        }

        private static string ReadBody(WebResponse aResponse)
        {
            using (aResponse)
            using (var vReader = new StreamReader(aResponse.GetResponseStream()))
            {
                return vReader.ReadToEnd();
            }
        }

        /// <summary>True when aException is a 401 reply; its body goes to aResponse.</summary>
        protected bool HttpResponseUnauthorized(WebException aException, ref string aResponse)
        {
            if (aException.Response is HttpWebResponse vResponse && vResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                aResponse = ReadBody(vResponse);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends aRequest and never throws: true for a 2xx reply, whose body goes to aBody. A reply
        /// whose status is in aRetryCodes (or a timeout, with aRetryOnTimeout) is sent again, as a
        /// rebuilt request, after each delay of aDelays in milliseconds. On failure aCode holds the
        /// status (null when no reply came) and aStatus the transport status; with aLogFailure the
        /// failure is logged.
        /// </summary>
        protected bool PerformHttpRequest(HttpWebRequest aRequest, HttpStatusCode[] aRetryCodes, bool aLogFailure, bool aRetryOnTimeout, int[] aDelays,
            ref WebExceptionStatus aStatus, ref HttpStatusCode? aCode, ref string aBody)
        {
            for (int vTry = 0; ; vTry++)
            {
                try
                {
                    // .NET sends a POST without a body with Content-Length 0; Mono sends none, which servers refuse (411).
                    if (aRequest.Method == "POST" && aRequest.ContentLength < 0)
                    {
                        aRequest.ContentLength = 0;
                    }
                    using (var vResponse = (HttpWebResponse)aRequest.GetResponse())
                    {
                        aStatus = WebExceptionStatus.Success;
                        aCode = vResponse.StatusCode;
                        aBody = ReadBody(vResponse);
                        return true;
                    }
                }
                catch (WebException e)
                {
                    aStatus = e.Status;
                    aCode = (e.Response as HttpWebResponse)?.StatusCode;
                    aBody = e.Response == null ? null : ReadBody(e.Response);
                }
                catch (Exception e)
                {
                    aStatus = WebExceptionStatus.UnknownError;
                    aCode = null;
                    aBody = e.Message;
                }

                bool vRetry = (aCode.HasValue && aRetryCodes.Contains(aCode.Value)) || (aRetryOnTimeout && aStatus == WebExceptionStatus.Timeout);
                if (!vRetry || vTry >= aDelays.Length)
                {
                    if (aLogFailure)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Error, "Request " + aRequest.Method + " " + aRequest.Address + " failed. Status=" + aStatus + " Code=" + aCode + " Response=" + aBody);
                    }
                    return false;
                }
                Thread.Sleep(aDelays[vTry]);
                aRequest = RebuildRequest(aRequest);
            }
        }

        /// <summary>A request can be sent once only, so a retry sends a copy.</summary>
        private static HttpWebRequest RebuildRequest(HttpWebRequest aRequest)
        {
            var vCopy = (HttpWebRequest)WebRequest.CreateDefault(aRequest.RequestUri);
            vCopy.Host = aRequest.Host;
            vCopy.Method = aRequest.Method;
            vCopy.Timeout = aRequest.Timeout;
            vCopy.Accept = aRequest.Accept;
            vCopy.ContentType = aRequest.ContentType;
            foreach (string vName in aRequest.Headers)
            {
                if (!WebHeaderCollection.IsRestricted(vName))
                {
                    vCopy.Headers[vName] = aRequest.Headers[vName];
                }
            }
            return vCopy;
        }
    }
}
