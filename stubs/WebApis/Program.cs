/*
 * Stand-in for the outside web APIs that the plug-ins call: one HTTP server on this machine whose
 * replies are computed from a JSON data file. Start it, then point the plug-ins at it with
 * DATASOURCE_API_REDIRECT=http://127.0.0.1:PORT.
 *   mono WebApis.exe --port 5080 --data sample-data.json
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            int vPort = 5080;
            string vData = "sample-data.json";
            for (int i = 0; i + 1 < aArgs.Length; i += 2)
            {
                if (aArgs[i] == "--port") vPort = int.Parse(aArgs[i + 1]);
                else if (aArgs[i] == "--data") vData = aArgs[i + 1];
                else
                {
                    Console.Error.WriteLine("Usage: WebApis.exe [--port PORT] [--data FILE]");
                    return 2;
                }
            }

            using (var vServer = new FakeApiServer(vPort, JObject.Parse(File.ReadAllText(vData))))
            {
                Console.WriteLine("Serving " + vData + " on http://127.0.0.1:" + vPort + "/ (Ctrl+C stops)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
