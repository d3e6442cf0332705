/*
 * Hosts a heater monitor view that binds to the heater view model it is given and passes the
 * not-connected reset on to that view model.
 */
using System.Windows.Controls;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;

namespace PrisaDex.MercuryItc
{
    public partial class MercuryHeaterMonitor : UserControl
    {
        private readonly MercuryItcHeaterMonitorViewModel viewModel;

        public MercuryHeaterMonitor(MercuryItcHeaterMonitorViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
            this.viewModel = viewModel;
        }

        public void SetNotConnectedValues()
        {
            viewModel.SetNotConnectedValues();
        }
    }
}
