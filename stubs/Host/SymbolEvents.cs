// Stand-in for the host's symbol events (Mivotor.Chromeleon.Symbols): delegates and event args as
// the drivers use them. The constructors let a stand-in host raise the events.
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.Symbols
{
	#region delegates
	public delegate void SetPropertyEventHandler(SetPropertyEventArgs args);
	public delegate void SetRampEventHandler(SetRampEventArgs args);
	public delegate void CommandEventHandler(CommandEventArgs args);
	public delegate void PreflightEventHandler(PreflightEventArgs args);
	public delegate void BroadcastEventHandler(BroadcastEventArgs args);
	public delegate void DataFinishedEventHandler(DataFinishedEventArgs args);
	public delegate void BatchPreflightEventHandler(BatchPreflightEventArgs args);
	public delegate void BatchEntryPreflightEventHandler(BatchEntryPreflightEventArgs args);
	public delegate void SamplePreflightEventHandler(SamplePreflightEventArgs args);
	public delegate void RuntimeEventHandler(RuntimeEventArgs args);
	public delegate void SequenceChangeEventHandler(SequenceChangeEventArgs args);
	public delegate void SequencePreflightEventHandler(SequencePreflightEventArgs args);
	public delegate void SetTimeTableEventHandler(SetTimeTableEventArgs args);
	#endregion

	#region property events
	/// <summary>A property is set by the user or a program (or checked, in preflight).</summary>
	public class SetPropertyEventArgs : EventArgs
	{
		public SetPropertyEventArgs(IProperty property, IRunContext runContext, RetentionTime retentionTime)
		{
			Property = property;
			RunContext = runContext;
			RetentionTime = retentionTime;
		}

		public IProperty Property { get; }
		public IRunContext RunContext { get; }
		public RetentionTime RetentionTime { get; }
	}

	public class SetIntPropertyEventArgs : SetPropertyEventArgs
	{
		public SetIntPropertyEventArgs(IIntProperty property, IRunContext runContext, RetentionTime retentionTime, int? newValue)
			: base(property, runContext, retentionTime)
		{
			NewValue = newValue;
		}

		public int? NewValue { get; }
	}

	public class SetDoublePropertyEventArgs : SetPropertyEventArgs
	{
		public SetDoublePropertyEventArgs(IDoubleProperty property, IRunContext runContext, RetentionTime retentionTime, double? newValue)
			: base(property, runContext, retentionTime)
		{
			NewValue = newValue;
		}

		public double? NewValue { get; }
	}

	public class SetStringPropertyEventArgs : SetPropertyEventArgs
	{
		public SetStringPropertyEventArgs(IStringProperty property, IRunContext runContext, RetentionTime retentionTime, string newValue)
			: base(property, runContext, retentionTime)
		{
			NewValue = newValue;
		}

		public string NewValue { get; }
	}

	public class SetRampEventArgs : EventArgs
	{
	}
	#endregion

	#region command, run and preflight events
	/// <summary>A command is executed (or checked); parameter values are those given with it.</summary>
	public class CommandEventArgs : EventArgs
	{
		private readonly IDictionary<IParameter, IParameterValue> m_ParameterValues;

		public CommandEventArgs(ICommand command, IRunContext runContext, RetentionTime retentionTime, IDictionary<IParameter, IParameterValue> parameterValues = null)
		{
			Command = command;
			RunContext = runContext;
			RetentionTime = retentionTime;
			m_ParameterValues = parameterValues ?? new Dictionary<IParameter, IParameterValue>();
		}

		public ICommand Command { get; }
		public IRunContext RunContext { get; }
		public RetentionTime RetentionTime { get; }

		/// <summary>The value given for the parameter, or null when it was omitted.</summary>
		public IParameterValue ParameterValue(IParameter parameter)
		{
			IParameterValue value;
			return (parameter != null && m_ParameterValues.TryGetValue(parameter, out value)) ? value : null;
		}
	}

	public class PreflightEventArgs : EventArgs
	{
		public PreflightEventArgs(IRunContext runContext)
		{
			RunContext = runContext;
		}

		public IRunContext RunContext { get; }
	}

	public class BroadcastEventArgs : EventArgs
	{
		public BroadcastEventArgs(Broadcast broadcast)
		{
			Broadcast = broadcast;
		}

		public Broadcast Broadcast { get; }
	}

	public class DataFinishedEventArgs : EventArgs
	{
	}

	public class BatchPreflightEventArgs : EventArgs
	{
		public BatchPreflightEventArgs(IBatchPreflight batchPreflight)
		{
			BatchPreflight = batchPreflight;
		}

		public IBatchPreflight BatchPreflight { get; }
	}

	public class BatchEntryPreflightEventArgs : EventArgs
	{
	}

	public class SamplePreflightEventArgs : EventArgs
	{
	}

	public class RuntimeEventArgs : EventArgs
	{
	}

	public class SequenceChangeEventArgs : EventArgs
	{
	}

	public class SequencePreflightEventArgs : EventArgs
	{
	}

	public class SetTimeTableEventArgs : EventArgs
	{
	}
	#endregion
}
