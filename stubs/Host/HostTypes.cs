// Stand-in for the host's value types, parameter values, run contexts and program steps: the
// concrete classes behind ITypeInt/ITypeDouble/ITypeString, IIntParameterValue/IDoubleParameterValue,
// IRunContext, IPropertyAssignmentStep/ICommandStep and IBatchPreflight.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.HostStub
{
	#region value types
	/// <summary>Integer type: limits, unit and named values (e.g. Off = 0, On = 1).</summary>
	public class TypeInt : ITypeInt
	{
		readonly List<KeyValuePair<string, int>> m_NamedValues = new List<KeyValuePair<string, int>>();

		public TypeInt(int minimum, int maximum)
		{
			Minimum = minimum;
			Maximum = maximum;
		}

		public int Minimum { get; set; }
		public int Maximum { get; set; }
		public string Unit { get; set; }
		public bool NamedValuesOnly { get; set; }

		public void AddNamedValue(string name, int value)
		{
			m_NamedValues.Add(new KeyValuePair<string, int>(name, value));
		}

		/// <summary>Value as the host shows it: the name of a named value, else the number and unit.</summary>
		public string Format(int? value)
		{
			if (value == null)
			{
				return HostText.Unknown;
			}
			foreach (var named in m_NamedValues)
			{
				if (named.Value == value.Value)
				{
					return named.Key;
				}
			}
			return HostText.WithUnit(value.Value.ToString(CultureInfo.InvariantCulture), Unit);
		}

		/// <summary>Value typed by the user: a named value's name or a number within the limits.</summary>
		public int Parse(string text)
		{
			foreach (var named in m_NamedValues)
			{
				if (string.Equals(named.Key, text, StringComparison.OrdinalIgnoreCase))
				{
					return named.Value;
				}
			}
			int value = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
			if (m_NamedValues.Any(n => n.Value == value))
			{
				return value;
			}
			if (NamedValuesOnly)
			{
				throw new ArgumentOutOfRangeException("text", text, "allowed: " + string.Join(", ", m_NamedValues.Select(n => n.Key)));
			}
			if (value < Minimum || value > Maximum)
			{
				throw new ArgumentOutOfRangeException("text", text, string.Format(CultureInfo.InvariantCulture, "allowed: {0} to {1}", Minimum, Maximum));
			}
			return value;
		}
	}

	/// <summary>Floating point type: limits, digits, unit and named values.</summary>
	public class TypeDouble : ITypeDouble
	{
		readonly List<KeyValuePair<string, double>> m_NamedValues = new List<KeyValuePair<string, double>>();

		public TypeDouble(double minimum, double maximum, int digits)
		{
			Minimum = minimum;
			Maximum = maximum;
			Digits = digits;
		}

		public double Minimum { get; set; }
		public double Maximum { get; set; }
		public int Digits { get; set; }
		public string Unit { get; set; }

		public void AddNamedValue(string name, double value)
		{
			m_NamedValues.Add(new KeyValuePair<string, double>(name, value));
		}

		public string Format(double? value)
		{
			if (value == null)
			{
				return HostText.Unknown;
			}
			foreach (var named in m_NamedValues)
			{
				if (named.Value == value.Value)
				{
					return named.Key;
				}
			}
			return HostText.WithUnit(value.Value.ToString("F" + Math.Max(0, Digits), CultureInfo.InvariantCulture), Unit);
		}

		public double Parse(string text)
		{
			foreach (var named in m_NamedValues)
			{
				if (string.Equals(named.Key, text, StringComparison.OrdinalIgnoreCase))
				{
					return named.Value;
				}
			}
			double value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			if (value < Minimum || value > Maximum)
			{
				throw new ArgumentOutOfRangeException("text", text, string.Format(CultureInfo.InvariantCulture, "allowed: {0} to {1}", Minimum, Maximum));
			}
			return value;
		}
	}

	/// <summary>Text type of at most Length characters.</summary>
	public class TypeString : ITypeString
	{
		public TypeString(int length)
		{
			Length = length;
		}

		public int Length { get; set; }

		public string Parse(string text)
		{
			if (text.Length > Length)
			{
				throw new ArgumentOutOfRangeException("text", text, string.Format(CultureInfo.InvariantCulture, "at most {0} characters", Length));
			}
			return text;
		}
	}

	static class HostText
	{
		public const string Unknown = "<unknown>";

		public static string WithUnit(string value, string unit)
		{
			return string.IsNullOrEmpty(unit) ? value : value + " " + unit;
		}
	}
	#endregion

	#region parameter values
	public class IntParameterValue : IIntParameterValue
	{
		public IntParameterValue(int? value)
		{
			Value = value;
		}

		public int? Value { get; }
	}

	public class DoubleParameterValue : IDoubleParameterValue
	{
		public DoubleParameterValue(double? value)
		{
			Value = value;
		}

		public double? Value { get; }
	}
	#endregion

	#region run context and program steps
	/// <summary>
	/// What the host is doing: a direct user action (IsManual), a sample run (IsSample) or a
	/// program check without a run (IsSemanticCheck), with the program's steps.
	/// </summary>
	public class RunContext : IRunContext
	{
		public bool IsManual { get; set; }
		public bool IsSample { get; set; }
		public bool IsSemanticCheck { get; set; }
		public object CustomData { get; set; }
		public List<IProgramStep> ProgramSteps { get; } = new List<IProgramStep>();

		IEnumerable<IProgramStep> IRunContext.ProgramSteps
		{
			get { return ProgramSteps; }
		}
	}

	/// <summary>Program line "property = value" at a retention time.</summary>
	public class PropertyAssignmentStep : IPropertyAssignmentStep
	{
		public PropertyAssignmentStep(Property property, string value, RetentionTime time = null)
		{
			Property = property;
			Value = value;
			Time = time ?? new RetentionTime();
		}

		public Property Property { get; }
		public string Value { get; }
		public RetentionTime Time { get; }
	}

	/// <summary>Program line "command parameter=value ..." at a retention time.</summary>
	public class CommandStep : ICommandStep
	{
		public CommandStep(Command command, IDictionary<string, string> parameters = null, RetentionTime time = null)
		{
			Command = command;
			Parameters = parameters ?? new Dictionary<string, string>();
			Time = time ?? new RetentionTime();
		}

		public Command Command { get; }
		public IDictionary<string, string> Parameters { get; }
		public RetentionTime Time { get; }
	}

	/// <summary>A sequence checked as a whole: one run context per entry.</summary>
	public class BatchPreflight : IBatchPreflight
	{
		public List<BatchEntryPreflight> Entries { get; } = new List<BatchEntryPreflight>();

		IEnumerable<IBatchEntryPreflight> IBatchPreflight.Entries
		{
			get { return Entries; }
		}
	}

	public class BatchEntryPreflight : IBatchEntryPreflight
	{
		public BatchEntryPreflight(RunContext runContext)
		{
			RunContext = runContext;
		}

		public RunContext RunContext { get; }

		IRunContext IBatchEntryPreflight.RunContext
		{
			get { return RunContext; }
		}
	}
	#endregion
}
