using System.Windows.Controls;

namespace PrisaDex.MercuryIps;
/// <summary>
///  Interaction logic for the monitor view
/// </summary>
public partial class MercuryIpsMonitorView : UserControl
{
    #region Construct and Destruct

    /// <summary>
    /// Construct a <see cref="MercuryIpsMonitorView"/>
    /// </summary>
    /// <param name="vm">Monitor view model.</param>
    public MercuryIpsMonitorView(MercuryIpsMonitorViewModel vm)
    {
        // The DataContext is set after InitializeComponent, so XAML bindings resolve against this
        // view model.
        InitializeComponent();
        DataContext = vm;
    }

    #endregion Construct and Destruct
}
