using System;
using System.IO;
using Mivotor.Chromeleon.DDK.IC.Common.Driver;
using Mivotor.Chromeleon.HostStub;

namespace Tests
{
    /// <summary>
    /// The host's part, as the host program does it: the stand-in DDK and the V1 driver on the
    /// sample config (or a changed copy of it), connected in simulation mode.
    /// </summary>
    public sealed class V1Session : IDisposable
    {
        public static readonly string SampleConfig = File.ReadAllText(RepoFile("src/Common/Driver/config.xml"));

        public V1Session(string configXml = null)
        {
            Ddk = new Ddk();
            Driver = new IcDriver(Ddk, configXml ?? SampleConfig);
            Driver.Connect();
        }

        public Ddk Ddk { get; }

        public IcDriver Driver { get; }

        public T Find<T>(string path) where T : class
        {
            return Ddk.Find(path) as T ?? throw new ArgumentException("no symbol " + path);
        }

        public static string RepoFile(string path)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "IC.sln")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return Path.Combine(directory, path);
        }

        public void Dispose()
        {
            Driver.Disconnect();
        }
    }
}
