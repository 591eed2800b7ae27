// What the tests share: the fake web APIs started in-process, and plug-in runs through the example host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebApis;
using Xunit;

// The tests share process-wide settings (DATASOURCE_API_REDIRECT and the like), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The fake web APIs on a free port, with DATASOURCE_API_REDIRECT pointing at them.</summary>
    public sealed class FakeApi : IDisposable
    {
        private readonly FakeApiServer mServer;

        public FakeApi(object aData)
        {
            var vProbe = new TcpListener(IPAddress.Loopback, 0);
            vProbe.Start();
            int vPort = ((IPEndPoint)vProbe.LocalEndpoint).Port;
            vProbe.Stop();
            mServer = new FakeApiServer(vPort, JObject.FromObject(aData));
            Url = "http://127.0.0.1:" + vPort;
            Environment.SetEnvironmentVariable("DATASOURCE_API_REDIRECT", Url);
        }

        public string Url { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DATASOURCE_API_REDIRECT", null);
            mServer.Dispose();
        }
    }

    /// <summary>One run of the example host, as a user starts it.</summary>
    public class HostRun
    {
        public HostRun(string aPlugin, object aSettings, params string[] aOptions)
        {
            string vSettings = Path.GetTempFileName();
            File.WriteAllText(vSettings, aSettings as string ?? JsonConvert.SerializeObject(aSettings));
            var vOut = new StringWriter();
            var vErr = new StringWriter();
            ExitCode = Example.Program.Run(new[] { aPlugin, vSettings }.Concat(aOptions).ToArray(), vOut, vErr);
            File.Delete(vSettings);
            Lines = vOut.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
            Errors = vErr.ToString();
        }

        public int ExitCode { get; }
        public List<string[]> Lines { get; }
        public string Errors { get; }

        public List<string> Fields => Lines.Where(l => l[0] == "Field").Select(l => l[1]).ToList();

        public List<string> FieldTypes => Lines.Where(l => l[0] == "Field").Select(l => l[3]).ToList();

        public List<string[]> Rows => Lines.Where(l => l[0] == "Row").Select(l => l.Skip(1).ToArray()).ToList();

        public JToken Info(string aKey) => JToken.Parse(Lines.Single(l => l[0] == "Info" && l[1] == aKey)[2]);

        /// <summary>The row values under their field identifiers.</summary>
        public List<Dictionary<string, string>> Records => Rows.Select(r => Fields.Zip(r, (f, v) => new { f, v }).ToDictionary(p => p.f, p => p.v)).ToList();

        /// <summary>Asserts that the run failed with aMessage.</summary>
        public void AssertError(string aMessage)
        {
            Assert.Equal(1, ExitCode);
            Assert.Contains("Error: " + aMessage, Errors);
        }
    }
}
