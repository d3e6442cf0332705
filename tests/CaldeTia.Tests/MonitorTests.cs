/*
 * Checks the monitor-pane view models: an iTC heater row that turns its heater channels into
 * display text, and an iPS pane that blanks its readings when the monitor pane preference is
 * turned off. Each test wraps a driver from the loaded module in a MonitorPaneTemplate with a
 * ManualTimer, so whether the pane refreshes depends on timer state that the test controls.
 */
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MercuryIps;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure.Components;

namespace CaldeTia.Tests;

public class MonitorTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every fact gets its own freshly loaded
    /// module, registry and preferences.
    /// </summary>
    private readonly LoadedModule module = new();

    [Fact]
    public void HeaterRowShowsPowerAndPercentOnlyWhileThePaneRefreshes()
    {
        MercuryItcHeater heater = new("DEV:MB0.H1:HTR", "STAT:0:NICK:VTI.Heat_MB0:PMAX:50.0000:RES:32")
        {
            HeaterPowerDataChannel = new DataChannel("iTC", "Heater power", "power", DataType.Double, 500),
            HeaterPercentDataChannel = new DataChannel("iTC", "Heater percent", "percent", DataType.Double, 500)
        };
        ManualTimer refreshTimer = new();
        MonitorPaneTemplate template = new(module.Itc(), refreshTimer);
        MercuryItcHeaterMonitorViewModel row = new(template, module.Itc(), heater);
        // Before any channel value arrives, the row shows the "--" placeholder.
        Assert.Equal("--", row.HeaterPower);

        heater.HeaterPowerDataChannel.UpdateCurrentValue(12.5);
        heater.HeaterPercentDataChannel.UpdateCurrentValue(25.0);
        // A value that is not a number, sent after 25.0, leaves the last shown percent text in
        // place.
        heater.HeaterPercentDataChannel.UpdateCurrentValue("not a number");
        Assert.Equal("12.5 W", row.HeaterPower);
        Assert.Equal("25.0%", row.HeaterPercent);

        // Stopping the pane's timer stops updates, so the 1.0 W sent next is not shown and the row
        // keeps 12.5 W.
        refreshTimer.Stop();
        heater.HeaterPowerDataChannel.UpdateCurrentValue(1.0);
        Assert.Equal("12.5 W", row.HeaterPower);

        row.SetNotConnectedValues();
        Assert.Equal("--", row.HeaterPercent);
    }

    [Fact]
    public void IpsPaneShowsDisabledWhenTheMonitorPanePreferenceIsTurnedOff()
    {
        MercuryIpsDriver driver = module.Ips();
        MonitorPaneTemplate template = new(driver, new ManualTimer()) { Value = "1 T" };
        MercuryIpsMonitorViewModel viewModel = new(driver, template, module.UserPreferences, new DispatcherService(), new Logger());

        // The preference is turned off after the view model is built, so the change must reach
        // both template and view model; the "1 T" set on the template is replaced by "--".
        module.UserPreferences.MonitorPaneEnabled = false;

        Assert.Equal("Disabled", template.Status);
        Assert.Equal("--", template.Value);
        Assert.Equal("--", viewModel.CurrentInAmps);
        Assert.Equal("--", viewModel.IpsSetpoint);
        Assert.Equal("--", viewModel.PersistentSwitchStatus);
        Assert.Equal(string.Empty, viewModel.PersistentSwitchRemainingTime);
        Assert.False(viewModel.MonitorPaneEnabled);
        Assert.False(viewModel.ChangeSetpoint.CanExecute(null));
    }
}
