using System;
using System.IO;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Driver;
using Mivotor.Chromeleon.HostStub;

namespace Tests
{
    /// <summary>
    /// The host's part, as the host program does it: the stand-in DDK and the V2 driver on the
    /// sample config (or a changed copy of it), connected in simulation mode.
    /// </summary>
    public sealed class V2Session : IDisposable
    {
        public static readonly string SampleConfig = File.ReadAllText(V1Session.RepoFile("src/CommonV2/Driver/config.xml"));

        public V2Session(string configXml = null)
        {
            Ddk = new Ddk();
            Driver = new IcDriverV2(Ddk, configXml ?? SampleConfig);
            Driver.Connect();
        }

        public Ddk Ddk { get; }

        public IcDriverV2 Driver { get; }

        public T Find<T>(string path) where T : class
        {
            return Ddk.Find(path) as T ?? throw new ArgumentException("no symbol " + path);
        }

        public void Dispose()
        {
            Driver.Disconnect();
        }
    }
}
