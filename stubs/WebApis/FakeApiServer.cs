/*
 * Stand-in for the outside web APIs: the HTTP server and what every fake service shares. Each
 * ApiService subclass is one outside service; the server offers each request to every service in
 * turn. A service knows its requests by the host the plug-in names (which DATASOURCE_API_REDIRECT
 * keeps in the Host header) or, where the plug-in takes its domain from the settings, by path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class FakeApiServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly List<ApiService> mServices;

        public FakeApiServer(int aPort, JObject aData)
        {
            Port = aPort;
            mServices = typeof(ApiService).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(ApiService)) && !t.IsAbstract)
                .Select(t => (ApiService)Activator.CreateInstance(t))
                .ToList();
            foreach (var vService in mServices)
            {
                vService.Data = aData;
            }
            // Any host name is taken, since the requests keep the host the plug-in named.
            mListener.Prefixes.Add("http://*:" + aPort + "/");
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext vContext;
                try
                {
                    vContext = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var vRequest = new ApiRequest(vContext, Port);
                try
                {
                    lock (mServices)
                    {
                        if (!mServices.Any(s => s.Serve(vRequest)))
                        {
                            vRequest.Reply(404, new JObject { ["error"] = "No fake service answers " + vRequest.Method + " " + vRequest.Host + vRequest.Path });
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        vRequest.Reply(500, new JObject { ["error"] = e.ToString() });
                    }
                    catch (Exception)
                    {
                        // The request was answered already (by the listener itself); the server goes on.
                    }
                }
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }

    /// <summary>One request, read whole, and the means to answer it.</summary>
    public class ApiRequest
    {
        private readonly HttpListenerContext mContext;

        public ApiRequest(HttpListenerContext aContext, int aPort)
        {
            mContext = aContext;
            var vRequest = aContext.Request;
            HostHeader = vRequest.Headers["Host"] ?? "";
            Host = HostHeader.Split(':')[0].ToLowerInvariant();
            // A request that kept another host than this server's came through the https redirect.
            bool vLocal = HostHeader == "127.0.0.1:" + aPort || HostHeader == "localhost:" + aPort;
            Origin = (vLocal ? "http://" : "https://") + HostHeader;
            Method = vRequest.HttpMethod;
            string vRaw = vRequest.RawUrl;
            int vQuery = vRaw.IndexOf('?');
            Path = HttpUtility.UrlDecode(vQuery < 0 ? vRaw : vRaw.Substring(0, vQuery));
            Query = HttpUtility.ParseQueryString(vQuery < 0 ? "" : vRaw.Substring(vQuery + 1));
            Headers = vRequest.Headers;
            using (var vReader = new StreamReader(vRequest.InputStream, Encoding.UTF8))
            {
                Body = vReader.ReadToEnd();
            }
        }

        /// <summary>The host the plug-in named, lower case, without port.</summary>
        public string Host { get; }
        public string HostHeader { get; }
        /// <summary>Scheme and host the plug-in used, for links it must follow back here.</summary>
        public string Origin { get; }
        public string Method { get; }
        public string Path { get; }
        public NameValueCollection Query { get; }
        public NameValueCollection Headers { get; }
        public string Body { get; }

        public JObject JsonBody => JObject.Parse(Body);

        public NameValueCollection FormBody => HttpUtility.ParseQueryString(Body);

        /// <summary>The token of an "Authorization: Bearer" header, or null.</summary>
        public string BearerToken
        {
            get
            {
                string vAuth = Headers["Authorization"] ?? "";
                return vAuth.StartsWith("Bearer ") ? vAuth.Substring(7) : null;
            }
        }

        /// <summary>User and password of an "Authorization: Basic" header, or nulls.</summary>
        public string[] BasicCredentials
        {
            get
            {
                string vAuth = Headers["Authorization"] ?? "";
                if (!vAuth.StartsWith("Basic ")) return new string[2];
                string vPair = Encoding.UTF8.GetString(Convert.FromBase64String(vAuth.Substring(6)));
                int vColon = vPair.IndexOf(':');
                return vColon < 0 ? new[] { vPair, null } : new[] { vPair.Substring(0, vColon), vPair.Substring(vColon + 1) };
            }
        }

        public bool Is(string aMethod, string aPath)
        {
            return Method == aMethod && Path == aPath;
        }

        public void Reply(int aStatus, JToken aJson)
        {
            Reply(aStatus, aJson.ToString(Formatting.None), "application/json");
        }

        public void Reply(int aStatus, string aText, string aContentType)
        {
            var vResponse = mContext.Response;
            byte[] vBytes = Encoding.UTF8.GetBytes(aText);
            vResponse.StatusCode = aStatus;
            vResponse.ContentType = aContentType + "; charset=utf-8";
            vResponse.ContentLength64 = vBytes.Length;
            vResponse.OutputStream.Write(vBytes, 0, vBytes.Length);
            vResponse.Close();
        }
    }

    /// <summary>One outside service, computed from its part of the data file.</summary>
    public abstract class ApiService
    {
        public JObject Data { get; set; }

        /// <summary>Answers aRequest and returns true when it is this service's.</summary>
        public abstract bool Serve(ApiRequest aRequest);

        /// <summary>Items [aOffset, aOffset + aLimit) of aItems.</summary>
        protected static JArray Page(IEnumerable<JToken> aItems, int aOffset, int aLimit)
        {
            return new JArray(aItems.Skip(aOffset).Take(aLimit));
        }
    }

    /// <summary>
    /// OAuth tokens of one service. The refresh tokens of the data file stay valid; each refresh
    /// issues a new access token and a new refresh token, which are valid from then on too.
    /// </summary>
    public class OAuthTokens
    {
        private readonly HashSet<string> mRefreshTokens = new HashSet<string>();
        private readonly HashSet<string> mAccessTokens = new HashSet<string>();
        private readonly string mPrefix;
        private int mIssued;

        public OAuthTokens(string aPrefix, JToken aServiceData)
        {
            mPrefix = aPrefix;
            foreach (var vToken in aServiceData?["refresh_tokens"] ?? new JArray())
            {
                mRefreshTokens.Add((string)vToken);
            }
        }

        public int ExpiresIn { get; } = 3600;

        /// <summary>New access and refresh tokens for a known refresh token; null for an unknown one.</summary>
        public string[] Refresh(string aRefreshToken)
        {
            if (aRefreshToken == null || !mRefreshTokens.Contains(aRefreshToken))
            {
                return null;
            }
            return Issue();
        }

        /// <summary>New access and refresh tokens.</summary>
        public string[] Issue()
        {
            mIssued++;
            string vAccess = mPrefix + "-access-" + mIssued;
            string vRefresh = mPrefix + "-refresh-" + mIssued;
            mAccessTokens.Add(vAccess);
            mRefreshTokens.Add(vRefresh);
            return new[] { vAccess, vRefresh };
        }

        public bool IsValid(string aAccessToken)
        {
            return aAccessToken != null && mAccessTokens.Contains(aAccessToken);
        }
    }
}
