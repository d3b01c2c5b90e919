// Stand-in for the host's driver kit object (IDDK) and audit trail: creates devices, channels and
// value types, keeps every symbol in one tree by name (Find("Device.Channel.Property")), hands out
// pump-flow ports, and lets the host program or a test run preflights and broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.HostStub
{
	public class Ddk : IDDK
	{
		internal readonly List<Symbol> m_Devices = new List<Symbol>();
		readonly Dictionary<string, PumpFlowPort> m_PumpFlowPorts = new Dictionary<string, PumpFlowPort>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, InputPort> m_InputPorts = new Dictionary<string, InputPort>(StringComparer.OrdinalIgnoreCase);

		public Ddk(string instrumentName = "Instrument")
		{
			InstrumentName = instrumentName;
		}

		public string InstrumentName { get; }
		public AuditTrail AuditTrail { get; } = new AuditTrail();

		#region IDDK
		public IDevice CreateDevice(string name, string helpText)
		{
			var device = new Device(this, name, helpText);
			m_Devices.Add(device);
			return device;
		}

		public IChannel CreateChannel(string name, string helpText, ITypeDouble signalType)
		{
			var channel = new Channel(this, name, helpText, signalType);
			m_Devices.Add(channel);
			return channel;
		}

		public ITypeInt CreateInt(int minimum, int maximum)
		{
			return new TypeInt(minimum, maximum);
		}

		public ITypeDouble CreateDouble(double minimum, double maximum, int digits)
		{
			return new TypeDouble(minimum, maximum, digits);
		}

		public ITypeString CreateString(int length)
		{
			return new TypeString(length);
		}

		public string GetInstrumentName(InstrumentID instrumentId)
		{
			return InstrumentName;
		}

		/// <summary>The pump-flow port or input port of a link "driver\port"; other port types are not offered.</summary>
		public IPort AllocatePort(IPortUsingDriver driver, PortTypes portType, string link)
		{
			return portType == PortTypes.chPORT_TYPE_PUMP_FLOWPATH ? GetPumpFlowPort(link)
				: portType == PortTypes.Input ? GetPort(m_InputPorts, link, () => new InputPort(link)) : (IPort)null;
		}
		#endregion

		#region host side
		/// <summary>Every symbol, parents before children.</summary>
		public IEnumerable<Symbol> AllSymbols()
		{
			var stack = new Stack<Symbol>(Enumerable.Reverse(m_Devices));
			while (stack.Count > 0)
			{
				Symbol symbol = stack.Pop();
				yield return symbol;
				foreach (Symbol child in Enumerable.Reverse(symbol.m_Children))
				{
					stack.Push(child);
				}
			}
		}

		/// <summary>The symbol at a path such as "ED.CD_1.AcqOn" (names are not case sensitive), or null.</summary>
		public Symbol Find(string path)
		{
			int dot = path.IndexOf('.');
			string name = dot < 0 ? path : path.Substring(0, dot);
			Symbol device = m_Devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
			return (dot < 0 || device == null) ? device : device.FindChild(path.Substring(dot + 1));
		}

		/// <summary>The pump-flow port of a link "driver\port", made on first use (so a test can prepare it).</summary>
		public PumpFlowPort GetPumpFlowPort(string link)
		{
			return GetPort(m_PumpFlowPorts, link, () => new PumpFlowPort(link));
		}

		static T GetPort<T>(Dictionary<string, T> ports, string link, Func<T> create)
		{
			lock (ports)
			{
				T port;
				if (!ports.TryGetValue(link, out port))
				{
					port = create();
					ports.Add(link, port);
				}
				return port;
			}
		}

		/// <summary>Sends a run-state notification to every device.</summary>
		public void Broadcast(Broadcast broadcast)
		{
			foreach (Device device in AllSymbols().OfType<Device>().ToList())
			{
				device.RaiseBroadcast(broadcast);
			}
		}

		/// <summary>
		/// Checks a program: preflight begin on every device, each program step checked in order,
		/// sync, then end. Findings are in the audit trail.
		/// </summary>
		public void Preflight(RunContext runContext)
		{
			List<Device> devices = AllSymbols().OfType<Device>().ToList();
			devices.ForEach(d => d.RaisePreflightBegin(runContext));
			foreach (IProgramStep step in runContext.ProgramSteps)
			{
				var assignment = step as PropertyAssignmentStep;
				var command = step as CommandStep;
				if (assignment != null)
				{
					assignment.Property.PreflightFromHost(assignment.Value, runContext, assignment.Time);
				}
				else if (command != null)
				{
					command.Command.Preflight(command.Parameters, runContext, command.Time);
				}
			}
			devices.ForEach(d => d.RaisePreflightSync(runContext));
			devices.ForEach(d => d.RaisePreflightEnd(runContext));
		}

		/// <summary>Checks a sequence: batch begin, a preflight of every entry, batch end.</summary>
		public void BatchPreflight(BatchPreflight batchPreflight)
		{
			List<Device> devices = AllSymbols().OfType<Device>().ToList();
			devices.ForEach(d => d.RaiseBatchPreflightBegin(batchPreflight));
			foreach (BatchEntryPreflight entry in batchPreflight.Entries)
			{
				Preflight(entry.RunContext);
			}
			devices.ForEach(d => d.RaiseBatchPreflightEnd(batchPreflight));
		}

		/// <summary>The context of a direct user action, used when the host gives none.</summary>
		public static RunContext ManualContext()
		{
			return new RunContext { IsManual = true };
		}
		#endregion
	}

	/// <summary>One audit trail line.</summary>
	public class AuditEntry
	{
		public AuditEntry(string device, AuditLevel level, string text)
		{
			Device = device;
			Level = level;
			Text = text;
		}

		public string Device { get; }
		public AuditLevel Level { get; }
		public string Text { get; }

		public override string ToString()
		{
			return "[audit] " + Device + ": " + Level + ": " + Text;
		}
	}

	/// <summary>The audit trail: each entry is printed to Console.Out as it comes and kept for reading back.</summary>
	public class AuditTrail
	{
		readonly List<AuditEntry> m_Entries = new List<AuditEntry>();

		public IList<AuditEntry> Entries
		{
			get
			{
				lock (m_Entries)
				{
					return m_Entries.ToArray();
				}
			}
		}

		public void Write(string device, AuditLevel level, string text)
		{
			var entry = new AuditEntry(device, level, text);
			lock (m_Entries)
			{
				m_Entries.Add(entry);
			}
			Console.Out.WriteLine(entry);
		}
	}
}
