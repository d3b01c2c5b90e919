// Stand-in for the host's devices and signal channels: the concrete classes behind IDevice and
// IChannel. A device owns properties, commands, structs and (through SetOwner) channels and
// sub-devices, writes the audit trail and carries the preflight, batch and broadcast events, which
// the host raises with the Raise* methods.
using System;
using System.Collections.Generic;
using System.Globalization;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.HostStub
{
	public class Device : Symbol, IDevice
	{
		public Device(Ddk ddk, string name, string helpText)
			: base(ddk, name, helpText)
		{
		}

		/// <summary>Bit map of the instruments the device belongs to; the stand-in has one instrument.</summary>
		public long InstrumentMap { get { return 1; } }
		public IProperty DefaultGetProperty { get; set; }
		public IProperty DefaultSetProperty { get; set; }
		public bool DelayTermination { get; set; }
		public int ImmediateNotReadyHysteresis { get; set; }
		public int TerminationTimeout { get; set; }

		/// <summary>Nests this device (a channel, a calibration device) under its owner.</summary>
		public void SetOwner(IDevice owner)
		{
			MoveTo((Device)owner);
		}

		#region children
		public IStringProperty CreateProperty(string name, string helpText, ITypeString symType)
		{
			return Add(new StringProperty(this, name, helpText, symType));
		}

		public IDoubleProperty CreateProperty(string name, string helpText, ITypeDouble symType)
		{
			return Add(new DoubleProperty(this, name, helpText, symType));
		}

		public IIntProperty CreateProperty(string name, string helpText, ITypeInt symType)
		{
			return Add(new IntProperty(this, name, helpText, symType));
		}

		/// <summary>An int property with the named values text0 = 0 and text1 = 1.</summary>
		public IIntProperty CreateBooleanProperty(string name, string helpText, string text0, string text1)
		{
			var type = new TypeInt(0, 1);
			type.AddNamedValue(text0, 0);
			type.AddNamedValue(text1, 1);
			type.NamedValuesOnly = true;
			return Add(new IntProperty(this, name, helpText, type));
		}

		public IStringProperty CreateStandardProperty(StandardPropertyID id, ITypeString symType)
		{
			return CreateProperty(id.ToString(), string.Empty, symType);
		}

		public IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble symType)
		{
			return CreateProperty(id.ToString(), string.Empty, symType);
		}

		public IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt symType)
		{
			return CreateProperty(id.ToString(), string.Empty, symType);
		}

		public ICommand CreateCommand(string name, string helpText)
		{
			return Add(new Command(this, name, helpText));
		}

		public ICommand CreateStandardCommand(StandardCommandID id)
		{
			return CreateCommand(id.ToString(), string.Empty);
		}

		public IStruct CreateStruct(string name, string helpText)
		{
			return Add(new Struct(this, name, helpText));
		}

		// Data blobs, flow/inject handlers, MS raw data and spectra are not used by these drivers.
		public IBlobDataID CreateBlobId(string dataId)
		{
			throw new NotSupportedException();
		}

		public IBlobDataID CreateBlobId()
		{
			throw new NotSupportedException();
		}

		public IFlowHandler CreateFlowHandler(ITypeDouble tFlow, int numberOfComponents, int percentDigits)
		{
			throw new NotSupportedException();
		}

		public IFlowHandler CreateFlowHandler(ITypeDouble tFlow, int numberOfComponents, int percentDigits, int equateStringLength)
		{
			throw new NotSupportedException();
		}

		public IInjectHandler CreateInjectHandler(ITypeDouble tInjectionVolume, ITypeInt tInjectionPosition)
		{
			throw new NotSupportedException();
		}

		public IMsRawDataSupportHandler CreateMsRawDataSupportHandler()
		{
			throw new NotSupportedException();
		}

		public ISpectrumWriter CreateSpectrumWriter()
		{
			throw new NotSupportedException();
		}

		public ISpectrumWriterExt CreateSpectrumWriterExt()
		{
			throw new NotSupportedException();
		}
		#endregion

		#region audit trail
		public void AuditMessage(AuditLevel auditLevel, string messageText)
		{
			Ddk.AuditTrail.Write(Name, auditLevel, messageText);
		}

		public void AuditMessage(AuditLevel auditLevel, string messageText, string resourceId)
		{
			Ddk.AuditTrail.Write(Name, auditLevel, messageText);
		}

		/// <summary>
		/// The retention time is ignored in this stub, and the entry gets no time, unlike the host,
		/// which records the audit entry at that time.
		/// </summary>
		public void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, string value)
		{
			Ddk.AuditTrail.Write(Name, auditLevel, propertyName + " = " + value);
		}

		public void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, int value)
		{
			Ddk.AuditTrail.Write(Name, auditLevel, propertyName + " = " + value);
		}

		public void AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, double value, string unit, int digits)
		{
			Ddk.AuditTrail.Write(Name, auditLevel, propertyName + " = " + HostText.WithUnit(value.ToString("F" + digits, CultureInfo.InvariantCulture), unit));
		}

		public void AuditGradientStart(RetentionTime time, AuditLevel auditLevel, string propertyName, RetentionTime duration, double start, double end, string unit, int digits, GradientCurve curve)
		{
			throw new NotSupportedException();
		}

		public void AbortSample(string messageText)
		{
			Ddk.AuditTrail.Write(Name, AuditLevel.Abort, messageText);
		}

		// Licences and sample audit context mean nothing to the stand-in.
		public void RegisterLicenseFeature(LicenseFeature feature)
		{
		}

		public void RegisterLicenseFeatureEx(LicenseFeature feature, long subFeature)
		{
		}

		public void SetAuditContextSample(int sampleIndex)
		{
		}
		#endregion

		#region events
		public event PreflightEventHandler OnPreflightBegin;
		public event PreflightEventHandler OnPreflightEnd;
		public event PreflightEventHandler OnPreflightSync;
		public event PreflightEventHandler OnPreflightLatch;
		public event PreflightEventHandler OnPreflightBlobAdded;
		public event PreflightEventHandler OnTransferPreflightToRun;
		public event BroadcastEventHandler OnBroadcast;
		public event BroadcastEventHandler OnPreflightBroadcast;
		public event BatchPreflightEventHandler OnBatchPreflightBegin;
		public event BatchPreflightEventHandler OnBatchPreflightEnd;
		public event BatchEntryPreflightEventHandler OnBatchPreflightEmergencyProgram;
		public event BatchEntryPreflightEventHandler OnBatchPreflightPowerFailureProgram;
		public event BatchEntryPreflightEventHandler OnBatchPreflightStandAloneProgram;
		public event SamplePreflightEventHandler OnBatchPreflightSample;
		public event RuntimeEventHandler OnLatch;
		public event RuntimeEventHandler OnSync;
		public event SequenceChangeEventHandler OnSequenceChange;
		public event SequencePreflightEventHandler OnSequenceStart;
		public event SequencePreflightEventHandler OnSequenceEnd;
		public event SetTimeTableEventHandler OnSetTimeTable;
		public event SetTimeTableEventHandler OnPreflightSetTimeTable;

		public void RaisePreflightBegin(IRunContext runContext)
		{
			OnPreflightBegin?.Invoke(new PreflightEventArgs(runContext));
		}

		public void RaisePreflightSync(IRunContext runContext)
		{
			OnPreflightSync?.Invoke(new PreflightEventArgs(runContext));
		}

		public void RaisePreflightEnd(IRunContext runContext)
		{
			OnPreflightEnd?.Invoke(new PreflightEventArgs(runContext));
		}

		public void RaiseBatchPreflightBegin(IBatchPreflight batchPreflight)
		{
			OnBatchPreflightBegin?.Invoke(new BatchPreflightEventArgs(batchPreflight));
		}

		public void RaiseBatchPreflightEnd(IBatchPreflight batchPreflight)
		{
			OnBatchPreflightEnd?.Invoke(new BatchPreflightEventArgs(batchPreflight));
		}

		public void RaiseBroadcast(Broadcast broadcast)
		{
			OnBroadcast?.Invoke(new BroadcastEventArgs(broadcast));
		}
		#endregion
	}

	/// <summary>
	/// Records one chromatogram. AcqOn sets AcqState to 1 and starts a new list of points; the driver
	/// pushes points with UpdateDataEx; AcqOff or NoMoreData sets AcqState to 0 and raises
	/// OnDataFinished once.
	/// </summary>
	public class Channel : Device, IChannel
	{
		readonly List<DataPointEx> m_Points = new List<DataPointEx>();
		bool m_Acquiring;

		public Channel(Ddk ddk, string name, string helpText, ITypeDouble signalType)
			: base(ddk, name, helpText)
		{
			AcquisitionOnCommand = Add(new Command(this, "AcqOn", string.Empty));
			AcquisitionOffCommand = Add(new Command(this, "AcqOff", string.Empty));
			var stateType = new TypeInt(0, 1);
			stateType.AddNamedValue("Idle", 0);
			stateType.AddNamedValue("Running", 1);
			AcquisitionStateProperty = Add(new IntProperty(this, "AcqState", string.Empty, stateType) { Writeable = false });
			AcquisitionStateProperty.Update(0);
			AverageProperty = CreateBooleanProperty("Average", string.Empty, "Off", "On");
			AverageProperty.ExcludeFromSymbolTable = true;
			// Point interval = TimeStepFactor / TimeStepDivisor * 10 ms.
			TimeStepFactorProperty = Add(new IntProperty(this, "TimeStepFactor", string.Empty, new TypeInt(1, int.MaxValue)));
			TimeStepDivisorProperty = Add(new IntProperty(this, "TimeStepDivisor", string.Empty, new TypeInt(1, int.MaxValue)));
			SignalFactorProperty = Add(new DoubleProperty(this, "SignalFactor", string.Empty, new TypeDouble(double.MinValue, double.MaxValue, 3)));
			StepProperty = Add(new DoubleProperty(this, "Step", string.Empty, new TypeDouble(0, double.MaxValue, 2)));
			MaxAutoStepProperty = Add(new DoubleProperty(this, "MaxAutoStep", string.Empty, new TypeDouble(0, double.MaxValue, 2)));
			// Minutes since the run's start.
			RetentionProperty = Add(new DoubleProperty(this, "Retention", string.Empty, new TypeDouble(0, double.MaxValue, 3) { Unit = "min" }) { Writeable = false });
			SignalProperty = Add(new DoubleProperty(this, "Signal", string.Empty, signalType) { Writeable = false });

			AcquisitionOnCommand.BeforeExecute = StartAcquisition;
			AcquisitionOffCommand.AfterExecute = FinishData;
		}

		public Command AcquisitionOnCommand { get; }
		public Command AcquisitionOffCommand { get; }
		public IIntProperty AcquisitionStateProperty { get; }
		public IIntProperty AverageProperty { get; }
		public IIntProperty Average { get { return AverageProperty; } }
		public IIntProperty TimeStepFactorProperty { get; }
		public IIntProperty TimeStepDivisorProperty { get; }
		public IDoubleProperty SignalFactorProperty { get; }
		public IDoubleProperty StepProperty { get; }
		public IDoubleProperty MaxAutoStepProperty { get; }
		public IDoubleProperty RetentionProperty { get; }
		public IProperty SignalProperty { get; }
		public bool NeedsIntegration { get; set; }
		public string PhysicalQuantity { get; set; }

		ICommand IChannel.AcquisitionOnCommand
		{
			get { return AcquisitionOnCommand; }
		}

		ICommand IChannel.AcquisitionOffCommand
		{
			get { return AcquisitionOffCommand; }
		}

		/// <summary>The points pushed since the last acquisition on (retention in ms, value).</summary>
		public IList<DataPointEx> Points
		{
			get
			{
				lock (m_Points)
				{
					return m_Points.ToArray();
				}
			}
		}

		public event DataFinishedEventHandler OnDataFinished;

		public void UpdateDataEx(DataPointEx[] data)
		{
			lock (m_Points)
			{
				m_Points.AddRange(data);
			}
		}

		/// <summary>The driver has no more data (hardware error, abort): the acquisition ends.</summary>
		public void NoMoreData()
		{
			FinishData();
		}

		void StartAcquisition()
		{
			lock (m_Points)
			{
				m_Points.Clear();
			}
			m_Acquiring = true;
			AcquisitionStateProperty.Update(1);
		}

		void FinishData()
		{
			if (m_Acquiring)
			{
				m_Acquiring = false;
				AcquisitionStateProperty.Update(0);
				OnDataFinished?.Invoke(new DataFinishedEventArgs());
			}
		}

		// The host's own signal calculations and channel report are not part of the stand-in.
		public void AddPropertyToChannelInfo(IProperty property)
		{
		}

		public void SetSignalInfo(string info)
		{
		}

		public void CreateNoiseDriftCalculator(double defaultNoiseLimit, double defaultDriftLimit, double noiseMinimum, double noiseMaximum, long noiseDigits, double driftMinimum, double driftMaximum, long driftDigits)
		{
		}

		public void CreateLinearityCalculator(double defaultLinearityLimit, double defaultSlopeLimit, double linearityMin, double linearityMax, int linearityDigits, double slopeMin, double slopeMax, int slopeDigits, double? segmentDuration, int? numberOfSegments)
		{
		}

		public void CreatePressureChannelLinearityCalculator(double linearityMin, double linearityMax, int linearityDigits, double slopeMin, double slopeMax, int slopeDigits, double? segmentDuration, int? numberOfSegments)
		{
		}

		public void CreatePumpRippleCalculator(double thresholdSignal, double defaultRippleLimit, double rippleMin, double rippleMax, long rippleDigits)
		{
		}

		// Only UpdateDataEx(DataPointEx[]) carries points in these drivers.
		public void UpdateData(DataPoint[] data)
		{
			throw new NotSupportedException();
		}

		public void UpdateData(int firstTimestamp, int[] data)
		{
			throw new NotSupportedException();
		}

		public void UpdateDataEx(DataPointInt64[] data)
		{
			throw new NotSupportedException();
		}
	}
}
