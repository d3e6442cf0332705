using System.Windows.Controls;

namespace PrisaDex.MercuryItc;
/// <summary>
///  Interaction logic for the settings view
/// </summary>
public partial class MercuryItcSettingsView : UserControl
{
    #region Construct and Destruct

    /// <summary>
    /// Construct a <see cref="MercuryItcSettingsView"/>
    /// </summary>
    /// <param name="viewModel">Settings view model.</param>
    public MercuryItcSettingsView(MercuryItcSettingsViewModel viewModel)
    {
        // The DataContext is set after InitializeComponent, so bindings resolve against the view
        // model supplied here.
        InitializeComponent();
        DataContext = viewModel;
    }

    #endregion Construct and Destruct
}
