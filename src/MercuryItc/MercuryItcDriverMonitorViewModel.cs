/*
 * Builds and resets the per-sensor and per-heater monitor controls inside a driver's monitor pane.
 * When the driver raises ConnectionComplete, the sensor collection is rebuilt on the dispatcher
 * from the driver's sensors; the heater collection is rebuilt only when the driver has heater
 * monitors enabled. When the driver reports a disconnect, the pane's headline value and status and
 * every child monitor are set to not-connected text, all bindings are refreshed, and the pane
 * fault is cleared. Each child view model receives this same pane template, so the child view
 * models can also write the pane's headline value and status.
 */
using System.Collections.ObjectModel;
using PrisaDex.MLInfrastructure.Components;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;

namespace PrisaDex.MercuryItc
{
    public class MercuryItcDriverMonitorViewModel : BindableBase
    {
        private const string NotAvailableValue = "--";

        private readonly MercuryItcDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly IUserPreferences userPreferences;
        private readonly IDispatcherService dispatcher;


        public MercuryItcDriverMonitorViewModel
            (MercuryItcDriver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences, IDispatcherService dispatcher)
        {
            model = driver;
            model.ConnectionComplete += Model_ConnectionComplete;
            model.RegisterDisconnectCallback(DisconnectCallback, 750);

            this.monitorPaneTemplate = monitorPaneTemplate;
            this.monitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
            this.userPreferences = userPreferences;
            this.dispatcher = dispatcher;

            MercurySensorMonitors = new ObservableCollection<MercurySensorMonitor>();
            MercuryHeaterMonitors = new ObservableCollection<MercuryHeaterMonitor>();
        }

        public ObservableCollection<MercurySensorMonitor> MercurySensorMonitors { get; }
        public ObservableCollection<MercuryHeaterMonitor> MercuryHeaterMonitors { get; }

        private void Model_ConnectionComplete(object sender, System.EventArgs e)
        {
            // The rebuild runs through the dispatcher so that the collections bound to the view
            // are changed on the dispatcher's thread.
            dispatcher.Invoke(() => 
            {
                MercurySensorMonitors.Clear();
                foreach (var sensor in model.MercuryTemperatureSensors)
                {
                    AddSensorMonitor(sensor);
                }

                // Returning here leaves the heater collection as it was. Any heater monitors from
                // an earlier connection therefore stay in the collection when heater monitors are
                // turned off.
                if (!model.ShowHeaterMonitors)
                {
                    return;
                }

                MercuryHeaterMonitors.Clear();
                foreach (var heater in model.MercuryHeaters)
                {
                    AddHeaterMonitor(heater);
                }
            });
        }

        private void AddSensorMonitor(MercurySensor sensor)
        {
            MercurySensorMonitors.Add(new MercurySensorMonitor
                (new MercuryItcSensorMonitorViewModel(monitorPaneTemplate, userPreferences, model, sensor)));
        }

        private void AddHeaterMonitor(MercuryItcHeater heater)
        {
            MercuryHeaterMonitors.Add(new MercuryHeaterMonitor
                (new MercuryItcHeaterMonitorViewModel(monitorPaneTemplate, model, heater)));
        }

        private void DisconnectCallback()
        {
            SetNotConnectedValues();

            // Raising PropertyChanged with a null name tells bindings to re-read every property of
            // this view model.
            RaisePropertyChanged(null);
            monitorPaneTemplate.ClearFault();
        }

        private void SetNotConnectedValues()
        {
            monitorPaneTemplate.Value = NotAvailableValue;
            monitorPaneTemplate.Status = "Not connected";

            foreach (var monitor in MercurySensorMonitors)
            {
                monitor.SetNotConnectedValues();
            }

            foreach (var monitor in MercuryHeaterMonitors)
            {
                monitor.SetNotConnectedValues();
            }
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, System.EventArgs e)
        {
            // Removing the subscription when the template closes stops the template's event from
            // holding a reference to this view model.
            monitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
        }
    }
}
