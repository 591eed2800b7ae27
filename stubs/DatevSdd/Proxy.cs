/*
 * Stand-in for DATEV's data service SDK (the real one can't be had): the proxy to the data service,
 * one instance per process. Disposing it releases nothing, so Proxy.Instance stays usable after
 * Dispose. Its helper and handler read the folder DATEV_SDD_DATA names (see ClientInterfaces.cs).
 */
using System;
using Datev.Sdd.Data.ClientInterfaces;

namespace Datev.Sdd.Data.ClientPlugIn
{
    public class Proxy : IDisposable
    {
        private static readonly DataFolder cDataFolder = new DataFolder();

        public static Proxy Instance { get; } = new Proxy();

        public IRequestHelper RequestHelper => cDataFolder;

        public IRequestHandler RequestHandler => cDataFolder;

        public void Dispose()
        {
        }
    }
}
