/*
 * Hosts the settings view and binds it to the injected view model through DataContext.
 */
using System.Windows.Controls;

namespace PrisaDex.MercuryIps;

public partial class MercuryIpsSettingsView : UserControl
{
	public MercuryIpsSettingsView(MercuryIpsSettingsViewModel vm)
	{
		InitializeComponent();
		base.DataContext = vm;
	}
}
