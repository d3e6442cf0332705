/*
 * Code-behind for the driver monitor control; it only sets the injected view model as its data
 * context.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.MercuryItc
{
    /// <summary>
    /// Interaction logic for MercuryItcDriverMonitor.xaml
    /// </summary>
    public partial class MercuryItcDriverMonitor : UserControl
    {
        public MercuryItcDriverMonitor(MercuryItcDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
