/*
 * Shows one heater's power and percent in its monitor control. The constructor sets "--"
 * placeholders and then attaches weak property-changed handlers to the heater's power and percent
 * data channels. Each Value change that arrives while the pane's refresh timer is enabled is
 * formatted with 3 digits, given a unit suffix, and raised as a single property change. A
 * formatting error is reported through the pane template and is not thrown.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;
using PrisaDex.Shared;
using MCSPlatformCommon.Drivers;
using Prism.Commands;
using Prism.Mvvm;

namespace PrisaDex.MercuryItc
{
    public class MercuryItcHeaterMonitorViewModel : BindableBase
    {
        private const string NotAvailableValue = "--";

        private readonly MercuryItcDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly MercuryItcHeater heater;
        /// <summary>
        /// Caches the display name after the first non-empty build, so the name does not change
        /// after that.
        /// </summary>
        private string heaterName;

        public MercuryItcHeaterMonitorViewModel(IMonitorPaneTemplate monitorPaneTemplate, MercuryItcDriver model, MercuryItcHeater heater)
        {
            this.model = model;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.heater = heater;

            // This runs before the handlers are attached, so the bound properties start at "--"
            // instead of null.
            SetNotConnectedValues();

            AddDataChannelEventHandlers();
        }

       
        /// <summary>
        /// While the driver is disconnected, this returns an empty string and tries again on the
        /// next read. The first read made while connected fixes the name; for example, nickname N
        /// and UID U give "N [U(DEF)]" when the heater is the default loop's heater.
        /// </summary>
        public string HeaterName
        {
            get
            {
                var sensor = model.GetAssociatedSensor(heater.Uid);
                // "(DEF)" is added only when the heater has an associated sensor and that sensor
                // is the driver's default temperature sensor. With no associated sensor, the
                // marker is left out.
                var isDefaultText = sensor != null && sensor.Uid == model.DefaultTemperatureSensor ? "(DEF)" : string.Empty;

                if (string.IsNullOrEmpty(heaterName))
                {
                    heaterName = !model.Connected ? string.Empty : $"{heater.Nickname} [{heater.Uid}{isDefaultText}]";
                }
                return heaterName;
            }
        }

        public string HeaterPower { get; private set; }
        public string HeaterPercent { get; private set; }

        public void SetNotConnectedValues()
        {
            HeaterPower = NotAvailableValue;
            HeaterPercent = NotAvailableValue;
            
            // The null name refreshes every binding at once after both values are reset.
            RaisePropertyChanged(null);
        }

        private void AddDataChannelEventHandlers()
        {
            if (model == null)
            {
                return;
            }
            Utilities.AddWeakPropertyChangedHandler(heater.HeaterPowerDataChannel, HeaterPowerDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(heater.HeaterPercentDataChannel, HeaterPercentDataChannel_PropertyChanged);
        }

        private void HeaterPowerDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            // Changes are dropped while the pane's refresh timer is off. The displayed text then
            // keeps its last value or the placeholder until a change arrives with the timer
            // running.
            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                // A value that is not a boxed double, including null, is ignored, and the previous
                // text stays on screen.
                if (!(heater.HeaterPowerDataChannel.Value is double value))
                {
                    return;
                }

                var valueAsString = MercuryScpiHelper.FormatValue(value, 3, string.Empty);

                // The text is FormatValue's output with 3 digits and no unit, followed by " W".
                HeaterPower = valueAsString + " W";
                RaisePropertyChanged(nameof(HeaterPower));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, $"Mercury iTC monitor pane error updating {heater.Nickname} heater power data channel");
            }
        }

        private void HeaterPercentDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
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
                if (!(heater.HeaterPercentDataChannel.Value is double value))
                {
                    return;
                }

                var valueAsString = MercuryScpiHelper.FormatValue(value, 3, string.Empty);

                // No scaling is done here. The channel value is formatted as-is and then followed
                // by "%".
                HeaterPercent = valueAsString + "%";
                RaisePropertyChanged(nameof(HeaterPercent));
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, $"Mercury iTC monitor pane error updating {heater.Nickname} heater percent data channel");
            }
        }
    }
}
