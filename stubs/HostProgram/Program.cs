// The host stand-in's program: creates the stand-in Ddk and the driver for a config.xml (the V2
// driver when its General/Generation is V2, otherwise V1), connects,
// then runs typed lines from stdin until end of input or "quit" (a failed connect prints "error: ..."
// and ends with 1; a TTL input's or inject valve's input port prints each change of its state):
//   list                          every symbol, properties with their values
//   set <Dev.Prop> <value>        sets a property as the user does
//   run <Dev.Cmd> [name=value ..] runs a command
//   check set ... / check run ... checks the same as a preflight
//   acq on|off <Dev.Channel>      starts or stops a channel's acquisition
//   broadcast <name>              sends a run-state notification (Broadcast)
//   wait <seconds>                lets the driver work
//   points <Dev.Channel>          the points acquired since acquisition on
//   pump <link> flow <value>      the linked pump sets its flow (pump side of the port "driver\port")
//   pump <link> <message>         the linked pump sends a message (PumpFlowPort_MessageEN)
//   audit                         the audit trail so far (its lines also print as they come)
// The configuration program's part (WinForms, needs an X display):
//   config <config.xml> <detector node>   the detector's configuration pages; OK saves the file
//   download <config.xml> <file>          downloads the firmware file to the module
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Driver;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Driver;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.HostStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 3 && (args[0] == "config" || args[0] == "download"))
            {
                return Configure(args[0], args[1], args[2]);
            }
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono HostProgram.exe <config.xml>");
                return 2;
            }

            var ddk = new Ddk();
            // General/Generation V2 in the config starts the V2 driver.
            string configXml = File.ReadAllText(args[0]);
            Action connect, disconnect;
            if (new ConfigManager(configXml).GetNodeValue(ConfigNode.General, "Generation", "V1") == "V2")
            {
                var driverV2 = new IcDriverV2(ddk, configXml);
                connect = driverV2.Connect;
                disconnect = driverV2.Disconnect;
            }
            else
            {
                var driver = new IcDriver(ddk, configXml);
                connect = driver.Connect;
                disconnect = driver.Disconnect;
            }
            try
            {
                connect();
            }
            catch (Exception exception)
            {
                Console.WriteLine("error: " + exception.Message);
                // The link's thread ends with the driver.
                disconnect();
                return 1;
            }
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(ddk, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception exception)
                {
                    Console.WriteLine("error: " + exception.Message);
                }
            }
            disconnect();
            return 0;
        }

        private static void Run(Ddk ddk, string[] words)
        {
            bool check = words.Length > 0 && words[0] == "check";
            if (check)
            {
                words = words.Skip(1).ToArray();
            }
            if (words.Length == 0)
            {
                return;
            }

            switch (check ? "check " + words[0] : words[0])
            {
                case "list":
                    foreach (Symbol symbol in ddk.AllSymbols())
                    {
                        var property = symbol as Property;
                        Console.WriteLine(property != null ? symbol.Path + " = " + property.ValueText : symbol.Path);
                    }
                    break;
                case "set":
                    Find<Property>(ddk, words[1]).SetFromHost(string.Join(" ", words.Skip(2)));
                    break;
                case "check set":
                    Preflight(ddk, new PropertyAssignmentStep(Find<Property>(ddk, words[1]), string.Join(" ", words.Skip(2))));
                    break;
                case "run":
                    Find<Command>(ddk, words[1]).Execute(Parameters(words));
                    break;
                case "check run":
                    Preflight(ddk, new CommandStep(Find<Command>(ddk, words[1]), Parameters(words)));
                    break;
                case "acq":
                    Channel channel = Find<Channel>(ddk, words[2]);
                    (words[1] == "on" ? channel.AcquisitionOnCommand : channel.AcquisitionOffCommand).Execute();
                    break;
                case "broadcast":
                    ddk.Broadcast((Broadcast)Enum.Parse(typeof(Broadcast), words[1], true));
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    break;
                case "points":
                    IList<DataPointEx> points = Find<Channel>(ddk, words[1]).Points;
                    Console.WriteLine(points.Count + " points" + (points.Count == 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture,
                        ", last at {0} ms: {1}", points.Last().Retention, points.Last().Data)));
                    break;
                case "pump":
                    PumpFlowPort port = ddk.GetPumpFlowPort(words[1]);
                    if (words[2] == "flow")
                    {
                        port.SetFlowRate(float.Parse(words[3], CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        port.FirePumpMessage((PumpFlowPort_MessageEN)Enum.Parse(typeof(PumpFlowPort_MessageEN), words[2], true));
                    }
                    break;
                case "audit":
                    foreach (AuditEntry entry in ddk.AuditTrail.Entries)
                    {
                        Console.WriteLine(entry);
                    }
                    break;
                default:
                    Console.WriteLine("error: unknown command: " + string.Join(" ", words));
                    break;
            }
        }

        private static T Find<T>(Ddk ddk, string path) where T : Symbol
        {
            T symbol = ddk.Find(path) as T;
            if (symbol == null)
            {
                throw new ArgumentException("no " + typeof(T).Name.ToLowerInvariant() + " " + path);
            }
            return symbol;
        }

        private static IDictionary<string, string> Parameters(string[] words)
        {
            return words.Skip(2).Select(word => word.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
        }

        private static void Preflight(Ddk ddk, IProgramStep step)
        {
            RunContext runContext = Ddk.ManualContext();
            runContext.ProgramSteps.Add(step);
            ddk.Preflight(runContext);
            Console.WriteLine("checked");
        }

        /// <summary>The configuration program: the driver answers the dialogs' requests.</summary>
        private static int Configure(string command, string file, string argument)
        {
            if (command == "download" && !File.Exists(argument))
            {
                // The configuration program hands over only files that exist.
                Console.WriteLine("error: no file " + argument);
                return 1;
            }
            var config = new ConfigManager(File.ReadAllText(file));
            var driver = new IcDriver(new Ddk(), config.ToString());
            bool save;
            if (command == "download")
            {
                driver.Connect();
                save = ConfigHelper.DownloadFirmware(argument, config, new ConfigSendReceive(driver.SendReceive));
                driver.Disconnect();
            }
            else
            {
                var node = (ConfigNode)Enum.Parse(typeof(ConfigNode), argument, true);
                var exchange = new ConfigDriverExchange(driver.SendReceive);
                exchange.AddPort("ICS-1", "Pump");
                string name = config.GetNodeValue(ConfigNode.Detectors, node, ConfigNode.Name, node.ToString());
                using (var tab = new DetectorConfigTab(exchange, node, name, config, null, exchange) { PumpFlowPortUser = true,
                    SimulationMode = config.IsSimulationMode, Caption = name, DemoFileExtension = "ICS4000", DetectorSerialNumber = config.SerialNumber })
                {
                    tab.FillPages();
                    save = tab.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                    config.SetNodeValue(ConfigNode.Detectors, node, ConfigNode.Name, tab.DetectorName);
                    config.SerialNumber = tab.DetectorSerialNumber;
                }
            }
            if (save)
            {
                File.WriteAllText(file, config.ToString());
            }
            Console.WriteLine(save ? "saved " + file : "not saved");
            return save ? 0 : 1;
        }
    }
}
