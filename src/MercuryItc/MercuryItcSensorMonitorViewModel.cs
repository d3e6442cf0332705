/*
 * Drives one sensor's monitor. Every sensor shows its temperature; control loops also show
 * setpoint, heater percent and control state. Each value comes from a weak handler on one of the
 * sensor's data channels. Each handler ignores changes to properties other than Value, ignores all
 * changes while the pane's refresh timer is off, and reports exceptions to the pane template
 * rather than throwing them. When this sensor is the default sensor in settings, its temperature
 * and control state also become the pane's headline value and status. A click opens a setpoint
 * dialog and starts a go-to-temperature on the associated heater.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;
using PrisaDex.Shared;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Mvvm;

namespace PrisaDex.MercuryItc
{
    public class MercuryItcSensorMonitorViewModel : BindableBase
    {
        private const string NotAvailableValue = "--";

        /// <summary>
        /// The pane's owner is captured here and is cast to a Window only when the setpoint dialog
        /// is shown.
        /// </summary>
        private readonly object owner;
        private readonly MercuryItcDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly IUserPreferences userPreferences;
        private readonly MercurySensor sensor;
        /// <summary>
        /// Caches the display name. SetNotConnectedValues does not clear this cache, so after a
        /// reconnect the name from the first connection is shown again.
        /// </summary>
        private string sensorName;
        /// <summary>
        /// Stays true until the first control state is seen. It is set back to true on every
        /// disconnect reset.
        /// </summary>
        private bool firstConnection = true;

        public MercuryItcSensorMonitorViewModel(IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences,
            MercuryItcDriver model, MercurySensor sensor)
        {
            owner = monitorPaneTemplate.Owner;
            this.model = model;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.userPreferences = userPreferences;
            this.sensor = sensor;

            // This runs before the handlers are attached, so every bound value starts at "--".
            SetNotConnectedValues();

            AddDataChannelEventHandlers();

            ChangeSetpointCommand = new DelegateCommand(ShowChangeSetpointDialog);
        }

        public DelegateCommand ChangeSetpointCommand { get; }

        public string SensorName
        {
            get
            {
                // The name is built on the first read made while connected and is kept from then
                // on. While disconnected it stays empty and is rebuilt on each read.
                if (string.IsNullOrEmpty(sensorName))
                {
                    var isDefaultText = IsDefaultSensor ? "(DEF)" : string.Empty;
                    sensorName = !model.Connected ? string.Empty : $"{sensor.Nickname} [{sensor.Uid}{isDefaultText}]";
                }
                return sensorName;
            }
        }

        public bool IsControlLoop => sensor.IsControlLoop;
        public string Temperature { get; private set; }
        public string Setpoint { get; private set; }
        public string HeaterPercent { get; private set; }
        public string ControlState { get; private set; }
        /// <summary>
        /// This is false when settings name no default sensor; otherwise it requires an exact match
        /// with this sensor's UID.
        /// </summary>
        public bool IsDefaultSensor => model.MercuryItcSettings.DefaultTemperatureSensor != null && sensor.Uid == model.MercuryItcSettings.DefaultTemperatureSensor;


        public void SetNotConnectedValues()
        {
            firstConnection = true;

            Temperature = NotAvailableValue;
            Setpoint = NotAvailableValue;
            HeaterPercent = NotAvailableValue;
            ControlState = NotAvailableValue;

            RaisePropertyChanged(null);
        }

        private string GenerateTemperatureTextWithUnits(Temperature temperature)
        {
            // A null temperature, or a temperature with a null reading, gives "--". Otherwise the
            // reading is formatted with the user's preferred number of digits and followed by the
            // unit's description.
            return temperature?.Value == null
                ? NotAvailableValue
                : MercuryScpiHelper.FormatValue(temperature.Value.Value, userPreferences.PreferredTemperatureDigits,
                    temperature.Units.GetDescription());
        }

        private void AddDataChannelEventHandlers()
        {
            if (model == null)
            {
                return;
            }
            Utilities.AddWeakPropertyChangedHandler(sensor.TemperatureDataChannel, TemperatureDataChannel_PropertyChanged);
            // A sensor that is not a loop gets only the temperature handler, so its setpoint,
            // heater percent and control state stay at "--".
            if (!sensor.IsControlLoop)
            {
                return;
            }
            Utilities.AddWeakPropertyChangedHandler(sensor.SetPointDataChannel, SetPointDataChannel_PropertyChanged);
            // This handler fills HeaterPercent from the sensor's heater percent channel.
            Utilities.AddWeakPropertyChangedHandler(sensor.HeaterPercentDataChannel, HeaterPowerDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(sensor.ControlStateDataChannel, ControlStateDataChannel_PropertyChanged);
        }

        private void ShowChangeSetpointDialog()
        {
            try
            {
                if (!sensor.IsControlLoop)
                {
                    return;
                }

                var heater = model.GetAssociatedHeater(sensor.Uid);
                if (heater == null)
                {
                    // The exception is caught below, so a missing heater goes through the
                    // report-and-disconnect path and does not escape the command.
                    throw new InvalidOperationException($"Unable to find sensor or associated heater: \"{sensor.Uid}\".");
                }

                // The dialog starts with the heater's current setpoint as read from the driver.
                var parameters = new ChangeSetpointDialogParameters(model.GetSetPointTemperature(heater.Uid));
                var viewModel = new ChangeSetpointDialogViewModel(parameters, sensor.Units, userPreferences);
                // Casting the owner to Window throws if the owner is some other type. That
                // exception lands in the catch below.
                var dialog = new ChangeSetpointDialog(viewModel)
                {
                    Owner = (System.Windows.Window)owner
                };

                var result = dialog.ShowDialog();
                // ShowDialog returns a nullable bool. A result of false or null, for example when
                // the dialog is cancelled or closed, leaves the setpoint unchanged.
                if (result != true)
                {
                    return;
                }

                // A ramp rate given in the dialog is passed on. Without one, the driver's overload
                // without a rate is called.
                if (viewModel.RampRateInKelvinPerMinute != null)
                {
                    model.StartGoToTemperature(heater.Uid, viewModel.SetPointTemperature,
                        (double)viewModel.RampRateInKelvinPerMinute);
                }
                else
                {
                    model.StartGoToTemperature(heater.Uid, viewModel.SetPointTemperature);
                }
            }
            catch (Exception exception)
            {
                // Unlike data-channel errors, a setpoint error also disconnects the pane.
                monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(exception,
                    "Error updating setpoint.");
            }
        }

        private void TemperatureDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                // The "as" cast gives null for any value that is not a Temperature, and the null
                // check below then skips the update.
                var value = sensor.TemperatureDataChannel.Value as Temperature;
                if (value == null)
                {
                    return;
                }

                var valueAsString = GenerateTemperatureTextWithUnits(value);
                // Only the default sensor drives the pane's headline value. Other sensors update
                // only their own row.
                if (IsDefaultSensor)
                {
                    monitorPaneTemplate.Value = valueAsString;
                }
                Temperature = valueAsString;
                RaisePropertyChanged(nameof(Temperature));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception,
                    $"Mercury iTC monitor pane error updating {sensor.Nickname} temperature data channel");
            }
        }

        private void SetPointDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                var value = sensor.SetPointDataChannel.Value as Temperature;
                if (value == null)
                {
                    return;
                }

                var valueAsString = GenerateTemperatureTextWithUnits(value);

                Setpoint = valueAsString;
                RaisePropertyChanged(nameof(Setpoint));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception,
                    $"Mercury iTC monitor pane error updating {sensor.Nickname} setpoint data channel");
            }
        }

        private void HeaterPowerDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                if (!(sensor.HeaterPercentDataChannel.Value is double value))
                {
                    return;
                }

                var valueAsString = MercuryScpiHelper.FormatValue(value, 3, string.Empty);

                HeaterPercent = valueAsString + "%";
                RaisePropertyChanged(nameof(HeaterPercent));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception,
                    $"Mercury iTC monitor pane error updating {sensor.Nickname} heater power data channel");
            }
        }

        private void ControlStateDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                // Values outside TemperatureControlState are skipped. A null value or a value of
                // the wrong type makes Enum.IsDefined throw, and that exception is reported by the
                // catch.
                if (!Enum.IsDefined(typeof(TemperatureControlState), sensor.ControlStateDataChannel.Value))
                {
                    return;
                }

                var currentControlState = (TemperatureControlState)sensor.ControlStateDataChannel.Value;

                // Momentarily Not Connected during first connection is not something we want to report to the UI so we check if this is the first time we 
                // are seeing the ControlState and, if so, we assume its Ok. We only do this once per connection - dropping the connection this value will reset.
                var currentControlStateString = currentControlState.GetDescription();
                // Only the first state seen is masked, and only when it is not Controlling.
                var statusString = firstConnection && !currentControlState.Equals(TemperatureControlState.Controlling)
                    ? "Ok"
                    : currentControlStateString;
                // The flag is cleared after any defined state. For example, NotConnected followed
                // by NotConnected shows "Ok" first and then the NotConnected description;
                // Controlling as the first state is shown as its own description.
                firstConnection = false;
                if (IsDefaultSensor)
                {
                    // The pane's headline status comes only from the default sensor.
                    monitorPaneTemplate.Status = statusString;
                }

                ControlState = statusString;
                RaisePropertyChanged(nameof(ControlState));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception,
                    $"Mercury iTC monitor pane error updating {sensor.Nickname} control state data channel");
            }
        }
    }
}
