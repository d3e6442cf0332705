/*
 * Hosts a sensor monitor view bound to its view model, passes on the not-connected reset, and
 * opens the setpoint dialog through the view model's command when the monitor is clicked.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;

namespace PrisaDex.MercuryItc
{
    public partial class MercurySensorMonitor : UserControl
    {
        private readonly MercuryItcSensorMonitorViewModel viewModel;

        public MercurySensorMonitor(MercuryItcSensorMonitorViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
            this.viewModel = viewModel;
        }

        public void SetNotConnectedValues()
        {
            viewModel.SetNotConnectedValues();
        }

        private void Monitor_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // This fires on any mouse button release. For a sensor that is not a control loop, the
            // command returns without showing a dialog.
            viewModel.ChangeSetpointCommand.Execute();
        }
    }
}
