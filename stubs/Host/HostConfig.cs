// Stand-in for the host's configuration program side: IConfigSendReceive passes the dialogs' text
// requests to the driver's handler, and IConfigDriverExchange lists the pump-flow ports of the
// other configured drivers as <PortNames><Driver name=..><Port name=../></Driver></PortNames>.
using System;
using System.Collections.Generic;
using System.Xml;
using Mivotor.Chromeleon.DDK;

namespace Mivotor.Chromeleon.HostStub
{
	/// <summary>Passes a request to the handler the driver supplies and returns its answer.</summary>
	public class ConfigSendReceive : IConfigSendReceive
	{
		readonly Func<string, string> m_Handler;

		public ConfigSendReceive(Func<string, string> handler)
		{
			m_Handler = handler;
		}

		public void SendReceive(string request, out string response)
		{
			response = m_Handler(request);
		}
	}

	/// <summary>
	/// The ports of the configured pumps. It also passes requests to the driver (the dialogs ask it
	/// for "GetUnitSet" through IConfigSendReceive), so FilterSuitablePorts keeps the ports of that
	/// unit set and those registered without one.
	/// </summary>
	public class ConfigDriverExchange : ConfigSendReceive, IConfigDriverExchange
	{
		const string s_Name = "name";
		readonly List<Tuple<string, string, int?>> m_Ports = new List<Tuple<string, string, int?>>();

		public ConfigDriverExchange(Func<string, string> handler)
			: base(handler)
		{
		}

		/// <summary>A flow port "driver\port" of a configured pump, in a unit set or in none.</summary>
		public void AddPort(string driver, string port, int? unitSet = null)
		{
			m_Ports.Add(Tuple.Create(driver, port, unitSet));
		}

		public void GetPortNames(PortTypes portType, out string portNames)
		{
			var xml = new XmlDocument();
			XmlElement root = xml.CreateElement("PortNames");
			xml.AppendChild(root);
			foreach (var port in m_Ports)
			{
				XmlElement driver = null;
				foreach (XmlElement existing in root.ChildNodes)
				{
					if (existing.GetAttribute(s_Name) == port.Item1)
					{
						driver = existing;
					}
				}
				if (driver == null)
				{
					driver = xml.CreateElement("Driver");
					driver.SetAttribute(s_Name, port.Item1);
					root.AppendChild(driver);
				}
				XmlElement portElement = xml.CreateElement("Port");
				portElement.SetAttribute(s_Name, port.Item2);
				driver.AppendChild(portElement);
			}
			portNames = xml.OuterXml;
		}

		public void FilterSuitablePorts(string portNames, ref string suitablePorts, int unitSet)
		{
			var xml = new XmlDocument();
			xml.XmlResolver = null;
			xml.LoadXml(portNames);
			foreach (XmlElement port in xml.SelectNodes("/PortNames/Driver/Port"))
			{
				string driver = ((XmlElement)port.ParentNode).GetAttribute(s_Name);
				string name = port.GetAttribute(s_Name);
				Tuple<string, string, int?> known = m_Ports.Find(p => p.Item1 == driver && p.Item2 == name);
				if (known != null && known.Item3 != null && known.Item3 != unitSet)
				{
					port.ParentNode.RemoveChild(port);
				}
			}
			suitablePorts = xml.OuterXml;
		}
	}
}
