/*
 * Controls a temperature controller through text commands, or through an in-process simulator when
 * IsSimulated is set, and exposes the temperature sensors and heaters listed in the instrument's
 * system catalog. Setting Connected to true reads the catalog, builds the sensor and heater maps,
 * checks the configured default sensor, applies settings, creates data channels and starts a 500
 * ms refresh timer. Each tick writes readings to the data channels and moves each control-loop
 * sensor through a Ramping, Settling, Settled state machine. Blocking go-to calls poll that state
 * machine. Sensors and heaters are paired by nickname, and a "control" is always addressed by its
 * heater uid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Shared;
using MCSPlatformCommon;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    [Scriptable]
    public partial class MercuryItcDriver : MercuryDriverBase, ITemperatureController
    {
        #region Constructors
        /// <summary>
        /// The base class receives the communicator wrapped in a MercuryScpiCommunicator. The timer
        /// gets its interval and one Tick handler here but is not started; only a successful
        /// connect starts it.
        /// </summary>
        public MercuryItcDriver(ICommunicator communicator, ITimer refreshTimer, Func<MercuryItcSettings> settingsFactory,
            Func<MercuryItcSettings, MercuryItcSimulator> simulatorFactory, IDataFeedEngine dataFeedEngine, 
            ILoggerFacade platformLogger, IUserPreferences userPreferences, IDispatcherService dispatcher)
            : base(new MercuryScpiCommunicator(communicator), platformLogger)
        {
            this.refreshTimer = refreshTimer;
            this.refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshTimeInMs);
            this.refreshTimer.Tick += RefreshTimer_Tick;
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            this.dataFeedEngine = dataFeedEngine;
            this.platformLogger = platformLogger;
            this.userPreferences = userPreferences;
            this.dispatcher = dispatcher;

            DriverName = "MercuryItc";
            Description = "Mercury iTC temperature controller";
            // Read from the assembly that holds the runtime type; the null-conditional calls leave
            // Version null if no assembly name or version is available.
            Version = Assembly.GetAssembly(GetType())?.GetName().Version?.ToString();
            temperatureSensors = new Dictionary<string, MercurySensor>();
            heaters = new Dictionary<string, MercuryItcHeater>();
            // Stays null until the first DoGoToTemperature call creates a source;
            // CancelLongRunningProcesses may therefore run before any source exists.
            cancellationTokenSource = null;
        }

        #endregion Constructors
        #region Public constants
        public const string HelpTarget = "IxriLix";

        /// <summary>
        /// Each channel name is one of these prefixes plus " (Sensor: uid)" or " (Heater: uid)",
        /// e.g. "Temperature (Sensor: X1)". The full name is also the key in DataChannels.
        /// </summary>
        public const string TemperatureDataChannelName = "Temperature";

        public const string SetPointDataChannelName = "Setpoint";

        public const string ControlStateDataChannelName = "Control state";

        public const string HeaterPowerDataChannelName = "Heater power";

        public const string HeaterPercentDataChannelName = "Heater percent";

        #endregion Public constants
        #region Private constants
        /// <summary>
        /// Split delimiter for the catalog reply in GetMercuryDevices; it is also the start of
        /// every device path built there.
        /// </summary>
        private const string DevNoun = "DEV:";

        /// <summary>
        /// The same period sets the timer interval, the data channel rates and the polling delay in
        /// DoGoToTemperature. UpdateSettleStatus also uses it to turn tick counts into seconds, so
        /// changing it changes how many ticks a settle timeout or assertion time takes, while the
        /// limits in seconds stay the same.
        /// </summary>
        private const int RefreshTimeInMs = 500;
        #endregion Private constants
        #region Private data members
        private readonly ITimer refreshTimer;

        private readonly Func<MercuryItcSettings> settingsFactory;

        private readonly Func<MercuryItcSettings, MercuryItcSimulator> simulatorFactory;

        private readonly IDataFeedEngine dataFeedEngine;

        private readonly ILoggerFacade platformLogger;

        private readonly IUserPreferences userPreferences;

        private readonly IDispatcherService dispatcher;

        /// <summary>
        /// Keyed by MercurySensor.Uid; cleared and refilled by BuildMercuryDevices on each catalog
        /// read.
        /// </summary>
        private readonly Dictionary<string, MercurySensor> temperatureSensors;

        /// <summary>
        /// Keyed by heater Uid; these keys are the control names that ThrowIfControlNameNotValid
        /// and the public control methods expect.
        /// </summary>
        private readonly Dictionary<string, MercuryItcHeater> heaters;

        /// <summary>
        /// Only read through the Simulator property, which creates the instance on first use.
        /// </summary>
        private MercuryItcSimulator simulator;

        /// <summary>
        /// Set while a sensor is being refreshed so that a tick arriving during a refresh returns
        /// at once.
        /// </summary>
        private bool inTimerTick;

        /// <summary>
        /// Owned by DoGoToTemperature, which replaces it on each call; cancelling it stops the
        /// current blocking wait.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        #endregion Private data members
        #region Public methods
        /// <summary>
        /// Left empty; all discovery and setup happens in the Connected setter, because the device
        /// list comes from the instrument.
        /// </summary>
        public override void Initialize()
        {
        }

        /// <summary>
        /// Registers this driver as a monitor pane template and embeds the monitor view, which
        /// holds a reference back to this driver. Value and status start as "--" placeholders until
        /// the view model updates them.
        /// </summary>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            string templateUid = templateService.AddTemplate(this);
            IMonitorPaneTemplate monitorPaneTemplate = templateService.GetTemplate(templateUid);
            MonitorPaneTemplate = monitorPaneTemplate;
            MercuryItcDriverMonitor monitor = new(new MercuryItcDriverMonitorViewModel(this, monitorPaneTemplate, userPreferences, dispatcher));
            monitorPaneTemplate.Header = "Mercury iTC Temperature Controller (" + '"' + Name + '"' + ")";
            monitorPaneTemplate.EmbeddedView = monitor;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.Status = "--";
            monitorPaneTemplate.Value = "--";
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            // Cancels the wait that DoGoToTemperature is running, if any. DoFinishOperations also
            // registers this method on its own token.
            cancellationTokenSource.SafeCancel();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            // Calls the factory on each request, so each caller gets its own settings instance.
            return settingsFactory();
        }

        public override void Disconnect()
        {
            // Stops the timer before the base disconnect, so no new refresh tick starts a query
            // against a closed link.
            refreshTimer.Stop();
            base.Disconnect();
        }

        public override InstrumentFinishOperation GetFinishOperation()
        {
            // The description is computed from the current settings at the moment this is called,
            // while DoFinishOperations reads the settings again when it runs.
            return new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true
            };
        }

        #endregion
        #region Static methods
        /// <summary>
        /// Turns the raw catalog reply into device paths. Because the pattern has a capture group,
        /// Regex.Split keeps each "DEV:" as its own element. For "CAT:DEV:X1:TEMP:DEV:H1:HTR" the
        /// split gives "CAT:", "DEV:", "X1:TEMP:", "DEV:", "H1:HTR", and the result is
        /// "DEV:X1:TEMP" and "DEV:H1:HTR".
        /// </summary>
        private static List<string> GetMercuryDevices(string catalogResponse)
        {
            const string delimiter = "(" + DevNoun + ")";

            string[] parsedData = Regex.Split(catalogResponse, delimiter);
            List<string> output = new();

            // Starts at 1 to skip the text before the first delimiter. Stops one short of the end
            // because each match also reads element i + 1.
            for (int i = 1; i < parsedData.Length - 1; i++)               
            {
                string currentToken = parsedData[i];

                // The check passes for the captured "DEV:" element, since it is a substring of the
                // pattern text "(DEV:)". Device bodies such as "X1:TEMP:" are not substrings of
                // it.
                if (delimiter.Contains(currentToken))
                {
                    // Joins the delimiter to its body and trims leading and trailing colons, e.g.
                    // "DEV:" + "X1:TEMP:" gives "DEV:X1:TEMP".
                    output.Add((parsedData[i] + parsedData[i + 1]).Trim(':'));
                }
            }

            return output;
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Copies the default device names and the settle parameters from settings into the
        /// scriptable properties. It must run after ValidateDefaultDevices, because
        /// SetDefaultControl indexes temperatureSensors with the default sensor name without a
        /// check.
        /// </summary>
        private void ApplySettings()
        {
            void SetDefaultControl()
            {
                MercurySensor sensor = temperatureSensors[DefaultTemperatureSensor];

                // A default sensor without a control loop leaves DefaultTemperatureControl at its
                // previous value, which is null on a first connect.
                if (!sensor.IsControlLoop)
                {
                    return;
                }

                // GetHeaterByNickname throws InvalidOperationException when no heater carries the
                // sensor's heater nickname, and that exception stops the connect.
                MercuryItcHeater heater = GetHeaterByNickname(sensor.HeaterNickname);

                DefaultTemperatureControl = heater.Uid;
            }

            // DefaultTemperatureSensor must be assigned before SetDefaultControl, which reads it.
            DefaultTemperatureSensor = MercuryItcSettings.DefaultTemperatureSensor;
            ShowHeaterMonitors = MercuryItcSettings.ShowHeaterMonitors;

            SetDefaultControl();

            SettleBandInDegrees = MercuryItcSettings.SettleBandInDegrees;
            MinimumAssertionTimeInSeconds = MercuryItcSettings.MinimumAssertionTimeInSeconds;
            SettleTimeoutInSeconds = MercuryItcSettings.SettleTimeoutInSeconds;
        }

        /// <summary>
        /// Rebuilds every channel from the current sensor and heater maps and stores each channel
        /// on its sensor or heater, so refreshes can write to it directly. It runs after
        /// ApplySettings, because IsDefault compares against the default sensor.
        /// </summary>
        private void InstantiateDataChannels()
        {
            // Clearing first lets a reconnect rebuild the channels instead of adding them a second
            // time.
            DataChannels.Clear();

            foreach (MercurySensor sensor in temperatureSensors.Values)
            {
                // Create temperature data channel
                string dataChannelName = TemperatureDataChannelName + " (Sensor: " + sensor.Uid + ")";
                // Only the default sensor's temperature channel is marked default; the indexer
                // throws if DefaultTemperatureSensor is not a key, which ValidateDefaultDevices
                // checked earlier.
                DataChannel temperatureDataChannel = new(Name, dataChannelName, dataChannelName, DataType.Unknown, RefreshTimeInMs)
                {
                    IsDefault = sensor == temperatureSensors[DefaultTemperatureSensor]
                };
                sensor.TemperatureDataChannel = temperatureDataChannel;
                DataChannels.Add(dataChannelName, temperatureDataChannel);

                // Setpoint, control state and heater percent channels exist only for control-loop
                // sensors. RefreshSensorHeaterValues writes to them only on that same branch, so
                // the null channels of other sensors are never touched.
                if (sensor.IsControlLoop)
                {
                    // Create setpoint data channel
                    dataChannelName = SetPointDataChannelName + " (Sensor: " + sensor.Uid + ")";
                    DataChannel setPointDataChannel = new(Name, dataChannelName, dataChannelName, DataType.Unknown, RefreshTimeInMs);
                    sensor.SetPointDataChannel = setPointDataChannel;
                    DataChannels.Add(dataChannelName, setPointDataChannel);

                    // Create control state data channel
                    dataChannelName = ControlStateDataChannelName + " (Sensor: " + sensor.Uid + ")";
                    // Typed as String because the value written to it is the sensor's
                    // TemperatureControlState, not a number.
                    DataChannel controlStateDataChannel = new(Name, dataChannelName, dataChannelName, DataType.String, RefreshTimeInMs);
                    sensor.ControlStateDataChannel = controlStateDataChannel;
                    DataChannels.Add(dataChannelName, controlStateDataChannel);

                    // Create heater percent data channel
                    dataChannelName = HeaterPercentDataChannelName + " (Sensor: " + sensor.Uid + ")";
                    DataChannel sensorHeaterPercentDataChannel = new(Name, dataChannelName, dataChannelName, DataType.Double, RefreshTimeInMs);
                    sensor.HeaterPercentDataChannel = sensorHeaterPercentDataChannel;
                    DataChannels.Add(dataChannelName, sensorHeaterPercentDataChannel);
                }
            }

            // Every heater gets power and percent channels, whether or not a sensor is paired with
            // it.
            foreach (MercuryItcHeater heater in heaters.Values)
            {
                // Create heater power data channel
                string dataChannelName = HeaterPowerDataChannelName + " (Heater: " + heater.Uid + ")";
                DataChannel heaterPowerDataChannel = new(Name, dataChannelName, dataChannelName, DataType.Double, RefreshTimeInMs);
                heater.HeaterPowerDataChannel = heaterPowerDataChannel;
                DataChannels.Add(dataChannelName, heaterPowerDataChannel);

                // Create heater percent data channel
                dataChannelName = HeaterPercentDataChannelName + " (Heater: " + heater.Uid + ")";
                DataChannel heaterPercentDataChannel = new(Name, dataChannelName, dataChannelName, DataType.Double, RefreshTimeInMs);
                heater.HeaterPercentDataChannel = heaterPercentDataChannel;
                DataChannels.Add(dataChannelName, heaterPercentDataChannel);
            }

            // Hands all channels to the data feed engine in one call after the dictionary is
            // complete.
            dataFeedEngine.AddRange(DataChannels.Values);
        }

        /// <summary>
        /// Builds the text shown for the finish step, in the same order and under the same
        /// conditions as DoFinishOperations. The two parts are joined with ", ".
        /// </summary>
        private string GetFinishOperationDescription()
        {
            string output = string.Empty;
            bool includeComma = false;

            if (MercuryItcSettings.ApplyGoToTemperatureAtFinish &&
                !string.IsNullOrEmpty(DefaultTemperatureSensor) &&
                temperatureSensors.TryGetValue(DefaultTemperatureSensor, out MercurySensor sensor))
            {
                // The target is converted to the default sensor's units only for this text;
                // DoFinishOperations passes the unconverted setting to GoToTemperature.
                Temperature convertedTemperature = MercuryItcSettings.TargetTemperatureAtFinish.ConvertTo(sensor.Units);

                output += $"Go to temperature {convertedTemperature} on default sensor.";

                includeComma = true;
            }

            if (MercuryItcSettings.TurnOffHeatersAtFinish)
            {
                if (includeComma)
                {
                    output += ", ";
                }

                output += "Turn off all heaters at finish";
            }

            // When neither finish action is enabled, the fixed text "No changes to instrument" is
            // returned instead of an empty string.
            return string.IsNullOrEmpty(output) ? "No changes to instrument" : output;
        }

        /// <summary>
        /// Runs at the end of a measurement, in the order that GetFinishOperationDescription lists.
        /// A cancel through the token stops a go-to that is still waiting.
        /// </summary>
        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            // The go-to runs only when the default sensor exists in the current map, so a driver
            // that never connected skips it instead of throwing.
            if (MercuryItcSettings.ApplyGoToTemperatureAtFinish &&
                !string.IsNullOrEmpty(DefaultTemperatureSensor) &&
                temperatureSensors.ContainsKey(DefaultTemperatureSensor))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // While the blocking go-to runs, a cancel of the finish token calls
                // CancelLongRunningProcesses, which cancels the driver's own source and stops the
                // wait loop. Disposing the registration afterwards keeps a later cancel of this
                // token from reaching a different go-to.
                using (cancellationToken.Register(CancelLongRunningProcesses))
                {
                    GoToTemperature(MercuryItcSettings.TargetTemperatureAtFinish);
                }
            }

            // Runs after the go-to has returned, so with both options set the heaters are switched
            // off only once the target has settled.
            if (MercuryItcSettings.TurnOffHeatersAtFinish)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TurnAllHeatersOff();
            }
        }

        private T GetDeviceSimulator<T>(string uid) where T : MercuryItcDeviceSimulator
        {
            // Looks up the simulator's device object for a uid; the type argument selects sensor
            // or heater simulator.
            return Simulator.GetDevice<T>(uid);
        }

        /// <summary>
        /// Returns false on an invalid catalog reply, and the Connected setter then disconnects.
        /// The connection check passes during connect because the setter sets base.Connected to
        /// true first.
        /// </summary>
        private bool ReadSystemCatalog()
        {
            ThrowIfNotConnected();

            const string catalogCommand = "READ:SYS:CAT";

            // The simulated catalog is built from the simulator's configuration, so both paths go
            // through the same parsing.
            string reply = IsSimulated
                ? MercuryItcSimulator.BuildSystemCatalog(Simulator.SystemConfiguration)
                : Query(catalogCommand);

            string catalogResponse = MercuryScpiHelper.ParseResponse(catalogCommand, reply);

            if (!ResponseIsValid(catalogCommand, catalogResponse))
            {
                return false;
            }

            // The raw reply, not the parsed response, is what is split into devices; the parsed
            // text serves only for the validity check.
            BuildMercuryDevices(reply);

            return true;
        }

        /// <summary>
        /// Queries each catalog device for its description and builds a MercurySensor or
        /// MercuryItcHeater from it. Devices with invalid replies are skipped, and paths that are
        /// neither sensors nor heaters are kept only in MercuryDevices.
        /// </summary>
        private void BuildMercuryDevices(string catalogResponse)
        {
            MercuryDevices = GetMercuryDevices(catalogResponse);

            temperatureSensors.Clear();
            heaters.Clear();

            foreach (string device in MercuryDevices)
            {
                string command = "READ:" + device;
                
                // For a path such as "DEV:X1:TEMP" the command is "READ:DEV:X1:TEMP"; in
                // simulation the simulator answers the same command text.
                string reply = IsSimulated ? Simulator.GetDeviceDescription(command) : Query(command);
                
                string response = MercuryScpiHelper.ParseResponse(command, reply);
                
                if (!ResponseIsValid(command, response))
                {
                    continue;
                }

                // Classifies by substrings of the path, so "DEV:X1:TEMP" becomes a sensor and
                // "DEV:H1:HTR" a heater.
                if (device.Contains("DEV") && device.Contains("TEMP"))
                {
                    MercurySensor sensor = new(device, response);

                    // Dictionary.Add throws ArgumentException if two devices give the same Uid,
                    // which fails the connect.
                    temperatureSensors.Add(sensor.Uid, sensor);
                }
                else if(device.Contains("DEV") && device.Contains("HTR"))
                {
                    MercuryItcHeater heater = new(device, response);

                    heaters.Add(heater.Uid, heater);
                }
            }
        }

        /// <summary>
        /// Connecting fails when the catalog yielded no sensors or when the settings name a default
        /// sensor that is not among them. Both cases are logged at debug level.
        /// </summary>
        private bool ValidateDefaultDevices()
        {
            ThrowIfNotConnected();

            if (temperatureSensors.Count == 0)
            {
                Log("No temperature sensors found.", Category.Debug);
                return false;
            }

            if (!temperatureSensors.ContainsKey(MercuryItcSettings.DefaultTemperatureSensor))
            {
                Log("Default temperature sensor not found.", Category.Debug);
                return false;
            }

            return true;
        }

        private MercuryItcHeater GetHeaterByNickname(string heaterNickname)
        {
            try
            {
                // First throws InvalidOperationException when no heater matches; the catch
                // rethrows with the nickname in the message.
                KeyValuePair<string, MercuryItcHeater> kvp = heaters.First(h => h.Value.Nickname == heaterNickname);

                return kvp.Value;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to find heater with Nickname: " + '"' + heaterNickname + '"' + ".", e);
            }
        }

        /// <summary>
        /// Starts a go-to and blocks the caller until the control state reaches Settled or the wait
        /// is cancelled. The state changes come from the timer tick, in UpdateTemperatureRampStatus
        /// and UpdateSettleStatus, so the refresh timer must be running for this call to return.
        /// </summary>
        private void DoGoToTemperature(string controlUid, Temperature temperature, double? rampRateInDegreesPerMinute)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);
            // Cancels any earlier wait before replacing the source, so two blocking go-to calls
            // never wait at the same time.
            cancellationTokenSource.SafeCancel();

            CancellationTokenSource lastCancellationTokenSource = cancellationTokenSource;
            cancellationTokenSource = new CancellationTokenSource();
            // The old source is disposed only after the new one is stored, so
            // CancelLongRunningProcesses never sees a disposed source in the field.
            lastCancellationTokenSource?.Dispose();
            CancellationToken token = cancellationTokenSource.Token;

            Task task = Task.Factory.StartNew(() =>
            {
                // A ramp rate selects the rate-controlled overload; without one the setpoint is
                // written directly.
                if (rampRateInDegreesPerMinute.HasValue)
                {
                    StartGoToTemperature(controlUid, temperature, rampRateInDegreesPerMinute.Value);
                }
                else
                {
                    StartGoToTemperature(controlUid, temperature);                
                }

                // The first loop waits out Ramping; the second then waits for Settled, passing
                // through Settling.
                while (GetControlState(controlUid) == TemperatureControlState.Ramping)
                {
                    Log("==>Waiting for setpoint ramp", Category.Debug);
                    // The delay takes the token too, so a cancel ends the wait at once instead of
                    // after the remaining period.
                    Task.Delay(TimeSpan.FromMilliseconds(RefreshTimeInMs), token).Wait(token);
                }
                Log("==>Setpoint ramp task done", Category.Debug);
                while (GetControlState(controlUid) != TemperatureControlState.Settled)
                {
                    Log("==>Waiting to get to and settle at setpoint", Category.Debug);
                    Task.Delay(TimeSpan.FromMilliseconds(RefreshTimeInMs), token).Wait(token);
                }

                Log("==>At setpoint", Category.Debug);
            }, token);

            // On cancellation Wait throws OperationCanceledException, so the completion log below
            // is skipped.
            task.Wait(token);
            Log("GoToTemperature complete", Category.Info);

            if (task.Exception != null)
            {
                throw task.Exception.InnerExceptions.First();
            }
        }

        /// <summary>
        /// One settle step per tick while a sensor is Settling. The timeout counter advances on
        /// every step, while the assertion counter restarts whenever the temperature leaves the
        /// band. Either a timeout or a long enough stay in the band ends in Settled.
        /// </summary>
        private void UpdateSettleStatus(string sensorUid)
        {
            void StopTemperatureRamp()
            {
                // Both exits set Settled, so a timeout also releases a blocking DoGoToTemperature
                // wait.
                temperatureSensors[sensorUid].ControlState = TemperatureControlState.Settled;
                temperatureSensors[sensorUid].MinimumAssertionTimeIterationCount = 0;
                temperatureSensors[sensorUid].SettleTimeoutIterationCount = 0;
            }

            if (temperatureSensors[sensorUid].ControlState != TemperatureControlState.Settling)
            {
                return;
            }

            Log("Settle iteration for sensor " + sensorUid + ": " + temperatureSensors[sensorUid].SettleTimeoutIterationCount, Category.Debug);

            Temperature temperature = temperatureSensors[sensorUid].LastTemperature;

            // A reading without a value throws; the tick handler catches the exception, logs it
            // and sets Connected to false.
            if (!temperature.Value.HasValue)
            {
                throw new InvalidOperationException($"Invalid temperature value for sensor: {sensorUid}.");
            }

            // Exit settle state on timeout.
            if ((RefreshTimeInMs * temperatureSensors[sensorUid].SettleTimeoutIterationCount++ / 1000.0) > SettleTimeoutInSeconds)
            {
                // The count is post-incremented, so the first step sees 0 s. With a 60 s timeout,
                // 500 * 121 / 1000 = 60.5 > 60, so the 122nd settling step ends the settle.
                Log($"Settle timeout for sensor: {sensorUid} (temperature = {temperature}).", Category.Debug);
                StopTemperatureRamp();

                return;
            }

            Temperature setpointTemperature = temperatureSensors[sensorUid].LastSetpoint;

            // Reset assertion time (if needed) and exit on temperature out of band.
            if (!IsInSettleBand(sensorUid, temperature))
            {
                Log($"Temperature out of settle band for sensor: {sensorUid} (temperature = {temperature}, settle setpoint = {setpointTemperature}, settle band = {SettleBandInDegrees} " +
                    $"degrees). Reset minimum assertion time.", Category.Debug);

                // Only the assertion count restarts; the timeout count keeps running, so a
                // temperature that oscillates still ends by timeout.
                temperatureSensors[sensorUid].MinimumAssertionTimeIterationCount = 0;

                return;
            }

            // Exit settle state on temperature maintained over user-specified time.
            double assertionTime = (RefreshTimeInMs * temperatureSensors[sensorUid].MinimumAssertionTimeIterationCount++ / 1000.0);

            // Assertion time is taken from the count before the increment. With a 10 s minimum,
            // counts 0 to 20 give 0 to 10 s and keep waiting, and count 21 gives 10.5 s, so the
            // 22nd consecutive in-band step settles.
            if (assertionTime <= MinimumAssertionTimeInSeconds)
            {
                Log($"Temperature in settle band for sensor: {sensorUid} (temperature = {temperature}, settle setpoint = {setpointTemperature}, settle band = {SettleBandInDegrees} " +
                    $"degrees, assertion time = {assertionTime} of {MinimumAssertionTimeInSeconds} s).", Category.Debug);

                return;
            }

            Log($"Settle successful for sensor: {sensorUid} (temperature = {temperature}, settle setpoint = {setpointTemperature}).", Category.Debug);
            StopTemperatureRamp();
        }

        /// <summary>
        /// While Ramping, switches the sensor to Settling once its temperature is within
        /// SettleBandInDegrees of the last setpoint.
        /// </summary>
        private void UpdateTemperatureRampStatus(string sensorUid)
        {
            // Exit if not ramping.
            if (temperatureSensors[sensorUid].ControlState != TemperatureControlState.Ramping)
            {
                return;
            }

            Temperature temperature = temperatureSensors[sensorUid].LastTemperature;

            // Exit if temperature not valid.
            if (temperature == null)
            {
                // A missing reading leaves the state Ramping until a later tick provides one.
                return;
            }

            if (!IsInSettleBand(sensorUid, temperature))
            {
                Log($"Output temperature is ramping (current temperature = {temperature})", Category.Debug);

                return;
            }

            // The tick handler checks Settling right after this call, so the first settle step
            // runs on the same tick.
            PrepareForSettle(sensorUid);
        }

        /// <summary>
        /// Enters Settling with both counters at zero, so timeout and assertion time are measured
        /// from this moment.
        /// </summary>
        private void PrepareForSettle(string sensorUid)
        {
            temperatureSensors[sensorUid].ControlState = TemperatureControlState.Settling;
            Log("Starting settle for sensor: " + sensorUid, Category.Info);
            temperatureSensors[sensorUid].SettleTimeoutIterationCount = 0;
            temperatureSensors[sensorUid].MinimumAssertionTimeIterationCount = 0;
        }

        /// <summary>
        /// Compares the two numeric values directly, with no unit conversion, and throws through
        /// Nullable.Value if either has no value. With setpoint 300, band 0.5 and reading 299.6,
        /// the difference is 0.4, so the reading is in band.
        /// </summary>
        private bool IsInSettleBand(string sensorUid, Temperature temperature)
        {
            Temperature setpointTemperature = temperatureSensors[sensorUid].LastSetpoint;

            double kelvin = temperature.Value.Value;

            return Math.Abs(setpointTemperature.Value.Value - kelvin) <= SettleBandInDegrees;
        }

        /// <summary>
        /// Called by both StartGoToTemperature overloads before any command is sent; clearing the
        /// counters keeps the next settle from inheriting old counts.
        /// </summary>
        private void SetRampingState(string sensorUid)
        {
            temperatureSensors[sensorUid].ControlState = TemperatureControlState.Ramping;
            temperatureSensors[sensorUid].SettleTimeoutIterationCount = 0;
            temperatureSensors[sensorUid].MinimumAssertionTimeIterationCount = 0;
        }

        /// <summary>
        /// Writes one sensor's current readings, and those of its paired heater, to their data
        /// channels. It does nothing when disconnected, and uses the simulator's device objects
        /// instead of queries when simulated.
        /// </summary>
        private void RefreshSensorHeaterValues(MercurySensor sensor)
        {
            if (!Connected)
            {
                return;
            }

            string sensorUid = sensor.Uid;

            // Looked up before the simulated branch because the local DoSimulatedRefresh also uses
            // it; this can be null when no heater shares the sensor's nickname.
            MercuryItcHeater associatedHeater = GetAssociatedHeater(sensorUid);
            
            if (IsSimulated)
            {
                DoSimulatedRefresh();
                return;
            }

            if (sensor.IsControlLoop)
            {
                if (associatedHeater == null)
                {
                    return;
                }

                string heaterUid = associatedHeater.Uid;

                // A single query reads four values: sensor temperature, loop setpoint, heater
                // percent and heater power. The reply is split on commas in that order.
                string command = "READ:DEV:" + sensorUid + ":TEMP:SIG:TEMP" +
                                 ":DEV:" + sensorUid + ":TEMP:LOOP:TSET" +
                                 ":DEV:" + heaterUid + ":HTR:SIG:PERC" +
                                 ":DEV:" + heaterUid + ":HTR:SIG:POWR";

                string reply = Query(command);

                string[] response = MercuryScpiHelper.ParseResponse(command, reply).Split(',');

                // Any reply without exactly four fields updates no channel on this tick.
                if (response.Length != 4)
                {
                    return;
                }

                Temperature temperature = MercuryScpiHelper.ResolveTemperature(response[0]);

                sensor.TemperatureDataChannel.UpdateCurrentValue(temperature);

                Temperature setPointTemperature = MercuryScpiHelper.ResolveTemperature(response[1]);

                sensor.SetPointDataChannel.UpdateCurrentValue(setPointTemperature);

                // Item1 is the numeric part of a value with units. Heater percent goes only to the
                // sensor's channel here, and heater power only to the heater's channel.
                double heaterPercent = MercuryScpiHelper.ResolveStringValueWithUnits(response[2]).Item1;

                sensor.HeaterPercentDataChannel.UpdateCurrentValue(heaterPercent);

                double heaterPower = MercuryScpiHelper.ResolveStringValueWithUnits(response[3]).Item1;

                associatedHeater.HeaterPowerDataChannel.UpdateCurrentValue(heaterPower);
            
                // The control state comes from the driver's own state machine, not from the
                // instrument.
                sensor.ControlStateDataChannel.UpdateCurrentValue(sensor.ControlState);
            }
            else
            {
                // Sensors without a control loop have only a temperature channel, so only
                // temperature is read.
                string command = "READ:DEV:" + sensorUid + ":TEMP:SIG:TEMP";

                string reply = Query(command);

                Temperature temperature = MercuryScpiHelper.ResolveTemperature(MercuryScpiHelper.ParseResponse(command, reply));

                sensor.TemperatureDataChannel.UpdateCurrentValue(temperature);
            }
            return;

            void DoSimulatedRefresh()
            {
                MercuryItcSensorSimulator simulatorDevice = GetDeviceSimulator<MercuryItcSensorSimulator>(sensor.Uid);

                sensor.TemperatureDataChannel.UpdateCurrentValue(simulatorDevice.Temperature);
        
                if (!sensor.IsControlLoop)
                {
                    return;
                }

                sensor.SetPointDataChannel.UpdateCurrentValue(simulatorDevice.SetPoint);
                sensor.ControlStateDataChannel.UpdateCurrentValue(sensor.ControlState);

                if (associatedHeater == null)
                {
                    return;
                }

                // The simulator's heater fraction is scaled by 100, e.g. 0.25 becomes 25, and
                // written to both the sensor's and the heater's percent channels.
                double heaterPercent = simulatorDevice.HeaterPercent * 100.0;

                sensor.HeaterPercentDataChannel.UpdateCurrentValue(heaterPercent);
                associatedHeater.HeaterPercentDataChannel.UpdateCurrentValue(heaterPercent);

                MercuryHeaterSimulator heaterSimulatorDevice = GetDeviceSimulator<MercuryHeaterSimulator>(associatedHeater.Uid);

                associatedHeater.HeaterPowerDataChannel.UpdateCurrentValue(heaterSimulatorDevice.HeaterPower);
            }
        }

        /// <summary>
        /// Refreshes each sensor in turn, then advances that sensor's ramp and settle state.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Skips a tick that arrives while a refresh is still in progress, or one that arrives
            // after the timer was stopped.
            if (inTimerTick || !refreshTimer.IsEnabled)
            {
                return;
            }

            foreach (MercurySensor sensor in temperatureSensors.Values)
            {
                DoTimerTick(sensor);
            }

            return;

            void DoTimerTick(MercurySensor sensor)
            {               
                try
                {
                    // Set per sensor inside the try and cleared in finally, so the guard is
                    // released even when the refresh throws.
                    inTimerTick = true;

                    RefreshSensorHeaterValues(sensor);

                    if (!sensor.IsControlLoop)
                    {
                        return;
                    }

                    MercuryItcHeater associatedHeater = GetAssociatedHeater(sensor.Uid);

                    if (associatedHeater == null)
                    {
                        return;
                    }

                    // The state is read through the heater uid because GetControlState takes a
                    // control name and maps it back to the paired sensor.
                    if (GetControlState(associatedHeater.Uid) == TemperatureControlState.Ramping)
                    {
                        UpdateTemperatureRampStatus(sensor.Uid);
                    }

                    if (GetControlState(associatedHeater.Uid) == TemperatureControlState.Settling)
                    {
                        UpdateSettleStatus(sensor.Uid);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and ends the connection. The Connected setter then
                    // stops the timer, and later sensors in the same tick find the driver
                    // disconnected.
                    platformLogger.Log(ex.ToString(), Category.Exception);
                    Connected = false;
                }
                finally
                {
                    inTimerTick = false;
                }
            }
        }
        #endregion
        #region Public Instruments
        public override string DriverName { get; }

        public override string FriendlyName => "Mercury iTC";

        public override string License => "oxford";

        /// <summary>
        /// Casts the base Settings; this throws InvalidCastException if some other settings type
        /// was assigned.
        /// </summary>
        public MercuryItcSettings MercuryItcSettings => (MercuryItcSettings)Settings;

        /// <summary>
        /// Connecting runs a fixed sequence: base connection, catalog read, default check,
        /// settings, channels, then the timer. On any failure, listeners are notified, the timer is
        /// stopped, the base connection is dropped and an error dialog is shown.
        /// </summary>
        public override bool Connected
        {
            get => base.Connected;
            set
            {
                void DisconnectMercuryItc()
                {
                    refreshTimer.Stop();
                    base.Connected = false;
                }

                // Setting the current value again does nothing, so a repeated disconnect does not
                // notify listeners a second time.
                if (Connected == value)
                {
                    return;
                }

                // The simulator follows the connection state in both directions, before any
                // catalog read uses it.
                if (IsSimulated)
                {
                    Simulator.Connected = value;
                }

                if (value)
                {
                    // Set before the catalog read because ReadSystemCatalog and
                    // ValidateDefaultDevices fail when not connected.
                    base.Connected = true;
                    Log("Connected", Category.Info);

                    if (!ReadSystemCatalog())
                    {
                        OnConnectedComplete();
                        DisconnectMercuryItc();
                        MonitorPaneTemplate.ShowErrorDialog("Instrument Error", "Unable to read valid system catalog from instrument.", MessageBoxImage.Warning, "", null);
                        return;
                    }

                    if (!ValidateDefaultDevices())
                    {
                        OnConnectedComplete();
                        DisconnectMercuryItc();
                        MonitorPaneTemplate.ShowErrorDialog("Driver Settings Error", "Default temperature sensor and/or heater specified in settings do not match configuration found on instrument.", MessageBoxImage.Warning, "", null);
                        return;
                    }

                    // ApplySettings must come before InstantiateDataChannels, which marks the
                    // default sensor's channel, and the timer starts last so that no tick runs
                    // before the channels exist.
                    ApplySettings();
                    InstantiateDataChannels();
                    refreshTimer.Start();
                    OnConnectedComplete();
                    return;
                }

                // A request to disconnect notifies listeners and then stops the timer and the base
                // connection.
                OnConnectedComplete();
                DisconnectMercuryItc();
            }
        }

        /// <summary>
        /// Live views of the maps, so a reconnect that rebuilds the maps is visible through them.
        /// </summary>
        public IReadOnlyCollection<MercurySensor> MercuryTemperatureSensors => temperatureSensors.Values;

        public IReadOnlyCollection<MercuryItcHeater> MercuryHeaters => heaters.Values;

        /// <summary>
        /// Copied from settings by ApplySettings on each connect; UpdateSettleStatus reads these
        /// three values on every settle step.
        /// </summary>
        [Scriptable]
        public double SettleBandInDegrees { get; private set; }

        [Scriptable]
        public double MinimumAssertionTimeInSeconds { get; private set; }

        [Scriptable]
        public double SettleTimeoutInSeconds { get; private set; }

        /// <summary>
        /// Every device path from the last catalog, including those that were neither sensor nor
        /// heater.
        /// </summary>
        public List<string> MercuryDevices { get; private set; }

        /// <summary>
        /// The scriptable shortcuts below act on the default sensor or the default control chosen
        /// by ApplySettings.
        /// </summary>
        [Scriptable]
        public Temperature Temperature => GetTemperature(DefaultTemperatureSensor);

        [Scriptable]
        public double HeaterPower => GetHeaterPower(DefaultTemperatureControl);

        [Scriptable]
        public double HeaterPercent => GetHeaterPercent(DefaultTemperatureControl);

        [Scriptable]
        public Temperature MaxTemperature => GetMaxTemperature(DefaultTemperatureControl);

        [Scriptable]
        public Temperature SetPointTemperature => GetSetPointTemperature(DefaultTemperatureControl);

        [Scriptable]
        public bool IsTemperatureRamping => GetIsTemperatureRamping(DefaultTemperatureControl);

        [Scriptable]
        public TemperatureControlState ControlState => GetControlState(DefaultTemperatureControl);

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureSensors => temperatureSensors.Keys;

        [Scriptable]
        public string DefaultTemperatureSensor { get; private set; }

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureControls => heaters.Keys;

        /// <summary>
        /// Remains null when the default sensor has no control loop, so the control shortcuts then
        /// fail name validation.
        /// </summary>
        [Scriptable]
        public string DefaultTemperatureControl { get; private set; }

        public bool ShowHeaterMonitors { get; private set; }

        /// <summary>
        /// Created on first use from the settings at that moment; later settings changes do not
        /// recreate it.
        /// </summary>
        private MercuryItcSimulator Simulator => simulator ??= simulatorFactory(MercuryItcSettings);

        /// <summary>
        /// Returns an empty string for every input.
        /// </summary>
        [Scriptable]
        public string GetTemperatureSensorFriendlyName(string inputChannel)
        {
            return string.Empty;
        }

        public double GetTemperatureInSensorUnits(string sensorUid)
        {
            // Throws NotSupportedException for every call.
            throw new NotSupportedException("Sensor units are not supported by this driver.");
        }

        /// <summary>
        /// Reads one sensor's temperature, validating the connection and the sensor name first.
        /// </summary>
        [Scriptable]
        public Temperature GetTemperature(string sensorUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfSensorNameNotValid(sensorUid);

            if (IsSimulated)
            {
                return Simulator.GetTemperature(sensorUid);
            }

            string command = "READ:DEV:" + sensorUid + ":TEMP:SIG:TEMP";

            string response = QueryAndExtract(command);

            return MercuryScpiHelper.ResolveTemperature(response);
        }

        /// <summary>
        /// Reads the heater output and returns only the numeric part, dropping the units.
        /// </summary>
        [Scriptable]
        public double GetHeaterPower(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            if (IsSimulated)
            {
                return Simulator.GetHeaterPower(controlUid);
            }

            string command = "READ:DEV:" + controlUid + ":HTR:SIG:POWR";

            string reply = QueryAndExtract(command);

            (double value, _) = MercuryScpiHelper.ResolveStringValueWithUnits(reply);

            return value;
        }

        /// <summary>
        /// Reads the same power value as GetHeaterPower and divides it by the heater's configured
        /// maximum, parsed from MaxPowerInWatts. The result is a fraction: 2.5 W against a 10 W
        /// maximum gives 0.25.
        /// </summary>
        [Scriptable]
        public double GetHeaterPercent(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            double value;

            if (IsSimulated)
            {
                value = Simulator.GetHeaterPower(controlUid);
            }
            else
            {
                string command = "READ:DEV:" + controlUid + ":HTR:SIG:POWR";

                string reply = QueryAndExtract(command);

                (value, _) = MercuryScpiHelper.ResolveStringValueWithUnits(reply);
            }

            (double powerValue, _) = MercuryScpiHelper.ResolveStringValueWithUnits(heaters[controlUid].MaxPowerInWatts);

            // A zero maximum would make the division meaningless, so it throws
            // OperationFailedException instead.
            if (MathHelper.AreEqual(0.0, powerValue))
            {
                throw new OperationFailedException("Unable to calculate heater percent.");
            }

            return value / powerValue;
        }

        /// <summary>
        /// Reads the calibration limit of the sensor paired with the control; the simulated path
        /// returns a fixed 675 in the sensor's units.
        /// </summary>
        [Scriptable]
        public Temperature GetMaxTemperature(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            MercurySensor sensor = GetAssociatedSensor(controlUid);

            if (sensor == null)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
            }

            if (IsSimulated)
            {
                return Temperature.Create(675, sensor.Units);
            }

            string command = "READ:DEV:" + sensor.Uid + ":TEMP:CAL:HOTL";

            string reply = QueryAndExtract(command);

            return MercuryScpiHelper.ResolveTemperature(reply);
        }

        /// <summary>
        /// The setpoint belongs to the paired sensor's loop, so the control uid is first mapped to
        /// that sensor.
        /// </summary>
        [Scriptable]
        public Temperature GetSetPointTemperature(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            MercurySensor sensor = GetAssociatedSensor(controlUid);

            if (sensor == null)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
            }

            if (IsSimulated)
            {
                return Simulator.GetSetPoint(sensor.Uid);
            }

            string command = "READ:DEV:" + sensor.Uid + ":TEMP:LOOP:TSET";

            string reply = QueryAndExtract(command);

            return MercuryScpiHelper.ResolveTemperature(reply);
        }

        /// <summary>
        /// Reports Settling as ramping too, so this stays true until the state machine reaches
        /// Settled.
        /// </summary>
        [Scriptable]
        public bool GetIsTemperatureRamping(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            try
            {
                MercurySensor sensor = GetAssociatedSensor(controlUid);

                if (sensor == null)
                {
                    throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
                }

                return sensor.ControlState == TemperatureControlState.Ramping
                       || sensor.ControlState == TemperatureControlState.Settling;
            }
            catch (Exception ex)
            {
                // The inner throw for a missing sensor is caught here as well, so callers always
                // get InvalidOperationException, with any inner cause attached.
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.", ex);
            }
        }

        [Scriptable]
        public TemperatureControlState GetControlState(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            try
            {
                MercurySensor sensor = GetAssociatedSensor(controlUid);

                if (sensor == null)
                {
                    throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
                }

                return sensor.ControlState;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.", ex);
            }
        }

        /// <summary>
        /// Unlike the other control getters, this one does not check the connection.
        /// </summary>
        [Scriptable]
        public string GetAssociatedSensorName(string controlName)
        {
            this.ThrowIfControlNameNotValid(controlName);

            return GetAssociatedSensor(controlName).Uid;
        }

        /// <summary>
        /// Both one-argument overloads act on DefaultTemperatureControl.
        /// </summary>
        [Scriptable]
        public void StartGoToTemperature(Temperature temperature)
        {
            StartGoToTemperature(DefaultTemperatureControl, temperature);
        }

        [Scriptable]
        public void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            StartGoToTemperature(DefaultTemperatureControl, temperature, rampRateInDegreesPerMinute);
        }

        /// <summary>
        /// Starts a go-to without a ramp and returns without waiting. The sensor is put into
        /// Ramping before any command is sent, so the next tick begins tracking it.
        /// </summary>
        [Scriptable]
        public void StartGoToTemperature(string controlUid, Temperature temperature)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            MercurySensor sensor = GetAssociatedSensor(controlUid);

            if (sensor == null)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
            }

            SetRampingState(sensor.Uid);

            if (IsSimulated)
            {
                // The simulator is given a fixed rate of 20 where the instrument path disables
                // rate control.
                Simulator.StartGoToTemperature(sensor.Uid, temperature, 20);
                return;
            }

            // Disable rate control (tC natively operates this way, i.e., only network API gets this behavior)
            string command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:RENA:OFF";

            QueryAndExtract(command);

            // Set temperature
            command = $"SET:DEV:{sensor.Uid}:TEMP:LOOP:TSET:{temperature.Value?.ToString(CultureInfo.InvariantCulture)}";

            // The value is written with invariant culture, so the decimal separator is always '.';
            // the number is sent as is, without unit conversion.
            QueryAndExtract(command);

            // Enable temperature control loop
            command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:ENAB:ON";

            QueryAndExtract(command);
        }

        /// <summary>
        /// Starts a rate-limited go-to without waiting. The order matters: set the rate, move the
        /// setpoint to the current reading, enable rate control, then write the target, so the ramp
        /// starts from the present temperature.
        /// </summary>
        [Scriptable]
        public void StartGoToTemperature(string controlUid, Temperature temperature, double rampRateInDegreesPerMinute)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            MercurySensor sensor = GetAssociatedSensor(controlUid);

            if (sensor == null)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
            }

            // Checked here because the simulator and the setpoint command both read the
            // temperature value.
            if (temperature == null)
            {
                throw new InvalidOperationException("Temperature cannot be null.");
            }

            SetRampingState(sensor.Uid);

            if (IsSimulated)
            {
                Simulator.StartGoToTemperature(sensor.Uid, temperature, rampRateInDegreesPerMinute);

                return;
            }

            // Set ramp rate in K/min
            string command = $"SET:DEV:{sensor.Uid}:TEMP:LOOP:RSET:{rampRateInDegreesPerMinute.ToString(CultureInfo.InvariantCulture)}";

            // The rate is written with invariant culture, so a value such as 1.5 is sent as "1.5".
            QueryAndExtract(command);

            // Get current temperature ("flash" setpoint as temperature controller likely is not settled at setpoint)
            command = "READ:DEV:" + sensor.Uid + ":TEMP:SIG:TEMP";

            string reply = QueryAndExtract(command);

            // The current reading is sent back as the setpoint in the same string form it arrived
            // in.
            string temperatureString = MercuryScpiHelper.ResolveStringValueResponse(reply);

            command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:TSET:" + temperatureString;

            QueryAndExtract(command);

            // Enable rate control
            command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:RENA:ON";

            QueryAndExtract(command);

            // Set temperature
            command = $"SET:DEV:{sensor.Uid}:TEMP:LOOP:TSET:{temperature.Value?.ToString(CultureInfo.InvariantCulture)}";

            // With rate control now on, this setpoint is approached at the rate set above.
            QueryAndExtract(command);

            // Enable temperature control loop
            command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:ENAB:ON";

            QueryAndExtract(command);
        }

        /// <summary>
        /// The GoToTemperature overloads block until settled, through DoGoToTemperature; a null
        /// ramp rate selects the unramped start.
        /// </summary>
        [Scriptable]
        public void GoToTemperature(Temperature temperature)
        {
            DoGoToTemperature(DefaultTemperatureControl, temperature, null);
        }

        [Scriptable]
        public void GoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            DoGoToTemperature(DefaultTemperatureControl, temperature, rampRateInDegreesPerMinute);
        }

        [Scriptable]
        public void GoToTemperature(string controlUid, Temperature temperature)
        {
            DoGoToTemperature(controlUid, temperature, null);
        }

        [Scriptable]
        public void GoToTemperature(string controlUid, Temperature temperature, double rampRateInDegreesPerMinute)
        {
            DoGoToTemperature(controlUid, temperature, rampRateInDegreesPerMinute);
        }

        /// <summary>
        /// Disables the loop and forces heater output to zero. The driver state then becomes
        /// Unknown, which the timer tick treats as neither ramping nor settling.
        /// </summary>
        [Scriptable]
        public void TurnHeaterOff(string controlUid)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlUid);

            MercurySensor sensor = GetAssociatedSensor(controlUid);

            if (sensor == null)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.");
            }

            if (IsSimulated)
            {
                simulator.TurnHeaterOff(sensor.Uid);
                // The simulated path sets the same Unknown state as the instrument path.
                sensor.ControlState = TemperatureControlState.Unknown;

                return;
            }

            // Disable temperature control loop
            string command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:ENAB:OFF";

            QueryAndExtract(command);

            // Force at zero
            command = "SET:DEV:" + sensor.Uid + ":TEMP:LOOP:HSET:0";

            // Runs after the loop is disabled, so the zero output is not overridden by the loop.
            QueryAndExtract(command);

            sensor.ControlState = TemperatureControlState.Unknown;
        }

        /// <summary>
        /// Switches the heaters off one by one; a heater with no paired sensor throws and stops the
        /// loop for the heaters after it.
        /// </summary>
        [Scriptable]
        public void TurnAllHeatersOff()
        {
            foreach (MercuryItcHeater heater in heaters.Values)
            {
                TurnHeaterOff(heater.Uid);
            }
        }

        /// <summary>
        /// Maps a control (heater uid) to the first sensor whose heater nickname matches. It
        /// returns null when none matches, and throws InvalidOperationException for an unknown
        /// control uid.
        /// </summary>
        public MercurySensor GetAssociatedSensor(string controlUid)
        {
            try
            {
                MercuryItcHeater heater = heaters[controlUid];

                return temperatureSensors.Values.FirstOrDefault(s => s.HeaterNickname == heater.Nickname);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Unable to find control or associated temperature sensor: {'"'}{controlUid}{'"'}.", e);
            }
        }

        /// <summary>
        /// The reverse pairing: it returns the first heater whose nickname matches the sensor's
        /// HeaterNickname, or null when none does, and throws for an unknown sensor uid.
        /// </summary>
        public MercuryItcHeater GetAssociatedHeater(string sensorUid)
        {
            try
            {
                MercurySensor sensor = temperatureSensors[sensorUid];

                return heaters.Values.FirstOrDefault(h => h.Nickname == sensor.HeaterNickname);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Unable to find sensor or associated heater: {'"'}{sensorUid}{'"'}.", e);
            }
        }
        #endregion
    }
}
