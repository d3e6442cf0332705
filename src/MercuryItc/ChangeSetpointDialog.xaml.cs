/*
 * Code-behind for the setpoint dialog window: it binds to the given view model, selects a field's
 * whole text when it gains focus so typing replaces it, and focuses the setpoint field each time
 * the window is activated.
 */
using System.Windows;

namespace PrisaDex.MercuryItc;

/// <summary>Interaction logic for ChangeSetpointDialog.xaml</summary>
public partial class ChangeSetpointDialog : Window
{
    /// <summary />
    public ChangeSetpointDialog(ChangeSetpointDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void SetPointTemperature_OnGotFocus(object sender, RoutedEventArgs e)
    {
        SetPointTemperature.TemperatureTextBox.SelectAll();
    }

    private void RampRate_OnGotFocus(object sender, RoutedEventArgs e)
    {
        RampRate.TextBox.SelectAll();
    }

    private void ChangeSetpointDialog_OnActivated(object sender, EventArgs e)
    {
        SetPointTemperature.TemperatureTextBox.Focus();
    }
}
