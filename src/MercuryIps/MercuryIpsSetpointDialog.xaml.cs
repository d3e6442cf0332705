/*
 * Window code-behind that loads the setpoint dialog's XAML and sets the supplied view model as its
 * data context for binding.
 */
using System.Windows;


namespace PrisaDex.MercuryIps;
/// <summary>
/// Interaction logic for MercuryIPSSetpointDialog.xaml
/// </summary>
public partial class MercuryIpsSetpointDialog : Window
{
    #region Construct and Destruct

    public MercuryIpsSetpointDialog(MercuryIpsSetpointDialogViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    #endregion Construct and Destruct
}
