/*
 * Drives a single-axis magnet power supply, or a simulator when IsSimulated is set, through text
 * queries of the form PREFIX:DEV:GRPZ:PSU:VERB. It exposes field, current, setpoint, ramp rate and
 * persistent switch heater values to scripts and to four data channels. A 500 ms refresh timer
 * reads the heater state, tracks the ramp status through MonitorPsuRampStatus and re-reads the
 * monitored values. The timer starts only after connecting finds the z-axis device in the system
 * catalog. With the persistent switch in use, a go-to-field first ramps the supply current to the
 * persistent current, turns the heater on and waits out the switch time, then writes the setpoint
 * and starts the ramp; when a tick sees a driver-started ramp end, it turns the heater off, waits,
 * and ramps the current to zero. Script calls and timer ticks share MercuryFieldControlState,
 * lastRampStatus, the cached heater state, the switch start time and one cancellation token
 * source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using Prism.Mvvm;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MercuryIps;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Attributes;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Shared;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
	[ScriptableRole]
	public class MercuryIpsDriver : MercuryDriverBase, IFieldController
	{
		/// <summary>
		/// Every read and set query is addressed to this device, and connecting fails unless the
		/// system catalog reply contains it.
		/// </summary>
		private const string ZAxisDevice = "DEV:GRPZ:PSU";
		private const string FieldDataChannelName = "Field";
		private const string FieldControlStateDataChannelName = "Field Control State";
		private const string FieldSetpointDataChannelName = "Field Setpoint";
		private const string CurrentDataChannelName = "Current";
		/// <summary>
		/// Serves as the timer interval and the data channel rate, as the pause before a go-to
		/// starts, and, halved to 250 ms, as the poll period of the switch and current wait loops.
		/// </summary>
		private const int RefreshTimeInMs = 500;

		private readonly ITimer refreshTimer;
		private readonly Func<MercuryIpsSettings> settingsFactory;
		private readonly Func<MercuryIpsSettings, MercuryIpsSimulator> simulatorFactory;
		private readonly IDataFeedEngine dataFeedEngine;
		private readonly ILoggerFacade platformLogger;
		private readonly IUserPreferences userPreferences;
		private readonly IDispatcherService dispatcher;
		private MercuryIpsSimulator simulator;
		/// <summary>
		/// Makes a tick return at once while an earlier tick is still running.
		/// </summary>
		private bool inTimerTick;
		/// <summary>
		/// Last ACTN reply the state was derived from. IsFieldRamping's state refresh does nothing
		/// while the reply is unchanged, so a state set by another path survives until the reply
		/// changes. It starts empty, so the first reply read is always mapped.
		/// </summary>
		private string lastRampStatus;
		/// <summary>
		/// Cached heater state. While it is false, Field and PersistentCurrentInAmps report the
		/// persistent field rather than the supply output.
		/// </summary>
		private bool lastPersistentSwitchHeaterOn;
		/// <summary>
		/// Both switch times are read once when the connection completes; the heater setter picks
		/// one as the wait length.
		/// </summary>
		private int persistentSwitchOnTimeInMs;
		private int persistentSwitchOffTimeInMs;
		/// <summary>
		/// Non-null only while a switch transition is being waited out;
		/// RemainingPersistentSwitchWaitTime clears it.
		/// </summary>
		private DateTime? persistentSwitchStartTime;
		private int persistentSwitchWaitTime;
		/// <summary>
		/// True from the tick that first sees RTOS or RTOZ until a tick sees neither.
		/// </summary>
		private bool isPsuRamping;
		/// <summary>
		/// Set just before a go-to starts its ramp, so the tick that sees that ramp end closes the
		/// switch; it is cleared by that completion.
		/// </summary>
		private bool driverStartedRamp;
		/// <summary>
		/// True while StartGoToField is matching current and starting the ramp, and keeps
		/// MonitorPsuRampStatus from acting in that window.
		/// </summary>
		private bool rampStarting;
		/// <summary>
		/// Cached device constants, read on first use and cleared on disconnect so the next
		/// connection reads them again.
		/// </summary>
		private double? fieldConstantInAmpsPerTesla;
		private double? maxFieldControlCurrentInAmps;
		/// <summary>
		/// Token source of the current go-to. StartGoToField replaces it and DoGoToField disposes
		/// it and sets it to null when its wait ends.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public override bool Connected
		{
			get => base.Connected;
			// On connect the state is reset to Off before the base flag is set. The catalog is
			// checked next, and the refresh timer starts only after it passes.
			set
			{
				if (Connected == value) return;
				if (IsSimulated)
				{
					Simulator.Connected = value;
					// In simulation the heater starts on whenever the settings don't use the
					// persistent switch.
					Simulator.PersistentSwitchHeaterOn = !MercuryIpsSettings.UsePersistentSwitch;
				}

				if (value)
				{
					MercuryFieldControlState = MercuryFieldControlState.Off;
					base.Connected = true;
					Log("Connected", Category.Info);
					if (!ReadAndValidateSystemCatalog())
					{
						// The failing path still runs the connection completion before
						// disconnecting and showing the dialog.
						OnConnectedComplete();
						DisconnectMercury();
						MonitorPaneTemplate.ShowErrorDialog(
							"Unsupported configuration",
							"The Mercury iPS is not in parallel (z-axis) mode.  This driver does not support vector rotate (multiple axis) mode.");
						return;
					}
					OnConnectedComplete();
					refreshTimer.Start();
				}
				else
				{
					DisconnectMercury();
				}
				return;

				// The timer is stopped before the channels are cleared, and the cached constants
				// and any pending switch wait are dropped.
				void DisconnectMercury()
				{
					refreshTimer.Stop();
					base.Connected = false;
					foreach (DataChannel channel in DataChannels.Values)
					{
						channel.SetInactiveAndClearValue();
					}
					fieldConstantInAmpsPerTesla = null;
					maxFieldControlCurrentInAmps = null;
					persistentSwitchStartTime = null;
				}

				bool ReadAndValidateSystemCatalog()
				{
					var catalogQuery = "READ:SYS:CAT?";
					// The check is a substring match on the catalog reply.
					return (IsSimulated ? Simulator.SystemCatalog : Query(catalogQuery)).Contains(ZAxisDevice);
				}
			}
		}

		public override string DriverName { get; }

		public override string FriendlyName { get; }

		public override string License => "oxford";

		public MercuryIpsSettings MercuryIpsSettings => (MercuryIpsSettings) Settings;

		public DataChannel FieldDataChannel { get; private set; }
		public DataChannel FieldControlStateDataChannel { get; private set; }
		public DataChannel FieldSetpointDataChannel { get; private set; }
		public DataChannel CurrentDataChannel { get; private set; }

		[Scriptable]
		public Field MaximumFieldSetpoint => Field.Tesla(MaxFieldControlCurrentInAmps / FieldConstantInAmpsPerTesla);

		public bool FieldIsVariable => true;

		[Scriptable]
		public FieldControlState FieldControlState { get; private set; }

		private MercuryFieldControlState mercuryFieldControlState;

		[Scriptable]
		public MercuryFieldControlState MercuryFieldControlState
		{
			get => mercuryFieldControlState;
			// FieldControlStateDataChannel is created in AddToMonitorPane and dereferenced here,
			// so any state change needs that call first. A value outside the cases throws before
			// anything is stored.
			private set
			{
				if (mercuryFieldControlState == value) return;
				switch (value)
				{
					case MercuryFieldControlState.Off:
						FieldControlState = FieldControlState.Off;
						break;
					// On states...
					case MercuryFieldControlState.Ok:
					case MercuryFieldControlState.Ramping:
					case MercuryFieldControlState.CurrentToZero:
					case MercuryFieldControlState.Settling:
					case MercuryFieldControlState.PersistentSwitchClosing:
					case MercuryFieldControlState.PersistentSwitchOpening:
					case MercuryFieldControlState.MatchingCurrent:
					// Every value ordered at or after Waiting in the enum counts as On.
					case var _ when value >= MercuryFieldControlState.Waiting:
						FieldControlState = FieldControlState.On;
						break;
					default:
						throw new NotImplementedException($"Missing enum value {value}");
				}

				mercuryFieldControlState = value;
				Log($"Setting MFCS to {mercuryFieldControlState}");
				FieldControlStateDataChannel.UpdateCurrentValue(value);
				RaisePropertyChanged(nameof(FieldControlState));
				RaisePropertyChanged(nameof(MercuryFieldControlState));
			}
		}

		[Scriptable]
		public string RampStatus => IsSimulated
			? simulator.RampStatus
			: QueryAndExtract(BuildReadQuery("ACTN"));

		[Scriptable]
		public Field Field
		{
			get
			{
				ThrowIfNotConnected();
				Field returnField;
				if (!lastPersistentSwitchHeaterOn)
				{
					// field = I_pfld / ATOB
					returnField = PersistentField;
					FieldDataChannel.UpdateCurrentValue(returnField);
					return returnField;
				}

				if (IsSimulated)
				{
					returnField = simulator.Field;
				}
				else
				{
					var field = QueryAndExtract<double>(BuildReadQuery("SIG:FLD"));
					returnField = Field.Tesla(field);
				}
				FieldDataChannel.UpdateCurrentValue(returnField);
				return returnField;
			}
		}

		[Scriptable]
		public double FieldConstantInAmpsPerTesla
		{
			get
			{
				ThrowIfNotConnected();
				if (IsSimulated)
				{
					return simulator.FieldConstantInAmpsPerTesla;
				}

				if (!fieldConstantInAmpsPerTesla.HasValue)
				{
					fieldConstantInAmpsPerTesla = QueryAndExtract<double>(BuildReadQuery("ATOB"));
				}
				return fieldConstantInAmpsPerTesla.Value;
			}
		}

		[Scriptable]
		public double MaxFieldControlCurrentInAmps
		{
			get
			{
				ThrowIfNotConnected();
				if (IsSimulated)
				{
					return simulator.MaxFieldControlCurrentInAmps;
				}

				if (!maxFieldControlCurrentInAmps.HasValue)
				{
					maxFieldControlCurrentInAmps = QueryAndExtract<double>(BuildReadQuery("CLIM"));
				}

				return maxFieldControlCurrentInAmps.Value;
			}
		}

		[Scriptable]
		public double FieldControlCurrentInAmps
		{
			get
			{
				ThrowIfNotConnected();
				var value = IsSimulated ? Simulator.CurrentInAmps : QueryAndExtract<double>(BuildReadQuery("SIG:CURR"));
				CurrentDataChannel.UpdateCurrentValue(value, DataType.Current);
				return value;
			}
		}

		[Scriptable]
		public bool FieldControlCurrentInAmpsSupported => true;


		[Scriptable]
		public Field FieldSetPoint
		{
			get
			{
				ThrowIfNotConnected();
				Field field;
				if (IsSimulated)
				{
					field = Simulator.FieldSetPoint;
				}
				else
				{
					var fieldInTesla = QueryAndExtract<double>(BuildReadQuery("SIG:FSET"));
					field = Field.Tesla(fieldInTesla);
				}
				FieldSetpointDataChannel.UpdateCurrentValue(field, DataType.Field);
				return field;
			}

			set
			{
				ThrowIfNotConnected();
				ThrowIfFieldIsBogus(value);
				if (IsSimulated)
				{
					Simulator.FieldSetPoint = value;
					return;
				}

				var fieldInTesla = value.ConvertTo(FieldUnits.Tesla);
				var query = BuildSetQuery("SIG:FSET", $"{fieldInTesla.Value.Value.ToString(CultureInfo.InvariantCulture)}T");
				QueryAndExtract(query);
			}
		}

		[Scriptable]
		public double CurrentRampRate
		{
			get
			{
				ThrowIfNotConnected();
				return IsSimulated
					? simulator.RampRateInTeslaPerSecond
					: QueryAndExtract<double>(BuildReadQuery("SIG:RFST")) / 60;
			}
			set
			{
				ThrowIfNotConnected();
				if (IsSimulated)
				{
					simulator.RampRateInTeslaPerSecond = value;
					return;
				}
				var query = BuildSetQuery("SIG:RFST", (value * 60).ToString(CultureInfo.InvariantCulture));
				QueryAndExtract(query);
			}
		}

		[Scriptable]
		public double MaxRampRateInAmpsPerSecond
		{
			get
			{
				ThrowIfNotConnected();
				return IsSimulated
					? simulator.MaxRampRateInAmpsPerSecond
					: QueryAndExtract<double>(BuildReadQuery("SIG:RCUR")) / 60;
			}
		}

		[Scriptable]
		public double MaxRampRateInTeslaPerSecond
		{
			get
			{
				ThrowIfNotConnected();
				return IsSimulated
					? simulator.MaxRampRateInAmpsPerSecond / FieldConstantInAmpsPerTesla
					: QueryAndExtract<double>(BuildReadQuery("SIG:RFLD")) / 60;
			}
		}

		[Scriptable]
		public bool PersistentSwitchHeaterOn
		{
			get
			{
				ThrowIfNotConnected();
				bool returnValue;
				if (IsSimulated)
				{
					var ret = Simulator.PersistentSwitchHeaterOn;
					lastPersistentSwitchHeaterOn = ret;
					return ret;
				}

				returnValue = QueryAndExtract(BuildReadQuery("SIG:SWHT")) == "ON";
				lastPersistentSwitchHeaterOn = returnValue;
				return returnValue;
			}
			set
			{
				ThrowIfNotConnected();
				// Heater on means the switch is opening, heater off means it is closing.
				MercuryFieldControlState = value ? MercuryFieldControlState.PersistentSwitchOpening : MercuryFieldControlState.PersistentSwitchClosing;
				persistentSwitchStartTime = DateTime.Now;
				// Last statement above assumes that if the switch is being turned on we're in ramping mode, off if we're holding.
				persistentSwitchWaitTime = value ? persistentSwitchOnTimeInMs : persistentSwitchOffTimeInMs;
				if (IsSimulated)
				{
					Simulator.PersistentSwitchHeaterOn = value;
					lastPersistentSwitchHeaterOn = value;
					return;
				}

				var query = BuildSetQuery("SIG:SWHT", value ? "ON" : "OFF");
				QueryAndExtract(query);
				lastPersistentSwitchHeaterOn = value;
			}
		}

		public bool LastPersistentSwitchHeaterOn => lastPersistentSwitchHeaterOn;

		public int PersistentSwitchWaitTime => persistentSwitchWaitTime;

		[Scriptable]
		public bool WaitingForPersistentSwitch => persistentSwitchStartTime != null;

		[Scriptable]
		public TimeSpan RemainingPersistentSwitchWaitTime
		{
			get
			{
				if (persistentSwitchStartTime == null)
					return TimeSpan.Zero;
				var elapsed = DateTime.Now - persistentSwitchStartTime.Value;
				// Reading this property is what ends a switch wait: it clears the start time and
				// moves the state to Waiting. The refresh tick and the switch wait poll it for that reason.
				if (elapsed.TotalMilliseconds >= persistentSwitchWaitTime)
				{
					persistentSwitchStartTime = null;
					MercuryFieldControlState = MercuryFieldControlState.Waiting;
					return TimeSpan.Zero;
				}
				return TimeSpan.FromMilliseconds(persistentSwitchWaitTime - elapsed.TotalMilliseconds);
			}
		}

		[Scriptable]
		public int PersistentSwitchOnTimeInMs
		{
			get
			{
				ThrowIfNotConnected();
				return IsSimulated ? 10000 : QueryAndExtract<int>(BuildReadQuery("SWONT"));
			}
		}

		[Scriptable]
		public int PersistentSwitchOffTimeInMs => IsSimulated ? 10000 : QueryAndExtract<int>(BuildReadQuery("SWOFT"));

		[Scriptable]
		public Field PersistentField
		{
			get
			{
				ThrowIfNotConnected();
				return IsSimulated
					? Simulator.PersistentField
					: Field.Tesla(QueryAndExtract<double>(BuildReadQuery("SIG:PFLD")));
			}
		}

		[Scriptable]
		public double PersistentCurrentInAmps
		{
			get
			{
				ThrowIfNotConnected();
				var value = IsSimulated
					? Simulator.PersistentCurrentInAmps
					: QueryAndExtract<double>(BuildReadQuery("SIG:PCUR"));
				if (!lastPersistentSwitchHeaterOn)
				{
					FieldDataChannel.UpdateCurrentValue(PersistentField);
				}
				return value;
			}
		}

		public bool HasFieldControlError => false;

		public string FieldControlErrorMessage => string.Empty;

		[Scriptable]
		public bool IsFieldRamping
		{
			get
			{
				bool CheckMercuryFieldControlState()
				{
					return MercuryFieldControlState == MercuryFieldControlState.CurrentToZero ||
					       MercuryFieldControlState == MercuryFieldControlState.MatchingCurrent ||
					       MercuryFieldControlState == MercuryFieldControlState.PersistentSwitchClosing ||
					       MercuryFieldControlState == MercuryFieldControlState.PersistentSwitchOpening ||
					       MercuryFieldControlState == MercuryFieldControlState.Settling ||
					       MercuryFieldControlState == MercuryFieldControlState.Waiting;
				}

				ThrowIfNotConnected();
				if (IsSimulated)
				{
					simulator.QueryCurrentRampDone();
					lastRampStatus = simulator.RampStatus;
				}

				if (CheckMercuryFieldControlState())
				{
					return true;
				}
				GetControlState();
				var isRamping = MercuryFieldControlState == MercuryFieldControlState.Ramping ||
				                CheckMercuryFieldControlState();
				if (!isRamping)
				{
					Log($"IsFieldRamping returns false with a state of {MercuryFieldControlState}");
				}

				return isRamping;

				// Maps a changed ACTN reply to a state. An unknown reply is logged and thrown
				// before lastRampStatus changes, so the same reply is tried again on the next
				// call.
				void GetControlState()
				{
					if (IsSimulated)
					{
						Simulator.QueryCurrentRampDone();
					}

					var ret = RampStatus;
					if (ret == lastRampStatus)
						return;
					MercuryFieldControlState newState;
					switch (ret)
					{
						case "HOLD":
							// This initially seemed like exactly what we need.  Further study seems to say no.  If the hold
							// is a result of applying setpoint 0, for example, this will give us the wrong answer.
							newState = InSwitchOpenState() ? MercuryFieldControlState.Ok : MercuryFieldControlState.Waiting;
							break;
						case "CLMP":
							newState = MercuryFieldControlState.Off;
							break;
						case "RTOS":
						case "RTOZ":
							newState = MercuryFieldControlState.Ramping;
							break;
						default:
							var errorMsg = "Response " + ret + " not expected.";
							Log(errorMsg, Category.Exception);
							throw new NotImplementedException(errorMsg);
					}

					// We aren't in wait or switch cycle, go ahead and track the ramp status here.
					lastRampStatus = ret;

					MercuryFieldControlState = newState;
				}

				bool InSwitchOpenState()
				{
					// Reading PersistentSwitchHeaterOn here queries the device and refreshes the
					// cached heater state.
					return MercuryIpsSettings.UsePersistentSwitch && PersistentSwitchHeaterOn;
				}
			}
		}

		/// <summary>
		/// The simulator is built on first use through this property.
		/// </summary>
		private MercuryIpsSimulator Simulator => simulator ??= BuildSimulator();

		private MercuryIpsSimulator BuildSimulator()
		{
			var result = simulatorFactory(MercuryIpsSettings);
			// The simulator logs through the same communication logger as the real communicator.
			result.CommunicationLogger = Communicator.CommunicationLogger;
			return result;
		}

		/// <summary>
		/// The communicator is wrapped before reaching the base class. The timer is configured and
		/// hooked here but started only by a successful connect.
		/// </summary>
		public MercuryIpsDriver(ICommunicator communicator, ITimer refreshTimer, Func<MercuryIpsSettings> settingsFactory, 
			Func<MercuryIpsSettings, MercuryIpsSimulator> simulatorFactory, IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger,
			IUserPreferences userPreferences, IDispatcherService dispatcher)
			: base(new MercuryScpiCommunicator(communicator), platformLogger)
		{
			this.refreshTimer = refreshTimer;
			this.settingsFactory = settingsFactory;
			this.simulatorFactory = simulatorFactory;
			this.dataFeedEngine = dataFeedEngine;
			this.platformLogger = platformLogger;
			this.userPreferences = userPreferences;
			this.dispatcher = dispatcher;
			this.refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshTimeInMs);
			this.refreshTimer.Tick += RefreshTimer_Tick;
			ConnectionComplete += Ips_ConnectionComplete;
			DriverName = "MercuryIps";
			FriendlyName = "Mercury iPS";
			Description = "Mercury iPS Magnet Power Supply";
			Version = Assembly.GetAssembly(GetType())?.GetName().Version?.ToString();
			lastRampStatus = string.Empty;
			cancellationTokenSource = null;
		}

		public override void Initialize()
		{
		}

		/// <summary>
		/// Must run before any state change, because it creates the data channels the state setter
		/// and the getters write to.
		/// </summary>
		public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
		{
			string templateName = templateService.AddTemplate(this);
			IMonitorPaneTemplate template = templateService.GetTemplate(templateName);
			MonitorPaneTemplate = template;
			InstantiateDataChannels();

			var embeddedView = new MercuryIpsMonitorView(new MercuryIpsMonitorViewModel(this, template, userPreferences, dispatcher, platformLogger));
			template.Header = "Mercury iPS MPS (\"" + Name + "\")";
			template.EmbeddedView = embeddedView;
			template.ValueVisible = true;
			template.StatusVisible = true;
			template.Status = "--";
			template.Value = "--";
			template.ConnectionSwitchEnabled = true;
			return;

			void InstantiateDataChannels()
			{
				// The field channel is the default channel; all four are registered with the data
				// feed engine.
				FieldDataChannel = new DataChannel(Name, FieldDataChannelName, "Field produced by the magnet", DataType.Field, RefreshTimeInMs) { IsDefault = true };
				FieldControlStateDataChannel = new DataChannel(Name, FieldControlStateDataChannelName, "Field control state of the power supply", DataType.String, RefreshTimeInMs);
				FieldSetpointDataChannel = new DataChannel(Name, FieldSetpointDataChannelName, "Field setpoint on the power supply", DataType.Field, RefreshTimeInMs);
				CurrentDataChannel = new DataChannel(Name, CurrentDataChannelName, "Current applied to the magnet", DataType.Current, RefreshTimeInMs);
				DataChannels.Add(FieldDataChannel.ChannelName, FieldDataChannel);
				DataChannels.Add(FieldControlStateDataChannel.ChannelName, FieldControlStateDataChannel);
				DataChannels.Add(FieldSetpointDataChannel.ChannelName, FieldSetpointDataChannel);
				DataChannels.Add(CurrentDataChannel.ChannelName, CurrentDataChannel);
				dataFeedEngine.AddRange(DataChannels.Values);
			}
		}

		public override void AddToUtilities(IUtilityTemplateService templateService) { }


		/// <summary>
		/// Cancels the token of the running go-to, which the wait loops and the switch close check.
		/// </summary>
		public override void CancelLongRunningProcesses()
		{
			cancellationTokenSource.SafeCancel();
		}

		public override DeviceSettings GetDefaultSettings()
		{
			return settingsFactory();
		}

		/// <summary>
		/// The description is built now. The action checks the setting again when it runs, and
		/// starts the ramp without waiting for it to finish.
		/// </summary>
		public override InstrumentFinishOperation GetFinishOperation()
		{
			string GetFinishDescription()
			{
				if (!MercuryIpsSettings.ApplyGoToFieldAtFinish)
					return string.Empty;
				var fieldToGoTo = Field.Tesla(MercuryIpsSettings.FieldAtFinishInTesla);
				fieldToGoTo = fieldToGoTo.ConvertTo(userPreferences.PreferredFieldUnits);
				return $"Ramp field to {fieldToGoTo}";
			}

			// These only get applied if ApplyGotoFieldAtFinish is true in the settings.
			return new InstrumentFinishOperation(GetFinishDescription(),
				cancellationToken =>
				{
					if (!MercuryIpsSettings.ApplyGoToFieldAtFinish) return;
					var fieldToGoTo = Field.Tesla(MercuryIpsSettings.FieldAtFinishInTesla);
					Log($"Finish operation ramping to {fieldToGoTo}", Category.Info);
					StartGoToField(fieldToGoTo);
				}) { InstrumentName = Name };
		}

		/// <summary>
		/// Goes through the normal state setter, so the log, data channel and change notifications
		/// follow as usual.
		/// </summary>
		public void ForceMercuryFieldControlState(MercuryFieldControlState newState)
		{
			MercuryFieldControlState = newState;
		}

		/// <summary>
		/// Called on every tick. Reading IsFieldRamping refreshes lastRampStatus, and only RTOS or
		/// RTOZ count as the device ramping. Example: tick one sees RTOS, so isPsuRamping and the
		/// state become Ramping; tick two sees HOLD, so isPsuRamping clears and a driver-started
		/// ramp is completed. A ramp that ends before any tick sees RTOS is still completed.
		/// </summary>
		public void MonitorPsuRampStatus()
		{
			if (rampStarting)
				return;
			var isRamping = IsFieldRamping;
			var status = lastRampStatus;
			var isNowRamping = status == "RTOS" || status == "RTOZ";
			Log($"MonitorPsuRampStatus IsRamping={isRamping}, isNowRamping = {isNowRamping}, status = {status}, isPsuRamping = {isPsuRamping}");

			if (!isPsuRamping)
			{
				isPsuRamping = isNowRamping;
				if (isPsuRamping)
				{
					MercuryFieldControlState = MercuryFieldControlState.Ramping;
				}
			} 
			
			
			if (isPsuRamping && isNowRamping)
			{
				return;
			}
			isPsuRamping = false;
			if (driverStartedRamp)
			{
				CompleteFieldRamp();
			}

			return;
			
			void CompleteFieldRamp()
			{
				// The flag is cleared first, so a completion that fails is not retried on later
				// ticks.
				driverStartedRamp = false;
				Log("Completing the field ramp");
				if (!MercuryIpsSettings.UsePersistentSwitch)
				{
					MercuryFieldControlState = MercuryFieldControlState.Ok;
					return;
				}
				else
				{
					try
					{
						// The switch is closed on the timer thread with the token of the current
						// go-to, so a cancel interrupts the close and is logged as a fault. A go-to
						// that has already returned leaves no token, and the close runs uncancelled.
						var token = cancellationTokenSource?.Token ?? CancellationToken.None;
						// This call blocks the tick through the switch wait and the ramp to zero;
						// the tick guard skips later ticks meanwhile.
						ClosePersistentSwitch(token);
					}
					catch (Exception e)
					{
						Log($"Close persistent switch task failed with exception:  {e}", Category.Exception);
						MonitorPaneTemplate.SetFault("Error completing field ramp, see system log for details.");
					}

				}

				Log("Completed the field ramp");
			}
		}

		/// <summary>
		/// Does nothing without the persistent switch. It waits out any pending switch change,
		/// ramps the supply to the persistent current, and polls until the currents agree or the
		/// device holds. It then turns the heater on and waits out that transition, checking the
		/// token throughout.
		/// </summary>
		public void MatchPersistentCurrent(CancellationToken token)
		{
			if (!MercuryIpsSettings.UsePersistentSwitch)
				return;
			WaitForAnySwitchTransition(token);

			var iCurrent = PersistentCurrentInAmps;
			Log($"Matching persistent current {iCurrent}A");
			try
			{
				StartCurrentRamp(iCurrent);
			}
			catch (InvalidOperationException e)
			{
				Log(
					$"An error occured while attempting to start current ramp {iCurrent}A: {e.Message}",
					Category.Exception);
				throw;
			}

			MercuryFieldControlState = MercuryFieldControlState.MatchingCurrent;
			do
			{
				token.ThrowIfCancellationRequested();
				Thread.Sleep(RefreshTimeInMs / 2);
			} while (!CurrentsAreEqual(iCurrent, FieldControlCurrentInAmps) && RampStatus != "HOLD");

			Log("Turning persistent switch heater on");
			try
			{
				PersistentSwitchHeaterOn = true;
			}
			catch (InvalidOperationException)
			{
				Log("Invalid response turning the switch heater on.  Giving up :(", Category.Exception);
				throw;
			}

			WaitForAnySwitchTransition(token);
			Log("Persistent switch heater on");
		}

		/// <summary>
		/// True when the currents differ by no more than 0.5 mA: 10.0003 A and 10 A match, 10.001 A
		/// and 10 A do not.
		/// </summary>
		public bool CurrentsAreEqual(double current1, double current2)
		{
			return MathHelper.LessThanOrEqual(Math.Abs(current1 - current2), 0.5e-3);
		}

		/// <summary>
		/// Returns at once if no wait is pending. Otherwise it polls every 250 ms until the
		/// remaining time reaches zero, which also ends the wait and sets the state to Waiting,
		/// then pauses another 1.5 s.
		/// </summary>
		public void WaitForAnySwitchTransition(CancellationToken token)
		{
			if (!WaitingForPersistentSwitch)
				return;
			Log("Waiting for switch transition");
			while (RemainingPersistentSwitchWaitTime > TimeSpan.Zero)
			{
				token.ThrowIfCancellationRequested();
				Thread.Sleep(RefreshTimeInMs / 2);
			}

			// Seems the iPS doesn't really transition the switch state until a second or two after it says it's done.
			Thread.Sleep(1500);
			Log("Done waiting for switch transition");
		}

		/// <summary>
		/// Does nothing without the persistent switch. It turns the heater off and waits out the
		/// close, ramps to 0 A, and polls until the current reads zero or the device holds, then
		/// sets Ok.
		/// </summary>
		public void ClosePersistentSwitch(CancellationToken token)
		{
			if (!MercuryIpsSettings.UsePersistentSwitch)
				return;
			MercuryFieldControlState = MercuryFieldControlState.PersistentSwitchClosing;
			Log("Closing persistent switch");
			PersistentSwitchHeaterOn = false;
			WaitForAnySwitchTransition(token);
			Log("Persistent switch closed.  Ramping current to 0A");
			StartCurrentRamp(0.0);
			// This overrides the MatchingCurrent state that StartCurrentRamp sets for a ramp to
			// zero.
			MercuryFieldControlState = MercuryFieldControlState.CurrentToZero;
			// When the magnet is fully discharged (all heaters off) the ramp status changes to
			// "HOLD" and the current is displayed as 0. 
			do
			{
				Thread.Sleep(RefreshTimeInMs / 2);
				token.ThrowIfCancellationRequested();
			} while (!CurrentsAreEqual(0.0, FieldControlCurrentInAmps) && RampStatus != "HOLD");

			Log("Ramp to 0A complete.");
			MercuryFieldControlState = MercuryFieldControlState.Ok;
		}

		/// <summary>
		/// Simulation only sets the current, with no state change and no fault handling. For a
		/// nonzero target, 12.5 A sends SET:DEV:GRPZ:PSU:SIG:CSET:12.5 and then ACTN:RTOS; zero
		/// sends only ACTN:RTOZ. The state is set before the action is sent and stays set if the
		/// action is refused.
		/// </summary>
		public void StartCurrentRamp(double currentInAmps)
		{
			if (IsSimulated)
			{
				Simulator.CurrentInAmps = currentInAmps;
				return;
			}

			var toZero = MathHelper.AreEqual(currentInAmps, 0.0);
			var actn = "RTOZ";
			if (!toZero)
			{
				actn = "RTOS";
				// Set the current
				var query = BuildSetQuery("SIG:CSET", currentInAmps.ToString(CultureInfo.InvariantCulture));
				QueryAndExtract(query);
			}

			// We need to be restarting the magnet.  Versus down ramping to zero current for switch action.
			MercuryFieldControlState =
				toZero ? MercuryFieldControlState.MatchingCurrent :
				MercuryIpsSettings.UsePersistentSwitch ? MercuryFieldControlState.Ramping : MercuryFieldControlState.Settling;
			var actionQuery = BuildSetQuery("ACTN", actn);
			try
			{
				QueryAndExtract(actionQuery);
			}
			catch (InvalidOperationException e)
			{
				// Only NOT_RDY raises a fault. Every refusal is rethrown, and the fault is cleared
				// only when the ramp starts.
				if (e.Message.Contains("NOT_RDY"))
				{
					SetNotReadyFault(toZero);
					throw new InvalidOperationException(e.Message, e);
				}
				throw;
			}

			ClearFault();
		}

		[Scriptable]
		public void StartGoToField(Field setPoint)
		{
			ThrowIfNotConnected();
			ThrowIfFieldIsBogus(setPoint);
			Log($"StartGoToField({setPoint}) starting");
			if (!IsSimulated && RampStatus != "HOLD")
			{
				var query = BuildSetQuery("ACTN", "HOLD");
				QueryAndExtract(query);
			}

			CancelCurrentOperationAndResetTokenSource();
			var token = cancellationTokenSource.Token;
			try
			{
				rampStarting = true;
				MercuryFieldControlState = MercuryFieldControlState.Waiting;
				Thread.Sleep(RefreshTimeInMs);
				driverStartedRamp = true;
				DoStartGoToField();
			}
			finally
			{
				rampStarting = false;
			}

			Log($"StartGoToField({setPoint}) ending");

			return;

			// After matching, the setpoint is written in tesla without a unit suffix, then RTOS is
			// sent; the state becomes Ramping only if the device accepts.
			void DoStartGoToField()
			{
				try
				{
					MatchPersistentCurrent(token);
				}
				catch (InvalidOperationException e)
				{
					Log("An error occured while attempting to match persistent current: " + e.Message,
						Category.Exception);
					throw;
				}

				if (token.IsCancellationRequested)
				{
					Log("Aborting StartToGoTemperature due to a cancellation request", Category.Info);
					return;
				}

				var convertedSetpoint = setPoint.ConvertTo(FieldUnits.Tesla);
				if (IsSimulated)
				{
					Simulator.ConfigureOutput(true);
					Simulator.FieldSetPoint = convertedSetpoint;
					lastRampStatus = Simulator.RampStatus;
					Log($"Setpoint at {convertedSetpoint}");
					MercuryFieldControlState = MercuryFieldControlState.Ramping;
					return;
				}

				var fieldSetpointQuery =
					BuildSetQuery("SIG:FSET", convertedSetpoint.Value.Value.ToString(CultureInfo.InvariantCulture));
				QueryAndExtract(fieldSetpointQuery);
				var actionQuery = BuildSetQuery("ACTN", "RTOS");
				try
				{
					QueryAndExtract(actionQuery);
				}
				catch (InvalidOperationException e)
				{
					// Here NOT_RDY is only shown as a fault and does not throw. The state then
					// stays whatever matching left it in. Any other refusal is rethrown.
					if (e.Message.Contains("NOT_RDY"))
					{
						SetNotReadyFault(false);
						return;
					}
					throw;
				}

				ClearFault();
				MercuryFieldControlState = MercuryFieldControlState.Ramping;
			}
		}

		[Scriptable]
		public void StartGoToField(Field setPoint, double rampRate)
		{
			ThrowIfNotConnected();
			ThrowIfFieldIsBogus(setPoint);
			if (MathHelper.AreEqual(0.0, rampRate))
				throw new ArgumentOutOfRangeException(nameof(rampRate), "Ramp rate cannot be 0.");
			var newRateInField = new Field(rampRate, setPoint.Units);
			var newRateInTesla = newRateInField.ConvertTo(FieldUnits.Tesla).Value.Value;
			CurrentRampRate = newRateInTesla;
			StartGoToField(setPoint);
		}

		[Scriptable]
		public void GoToField(Field setPoint)
		{
			ThrowIfNotConnected();
			Log($"Starting GoToField({setPoint})");
			DoGoToField(() => StartGoToField(setPoint));
		}

		[Scriptable]
		public void GoToField(Field setPoint, double rampRate)
		{
			ThrowIfNotConnected();
			Log($"Starting GoToField({setPoint}, {rampRate})");
			DoGoToField(() => StartGoToField(setPoint, rampRate));
		}


		/// <summary>
		/// Runs the start action, then polls IsFieldRamping every 500 ms until it is false or the
		/// monitor pane shows a fault; cancellation ends the wait by throwing. The token source is
		/// always disposed and set to null afterwards, so a later completion uses no token.
		/// </summary>
		private void DoGoToField(Action startAction)
		{
			try
			{
				startAction();
				while (IsFieldRamping && !MonitorPaneTemplate.StatusIsFault)
				{
					cancellationTokenSource.Token.ThrowIfCancellationRequested();
					Task.Delay(RefreshTimeInMs, cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
				}
			}
			finally
			{
				Log("Ending GoToField().  Disposing of cancellation token source");
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;
			}
		}

		/// <summary>
		/// Reads the heater once so the cached state is current before the base completion runs;
		/// ApplySettings decides from that cache.
		/// </summary>
		protected override void OnConnectedComplete()
		{
			var _ = PersistentSwitchHeaterOn;
			base.OnConnectedComplete();
		}

		/// <summary>
		/// A null field or a field without a value throws ArgumentNullException.
		/// </summary>
		private void ThrowIfFieldIsBogus(Field field)
		{
			if (field == null || !field.Value.HasValue)
			{
				throw new ArgumentNullException(nameof(field));
			}
		}

		/// <summary>
		/// The old source is cancelled before disposal, so anything still holding its token stops,
		/// and a new source is then created.
		/// </summary>
		private void CancelCurrentOperationAndResetTokenSource()
		{
			Log("Cancelling current token and creating a new one.");
			cancellationTokenSource.SafeCancel();
			cancellationTokenSource.SafeDispose();
			cancellationTokenSource = null;
			cancellationTokenSource = new CancellationTokenSource();
		}

		/// <summary>
		/// BuildReadQuery("SIG:FLD") gives READ:DEV:GRPZ:PSU:SIG:FLD?.
		/// </summary>
		private string BuildQuery(string prefix, string verb, string suffix)
		{
			return $"{prefix}:{ZAxisDevice}:{verb}{suffix}";
		}

		private string BuildReadQuery(string verb)
		{
			return BuildQuery("READ", verb, "?");
		}

		private string BuildSetQuery(string verb, string? value)
		{
			// A null, empty or whitespace value drops the colon, so only the verb follows the
			// device.
			var spacer = string.IsNullOrWhiteSpace(value) ? string.Empty : ":";
			return BuildQuery("SET", verb, spacer + value);
		}

		private void SetNotReadyFault(bool rampToZero)
		{
			var rampTypeString = rampToZero ? "current to zero (RTOZ)" : "current to setpoint (RTOS)";
			var message =
				"The field change operation failed.  The iPS responded \"NOT_RDY\" to a " + rampTypeString +
				" request.";
			MonitorPaneTemplate.SetFault(message);
		}

		private void ClearFault()
		{
			MonitorPaneTemplate.ClearFault();
		}

		/// <summary>
		/// The heater state is read first, so the following field read picks the right source. The
		/// reads refresh the data channels, and the last read ends any switch wait that is due.
		/// Only communication and invalid operation exceptions are caught and logged; any exception
		/// ends that tick's reads early.
		/// </summary>
		private void RefreshTimer_Tick(object sender, EventArgs args)
		{
			if (inTimerTick || !refreshTimer.IsEnabled)
				return;
			try
			{
				inTimerTick = true;
				lastPersistentSwitchHeaterOn = PersistentSwitchHeaterOn;
				MonitorPsuRampStatus();
				// Query some stuff for the monitor pane...
				_ = Field;
				_ = FieldControlCurrentInAmps;
				_ = PersistentCurrentInAmps;
				_ = FieldSetPoint;
				_ = RemainingPersistentSwitchWaitTime;
			}
			catch (InstrumentCommunicationException communicationException)
			{
				Log("Communications exception in iPS refresh timer tick:  " + communicationException.Message, Category.Exception);
			}
			catch (InvalidOperationException ioException)
			{
				Log("Invalid operation exception in iPS refresh timer tick:  " + ioException.Message, Category.Exception);
			}
			finally
			{
				inTimerTick = false;
			}
		}

		/// <summary>
		/// Applies settings, reads both switch times once, then takes the first state from ACTN.
		/// Here HOLD maps straight to Ok, and lastRampStatus is recorded only after the mapping
		/// succeeds.
		/// </summary>
		private void Ips_ConnectionComplete(object sender, EventArgs e)
		{
			ApplySettings();
			persistentSwitchOffTimeInMs = PersistentSwitchOffTimeInMs;
			persistentSwitchOnTimeInMs = PersistentSwitchOnTimeInMs;
			GetControlState();
			return;

			void ApplySettings()
			{
				// Without the persistent switch the heater has to be on; if the cache shows it
				// off, it is turned on, and a refusal becomes an OperationFailedException with
				// guidance.
				if (!MercuryIpsSettings.UsePersistentSwitch)
				{
					// Turn off the persistent switch
					if (!lastPersistentSwitchHeaterOn)
					{
						try
						{
							PersistentSwitchHeaterOn = true;
						}
						catch (InvalidOperationException)
						{
							throw new OperationFailedException(
								"Unable to turn off persistent switch.  This probably means the switch is on and there is current in the magnet.  Discharge the magnet and try again or turn on persistent switch support in the driver settings.");
						}
					}
				}
			}

			void GetControlState()
			{
				var ret = RampStatus;
				MercuryFieldControlState mState;
				switch (ret)
				{
					case "HOLD":
						mState = MercuryFieldControlState.Ok;
						break;
					case "CLMP":
						mState = MercuryFieldControlState.Off;
						break;
					case "RTOS":
					case "RTOZ":
						mState = MercuryFieldControlState.Ramping;
						break;
					default:
						var errorMsg = "IPS status " + ret + " not expected from ACTN query.";
						Log(errorMsg, Category.Exception);
						throw new NotImplementedException(errorMsg);
				}

				MercuryFieldControlState = mState;
				lastRampStatus = ret;
			}
		}
	}
}
