// Stand-in for the host's symbol model (Mivotor.Chromeleon.Symbols): declarations as the drivers use them.
// Interfaces carry the members the drivers call, plus the members that the drivers' own explicit
// implementations name (AverageFilter.cs: IntPropertyStub, DoublePropertyStub, ChannelStub).
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.Symbols
{
	#region enums
	/// <summary>
	/// Audit trail level and filter flags. Normal/Warning/Error = 1/2/3 as the drivers' twin
	/// messages show; every other number is a placeholder.
	/// </summary>
	[Flags]
	public enum AuditLevel
	{
		None = 0,
		Normal = 1,
		Warning = 2,
		Error = 3,
		// Flags the drivers combine with |.
		Debug = 1 << 2,
		DeviceMessage = 1 << 3,
		Event = 1 << 4,
		FileChangeMessage = 1 << 5,
		IO = 1 << 6,
		Instrument = 1 << 7,
		LegalKit = 1 << 8,
		Method = 1 << 9,
		MethodUpdate = 1 << 10,
		Numeric = 1 << 11,
		Preflight = 1 << 12,
		PrintConfiguration = 1 << 13,
		PrintMethod = 1 << 14,
		Protocol = 1 << 15,
		System = 1 << 16,
		User = 1 << 17,
		WaveformMarker = 1 << 18,
		// Single levels (placeholders, distinct from each other and from the flags above).
		Abort = 1 << 19,
		Alert = 1 << 20,
		Info = 1 << 21,
		Message = 1 << 22,
		Log = 1 << 23,
		Audit = 1 << 24,
		Auto = 1 << 25,
		Behavior = 1 << 26,
		Daily = 1 << 27,
		Diagnostic = 1 << 28,
		Expert = 1 << 29,
		Service = 1 << 30,
		Qualification = 1 << 31,
		ManufacturingEdit = 5,
		Long = 6,
		Off = 7,
		CalibrationAuditLevel = 9,
		DEVELOPER_AUDIT_INFO = 10,
		EmbeddedData = 11,
		ExtendedAnalysis = 12,
		ExtendedCommand = 13,
		INSTRUMENT_AUDIT_WARNING = 14,
		ImportantStatusMessage = 15,
		Level32732 = 17,
		MAINTENANCE_AUDIT_ERROR = 18,
		ManualChange = 19,
		ManualOrFlagChangeOrDoItYourSelf = 20,
		MethodSetup = 21,
		Msb = 22,
		Undo = 23,
		WellnessAuditLevel = 24,
	}

	/// <summary>Run-state notification sent to every device.</summary>
	public enum Broadcast
	{
		AcqEnd,
		AcqStop,
		BeginSample,
		EndSample,
		Calibration,
		Continue,
		DataStreaming,
		Hold,
		Resume,
		InjectionStart,
		ProgramStart,
		ProgramCompleted,
		Reset,
	}

	public enum StandardPropertyID
	{
		Data,
		Value,
		UpperLimit,
		LowerLimit,
		HighAlarm,
		LowAlarm,
		ProgrammedValue,
		ModelNo,
		SerialNo,
		SerialNumber,
	}

	public enum StandardCommandID
	{
		Reset,
	}

	/// <summary>Pump state reported to detectors (IPumpFlowV2 and Devices.IC.IPumpFlow).</summary>
	public enum PumpMode
	{
		Off,
		Flow,
		FlowOff,
		Prime,
	}

	public enum SymbolType
	{
		None,
	}

	public enum GradientCurve
	{
	}

	public enum LicenseFeature
	{
	}

	public enum FractionTriggerReason
	{
	}
	#endregion

	#region data types
	public interface IType
	{
	}

	public interface ITypeInt : IType
	{
		int Minimum { get; set; }
		int Maximum { get; set; }
		string Unit { get; set; }
		bool NamedValuesOnly { get; set; }
		void AddNamedValue(string name, int value);
	}

	public interface ITypeDouble : IType
	{
		int Digits { get; set; }
		string Unit { get; set; }
		void AddNamedValue(string name, double value);
	}

	public interface ITypeString : IType
	{
	}
	#endregion

	#region symbols
	public interface ISymbolList
	{
	}

	public interface ISymbol
	{
		string Name { get; }
		string HelpText { get; set; }
		AuditLevel AuditLevel { get; set; }
		bool ExcludeFromSymbolTable { get; set; }
		bool ImmediateNotReady { get; set; }
		int Index { get; }
		bool IsRampSyntax { get; }
		SymbolType Type { get; }
		ISymbol Owner { get; }
		ISymbolList Children { get; }
		ISymbol Child(string name, SymbolType type);
		ISymbol Child(string name);
		ISymbolList ChildrenOfType(SymbolType type);
		ISymbol FindChild(string xmlPath);
		ISymbol FirstChild();
		ISymbol GrandChild(string childName, string grandChildName);
		ISymbol Next();
		ISymbol Previous();
		bool StoreAdditionalInformation(string information);
		bool UpdateAdditionalInformation(string information);
		string GetAdditionalInformation();
	}

	public interface IProperty : ISymbol
	{
		IDevice Device { get; }
		bool Writeable { get; set; }
		bool DefaultGet { get; }
		bool DefaultSet { get; }
		int Offset { get; }
		bool RampSyntax { set; }
		bool StorePermanently { get; set; }
		IType ValueType { get; }
		void LogValue();
		event SetPropertyEventHandler OnSetProperty;
		event SetPropertyEventHandler OnPreflightSetProperty;
		event SetRampEventHandler OnSetRamp;
		event SetRampEventHandler OnPreflightSetRamp;
	}

	public interface IIntProperty : IProperty
	{
		ITypeInt DataType { get; set; }
		int? Value { get; }
		void Update(int? newValue);
	}

	public interface IDoubleProperty : IProperty
	{
		ITypeDouble DataType { get; set; }
		double? Value { get; }
		void Update(double? newValue);
	}

	public interface IStringProperty : IProperty
	{
		string Value { get; }
		void Update(string newValue);
	}

	public interface IStruct : ISymbol
	{
		IProperty DefaultGetProperty { get; set; }
		IProperty DefaultSetProperty { get; set; }
		IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble symType);
		IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt symType);
	}

	public interface IParameter : ISymbol
	{
		bool Required { get; set; }
	}

	public interface IIntParameter : IParameter
	{
	}

	public interface IDoubleParameter : IParameter
	{
	}

	/// <summary>Actual argument of a command parameter (CommandEventArgs.ParameterValue).</summary>
	public interface IParameterValue
	{
	}

	public interface IIntParameterValue : IParameterValue
	{
		int? Value { get; }
	}

	public interface IDoubleParameterValue : IParameterValue
	{
		double? Value { get; }
	}

	public interface ICommand : ISymbol
	{
		IDevice Device { get; }
		IIntParameter AddParameter(string name, string helpText, ITypeInt type);
		IDoubleParameter AddParameter(string name, string helpText, ITypeDouble type);
		IParameter FindParameter(string name);
		event CommandEventHandler OnCommand;
		event CommandEventHandler OnPreflightCommand;
	}

	public interface IBlobDataID
	{
	}

	public interface IFlowHandler
	{
	}

	public interface IInjectHandler
	{
	}

	public interface IMsRawDataSupportHandler
	{
	}

	public interface ISpectrumWriter
	{
	}

	public interface ISpectrumWriterExt
	{
	}

	public interface IDevice : ISymbol
	{
		long InstrumentMap { get; }
		IProperty DefaultGetProperty { get; set; }
		IProperty DefaultSetProperty { get; set; }
		bool DelayTermination { get; set; }
		int ImmediateNotReadyHysteresis { get; set; }
		int TerminationTimeout { get; set; }

		void SetOwner(IDevice owner);
		IStringProperty CreateProperty(string name, string helpText, ITypeString symType);
		IDoubleProperty CreateProperty(string name, string helpText, ITypeDouble symType);
		IIntProperty CreateProperty(string name, string helpText, ITypeInt symType);
		IIntProperty CreateBooleanProperty(string name, string helpText, string text0, string text1);
		IStringProperty CreateStandardProperty(StandardPropertyID id, ITypeString symType);
		IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble symType);
		IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt symType);
		ICommand CreateCommand(string name, string helpText);
		ICommand CreateStandardCommand(StandardCommandID id);
		IStruct CreateStruct(string name, string helpText);
		IBlobDataID CreateBlobId(string dataId);
		IBlobDataID CreateBlobId();
		IFlowHandler CreateFlowHandler(ITypeDouble tFlow, int numberOfComponents, int percentDigits);
		IFlowHandler CreateFlowHandler(ITypeDouble tFlow, int numberOfComponents, int percentDigits, int equateStringLength);
		IInjectHandler CreateInjectHandler(ITypeDouble tInjectionVolume, ITypeInt tInjectionPosition);
		IMsRawDataSupportHandler CreateMsRawDataSupportHandler();
		ISpectrumWriter CreateSpectrumWriter();
		ISpectrumWriterExt CreateSpectrumWriterExt();

		void AuditMessage(AuditLevel auditLevel, string messageText);
		void AuditMessage(AuditLevel auditLevel, string messageText, string resourceId);
		void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, string value);
		void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, int value);
		void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, double value, string unit, int digits);
		void AuditGradientStart(RetentionTime time, AuditLevel auditLevel, string propertyName, RetentionTime duration, double start, double end, string unit, int digits, GradientCurve curve);
		void AbortSample(string messageText);
		void RegisterLicenseFeature(LicenseFeature feature);
		void RegisterLicenseFeatureEx(LicenseFeature feature, long subFeature);
		void SetAuditContextSample(int sampleIndex);

		event PreflightEventHandler OnPreflightBegin;
		event PreflightEventHandler OnPreflightEnd;
		event PreflightEventHandler OnPreflightSync;
		event PreflightEventHandler OnPreflightLatch;
		event PreflightEventHandler OnPreflightBlobAdded;
		event PreflightEventHandler OnTransferPreflightToRun;
		event BroadcastEventHandler OnBroadcast;
		event BroadcastEventHandler OnPreflightBroadcast;
		event BatchPreflightEventHandler OnBatchPreflightBegin;
		event BatchPreflightEventHandler OnBatchPreflightEnd;
		event BatchEntryPreflightEventHandler OnBatchPreflightEmergencyProgram;
		event BatchEntryPreflightEventHandler OnBatchPreflightPowerFailureProgram;
		event BatchEntryPreflightEventHandler OnBatchPreflightStandAloneProgram;
		event SamplePreflightEventHandler OnBatchPreflightSample;
		event RuntimeEventHandler OnLatch;
		event RuntimeEventHandler OnSync;
		event SequenceChangeEventHandler OnSequenceChange;
		event SequencePreflightEventHandler OnSequenceStart;
		event SequencePreflightEventHandler OnSequenceEnd;
		event SetTimeTableEventHandler OnSetTimeTable;
		event SetTimeTableEventHandler OnPreflightSetTimeTable;
	}

	/// <summary>Signal channel: a device that records one chromatogram.</summary>
	public interface IChannel : IDevice
	{
		ICommand AcquisitionOnCommand { get; }
		ICommand AcquisitionOffCommand { get; }
		IIntProperty AcquisitionStateProperty { get; }
		IIntProperty Average { get; }
		IIntProperty AverageProperty { get; }
		IIntProperty TimeStepFactorProperty { get; }
		IIntProperty TimeStepDivisorProperty { get; }
		IDoubleProperty SignalFactorProperty { get; }
		IDoubleProperty StepProperty { get; }
		IDoubleProperty MaxAutoStepProperty { get; }
		IDoubleProperty RetentionProperty { get; }
		IProperty SignalProperty { get; }
		bool NeedsIntegration { get; set; }
		string PhysicalQuantity { get; set; }

		void AddPropertyToChannelInfo(IProperty property);
		void SetSignalInfo(string info);
		void CreateNoiseDriftCalculator(double defaultNoiseLimit, double defaultDriftLimit, double noiseMinimum, double noiseMaximum, long noiseDigits, double driftMinimum, double driftMaximum, long driftDigits);
		void CreateLinearityCalculator(double defaultLinearityLimit, double defaultSlopeLimit, double linearityMin, double linearityMax, int linearityDigits, double slopeMin, double slopeMax, int slopeDigits, double? segmentDuration, int? numberOfSegments);
		void CreatePressureChannelLinearityCalculator(double linearityMin, double linearityMax, int linearityDigits, double slopeMin, double slopeMax, int slopeDigits, double? segmentDuration, int? numberOfSegments);
		void CreatePumpRippleCalculator(double thresholdSignal, double defaultRippleLimit, double rippleMin, double rippleMax, long rippleDigits);
		void UpdateData(DataPoint[] data);
		void UpdateData(int firstTimestamp, int[] data);
		void UpdateDataEx(DataPointInt64[] data);
		void UpdateDataEx(DataPointEx[] data);
		void NoMoreData();
		event DataFinishedEventHandler OnDataFinished;
	}

	/// <summary>Pump notifications as CommonV2 detectors receive them.</summary>
	public interface IPumpFlowV2
	{
		event Mivotor.Chromeleon.Devices.IC.FlowRateChanged FlowRateChange;
		event Mivotor.Chromeleon.Devices.IC.PumpModeChanged PumpModeChange;
	}
	#endregion

	#region run context and program steps
	public interface IProgramStep
	{
	}

	public interface IPropertyAssignmentStep : IProgramStep
	{
	}

	public interface ICommandStep : IProgramStep
	{
	}

	public interface IRunContext
	{
		bool IsManual { get; }
		bool IsSample { get; }
		bool IsSemanticCheck { get; }
		/// <summary>Slot shared by all drivers during one preflight.</summary>
		object CustomData { get; set; }
		IEnumerable<IProgramStep> ProgramSteps { get; }
	}

	public interface IBatchEntryPreflight
	{
		IRunContext RunContext { get; }
	}

	public interface IBatchPreflight
	{
		IEnumerable<IBatchEntryPreflight> Entries { get; }
	}
	#endregion

	#region values
	/// <summary>Run time in hundredths of a second; equal when HundredthSeconds are equal.</summary>
	public class RetentionTime
	{
		public RetentionTime()
		{
		}

		public int HundredthSeconds { get; set; }

		public static bool operator <(RetentionTime a, RetentionTime b)
		{
			return a.HundredthSeconds < b.HundredthSeconds;
		}

		public static bool operator >(RetentionTime a, RetentionTime b)
		{
			return a.HundredthSeconds > b.HundredthSeconds;
		}

		public static bool operator ==(RetentionTime a, RetentionTime b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
			{
				return false;
			}
			return a.HundredthSeconds == b.HundredthSeconds;
		}

		public static bool operator !=(RetentionTime a, RetentionTime b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return this == (obj as RetentionTime);
		}

		public override int GetHashCode()
		{
			return HundredthSeconds;
		}
	}

	public struct DataPoint
	{
	}

	public struct DataPointInt64
	{
	}

	/// <summary>One signal point: retention in ms since acquisition on, and the value.</summary>
	public struct DataPointEx
	{
		public DataPointEx(double retention, double data)
		{
			Retention = retention;
			Data = data;
		}

		public double Retention { get; }
		public double Data { get; }
	}

	public class PeakDetectorFractionInfo
	{
	}
	#endregion
}
