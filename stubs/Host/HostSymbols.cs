// Stand-in for the host's symbols: the concrete symbol, property, struct, parameter and command
// classes behind ISymbol, IIntProperty/IDoubleProperty/IStringProperty, IStruct, IParameter and
// ICommand. The driver stores values with Update; the host sets them with SetFromHost (which
// raises OnSetProperty) and checks them with PreflightFromHost (OnPreflightSetProperty).
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.HostStub
{
	#region symbol
	/// <summary>A node of the host's symbol tree; its path is the names from the top joined by '.'.</summary>
	public abstract class Symbol : ISymbol
	{
		internal readonly List<Symbol> m_Children = new List<Symbol>();
		string m_AdditionalInformation;

		protected Symbol(Ddk ddk, string name, string helpText)
		{
			Ddk = ddk;
			Name = name;
			HelpText = helpText;
		}

		public Ddk Ddk { get; }
		public string Name { get; }
		public string HelpText { get; set; }
		public AuditLevel AuditLevel { get; set; }
		public bool ExcludeFromSymbolTable { get; set; }
		public bool ImmediateNotReady { get; set; }
		public bool IsRampSyntax { get; protected set; }
		/// <summary>
		/// Every symbol reports SymbolType.None in this stub, unlike the host, which gives each
		/// symbol its own kind (device, property, command and so on).
		/// </summary>
		public SymbolType Type { get { return SymbolType.None; } }
		public Symbol Owner { get; private set; }
		public IReadOnlyList<Symbol> Children { get { return m_Children; } }

		public string Path
		{
			get { return Owner == null ? Name : Owner.Path + "." + Name; }
		}

		public int Index
		{
			get { return Siblings.IndexOf(this); }
		}

		List<Symbol> Siblings
		{
			get { return Owner != null ? Owner.m_Children : Ddk.m_Devices; }
		}

		/// <summary>The child of that name (names are not case sensitive), or null.</summary>
		public Symbol Child(string name)
		{
			return m_Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The descendant at a relative path such as "Channel.AcqOn", or null.</summary>
		public Symbol FindChild(string path)
		{
			Symbol symbol = this;
			foreach (string name in path.Split('.', '/'))
			{
				symbol = symbol?.Child(name);
			}
			return symbol;
		}

		internal T Add<T>(T child) where T : Symbol
		{
			child.Owner = this;
			m_Children.Add(child);
			return child;
		}

		internal void MoveTo(Symbol owner)
		{
			Siblings.Remove(this);
			owner.Add(this);
		}

		public override string ToString()
		{
			return Path;
		}

		#region ISymbol
		ISymbol ISymbol.Owner
		{
			get { return Owner; }
		}

		ISymbolList ISymbol.Children
		{
			get { return new SymbolList(m_Children); }
		}

		/// <summary>
		/// The type argument is ignored in this stub: the first child of that name is returned
		/// whatever its kind, unlike the host, which also matches the type.
		/// </summary>
		ISymbol ISymbol.Child(string name, SymbolType type)
		{
			return Child(name);
		}

		ISymbol ISymbol.Child(string name)
		{
			return Child(name);
		}

		/// <summary>
		/// The type is ignored in this stub and all children come back, unlike the host, which
		/// returns only the children of that type.
		/// </summary>
		ISymbolList ISymbol.ChildrenOfType(SymbolType type)
		{
			return new SymbolList(m_Children);
		}

		ISymbol ISymbol.FindChild(string xmlPath)
		{
			return FindChild(xmlPath);
		}

		ISymbol ISymbol.FirstChild()
		{
			return m_Children.FirstOrDefault();
		}

		ISymbol ISymbol.GrandChild(string childName, string grandChildName)
		{
			return Child(childName)?.Child(grandChildName);
		}

		ISymbol ISymbol.Next()
		{
			int index = Index + 1;
			return index < Siblings.Count ? Siblings[index] : null;
		}

		ISymbol ISymbol.Previous()
		{
			int index = Index - 1;
			return index >= 0 ? Siblings[index] : null;
		}

		bool ISymbol.StoreAdditionalInformation(string information)
		{
			m_AdditionalInformation = information;
			return true;
		}

		bool ISymbol.UpdateAdditionalInformation(string information)
		{
			m_AdditionalInformation = information;
			return true;
		}

		string ISymbol.GetAdditionalInformation()
		{
			return m_AdditionalInformation;
		}
		#endregion
	}

	public class SymbolList : List<ISymbol>, ISymbolList
	{
		public SymbolList(IEnumerable<ISymbol> symbols)
			: base(symbols)
		{
		}
	}
	#endregion

	#region properties
	/// <summary>A value the user or a program can set; the driver shows values with Update.</summary>
	public abstract class Property : Symbol, IProperty
	{
		protected Property(Device device, string name, string helpText)
			: base(device.Ddk, name, helpText)
		{
			Device = device;
			Writeable = true;
		}

		public Device Device { get; }
		public bool Writeable { get; set; }
		public bool StorePermanently { get; set; }
		public int Offset { get { return 0; } }
		public bool RampSyntax { set { IsRampSyntax = value; } }
		public abstract IType ValueType { get; }

		/// <summary>The value as the host shows it (named value, or number with unit).</summary>
		public abstract string ValueText { get; }

		public bool DefaultGet
		{
			get { return (Owner as Struct)?.DefaultGetProperty == this; }
		}

		public bool DefaultSet
		{
			get { return (Owner as Struct)?.DefaultSetProperty == this; }
		}

		IDevice IProperty.Device
		{
			get { return Device; }
		}

		public event SetPropertyEventHandler OnSetProperty;
		public event SetPropertyEventHandler OnPreflightSetProperty;
		public event SetRampEventHandler OnSetRamp;
		public event SetRampEventHandler OnPreflightSetRamp;

		/// <summary>Writes the current value to the audit trail.</summary>
		public void LogValue()
		{
			Ddk.AuditTrail.Write(Device.Name, AuditLevel.Normal, Name + " = " + ValueText);
		}

		/// <summary>The host sets the property from text typed by the user (named value or number within the limits).</summary>
		public void SetFromHost(string text, IRunContext runContext = null, RetentionTime time = null)
		{
			RaiseSet(CreateArgs(text, runContext ?? Ddk.ManualContext(), time ?? new RetentionTime()));
		}

		/// <summary>The host checks setting the property from text, as in a preflight.</summary>
		public void PreflightFromHost(string text, IRunContext runContext = null, RetentionTime time = null)
		{
			RaisePreflightSet(CreateArgs(text, runContext ?? Ddk.ManualContext(), time ?? new RetentionTime()));
		}

		protected abstract SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, RetentionTime time);

		protected void RaiseSet(SetPropertyEventArgs args)
		{
			CheckWriteable();
			OnSetProperty?.Invoke(args);
		}

		protected void RaisePreflightSet(SetPropertyEventArgs args)
		{
			CheckWriteable();
			OnPreflightSetProperty?.Invoke(args);
		}

		void CheckWriteable()
		{
			if (!Writeable)
			{
				throw new InvalidOperationException(Path + " is read-only.");
			}
		}
	}

	public class IntProperty : Property, IIntProperty
	{
		public IntProperty(Device device, string name, string helpText, ITypeInt type)
			: base(device, name, helpText)
		{
			DataType = type;
		}

		public ITypeInt DataType { get; set; }
		public int? Value { get; private set; }
		public override IType ValueType { get { return DataType; } }
		public override string ValueText { get { return ((TypeInt)DataType).Format(Value); } }

		/// <summary>Driver side: shows the value; raises no event.</summary>
		public void Update(int? newValue)
		{
			Value = newValue;
		}

		protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, RetentionTime time)
		{
			return new SetIntPropertyEventArgs(this, runContext, time, ((TypeInt)DataType).Parse(text));
		}
	}

	public class DoubleProperty : Property, IDoubleProperty
	{
		public DoubleProperty(Device device, string name, string helpText, ITypeDouble type)
			: base(device, name, helpText)
		{
			DataType = type;
		}

		public ITypeDouble DataType { get; set; }
		public double? Value { get; private set; }
		public override IType ValueType { get { return DataType; } }
		public override string ValueText { get { return ((TypeDouble)DataType).Format(Value); } }

		public void Update(double? newValue)
		{
			Value = newValue;
		}

		protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, RetentionTime time)
		{
			return new SetDoublePropertyEventArgs(this, runContext, time, ((TypeDouble)DataType).Parse(text));
		}
	}

	public class StringProperty : Property, IStringProperty
	{
		public StringProperty(Device device, string name, string helpText, ITypeString type)
			: base(device, name, helpText)
		{
			DataType = type;
		}

		public ITypeString DataType { get; }
		public string Value { get; private set; }
		public override IType ValueType { get { return DataType; } }
		public override string ValueText { get { return Value ?? HostText.Unknown; } }

		public void Update(string newValue)
		{
			Value = newValue;
		}

		protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, RetentionTime time)
		{
			return new SetStringPropertyEventArgs(this, runContext, time, ((TypeString)DataType).Parse(text));
		}
	}

	/// <summary>Grouped properties (e.g. Value/UpperLimit/LowerLimit); the defaults stand for the struct itself.</summary>
	public class Struct : Symbol, IStruct
	{
		public Struct(Device device, string name, string helpText)
			: base(device.Ddk, name, helpText)
		{
			Device = device;
		}

		public Device Device { get; }
		public IProperty DefaultGetProperty { get; set; }
		public IProperty DefaultSetProperty { get; set; }

		public IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble symType)
		{
			return Add(new DoubleProperty(Device, id.ToString(), string.Empty, symType));
		}

		public IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt symType)
		{
			return Add(new IntProperty(Device, id.ToString(), string.Empty, symType));
		}
	}
	#endregion

	#region commands
	public abstract class Parameter : Symbol, IParameter
	{
		protected Parameter(Ddk ddk, string name, string helpText)
			: base(ddk, name, helpText)
		{
		}

		public bool Required { get; set; }

		/// <summary>The argument from text typed by the user.</summary>
		public abstract IParameterValue Parse(string text);
	}

	public class IntParameter : Parameter, IIntParameter
	{
		public IntParameter(Ddk ddk, string name, string helpText, ITypeInt type)
			: base(ddk, name, helpText)
		{
			DataType = type;
		}

		public ITypeInt DataType { get; }

		public override IParameterValue Parse(string text)
		{
			return new IntParameterValue(((TypeInt)DataType).Parse(text));
		}
	}

	public class DoubleParameter : Parameter, IDoubleParameter
	{
		public DoubleParameter(Ddk ddk, string name, string helpText, ITypeDouble type)
			: base(ddk, name, helpText)
		{
			DataType = type;
		}

		public ITypeDouble DataType { get; }

		public override IParameterValue Parse(string text)
		{
			return new DoubleParameterValue(((TypeDouble)DataType).Parse(text));
		}
	}

	/// <summary>An action the user or a program runs; its parameters are its children.</summary>
	public class Command : Symbol, ICommand
	{
		// Host work done around the driver's handlers when the command runs (channel acquisition).
		internal Action BeforeExecute;
		internal Action AfterExecute;

		public Command(Device device, string name, string helpText)
			: base(device.Ddk, name, helpText)
		{
			Device = device;
		}

		public Device Device { get; }

		public IEnumerable<Parameter> Parameters
		{
			get { return Children.OfType<Parameter>(); }
		}

		IDevice ICommand.Device
		{
			get { return Device; }
		}

		public event CommandEventHandler OnCommand;
		public event CommandEventHandler OnPreflightCommand;

		public IIntParameter AddParameter(string name, string helpText, ITypeInt type)
		{
			return Add(new IntParameter(Ddk, name, helpText, type));
		}

		public IDoubleParameter AddParameter(string name, string helpText, ITypeDouble type)
		{
			return Add(new DoubleParameter(Ddk, name, helpText, type));
		}

		public IParameter FindParameter(string name)
		{
			return Child(name) as Parameter;
		}

		/// <summary>Host side: runs the command with arguments by parameter name (raises OnCommand).</summary>
		public void Execute(IDictionary<string, string> parameters = null, IRunContext runContext = null, RetentionTime time = null)
		{
			CommandEventArgs args = CreateArgs(parameters, runContext, time);
			BeforeExecute?.Invoke();
			OnCommand?.Invoke(args);
			AfterExecute?.Invoke();
		}

		/// <summary>Host side: checks running the command (raises OnPreflightCommand).</summary>
		public void Preflight(IDictionary<string, string> parameters = null, IRunContext runContext = null, RetentionTime time = null)
		{
			OnPreflightCommand?.Invoke(CreateArgs(parameters, runContext, time));
		}

		CommandEventArgs CreateArgs(IDictionary<string, string> parameters, IRunContext runContext, RetentionTime time)
		{
			var values = new Dictionary<IParameter, IParameterValue>();
			if (parameters != null)
			{
				foreach (var parameter in parameters)
				{
					var declared = FindParameter(parameter.Key) as Parameter;
					if (declared == null)
					{
						throw new ArgumentException(Path + " has no parameter " + parameter.Key + ".");
					}
					values[declared] = declared.Parse(parameter.Value);
				}
			}
			foreach (Parameter declared in Parameters)
			{
				if (declared.Required && !values.ContainsKey(declared))
				{
					throw new ArgumentException(Path + " needs parameter " + declared.Name + ".");
				}
			}
			return new CommandEventArgs(this, runContext ?? Ddk.ManualContext(), time ?? new RetentionTime(), values);
		}
	}
	#endregion
}
