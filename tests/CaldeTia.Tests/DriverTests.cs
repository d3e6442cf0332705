/*
 * Exercises the module's two drivers, MercuryItc for temperature and MercuryIps for the magnet,
 * through registration, default settings and copies, finish-operation text, refusals when not
 * connected, and the commands they send. Most tests take their drivers from a fresh LoadedModule.
 * The command tests instead build drivers on scripted links that answer and record each query, and
 * they switch the thread to German culture to show that numbers still go out with a point.
 */
using System.Globalization;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MercuryIps;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Components;
using PrisaDex.MLInfrastructure.Enums;

namespace CaldeTia.Tests;

public class DriverTests
{
    /// <summary>
    /// xUnit creates the class anew for each test, so a change made in one test, such as the
    /// preferred field units, does not reach another.
    /// </summary>
    private readonly LoadedModule module = new();

    [Fact]
    public void ModuleRegistersBothDriversWithFactoriesThatCarryTheGivenSettings()
    {
        // Single also fails if a name is registered twice or not at all.
        Assert.Equal(DriverCategory.ProcessControl, module.Registry.Drivers.Single(d => d.DriverName == "MercuryItc").DriverCategory);
        Assert.Equal(DriverCategory.Magnet, module.Registry.Drivers.Single(d => d.DriverName == "MercuryIps").DriverCategory);

        foreach (DriverInfo driverInfo in module.Registry.Drivers)
        {
            // Null reaches the factory here only to get default settings. The two calls after it
            // give distinct drivers that both keep this very settings instance, not copies of it.
            var settings = driverInfo.Factory(null!).GetDefaultSettings();
            InstrumentDriverBase first = driverInfo.Factory(settings);
            InstrumentDriverBase second = driverInfo.Factory(settings);

            Assert.NotSame(first, second);
            Assert.Same(settings, first.Settings);
            Assert.Equal(driverInfo.DriverName, first.DriverName);
        }
    }

    [Fact]
    public void ItcDefaultSettingsAndCopies()
    {
        MercuryItcSettings settings = (MercuryItcSettings)module.Itc().GetDefaultSettings();

        Assert.Equal("MercuryItc", settings.Name);
        Assert.Equal("MB1.T1", settings.DefaultTemperatureSensor);
        Assert.Equal(0.01, settings.SettleBandInDegrees);
        Assert.Equal(3, settings.MinimumAssertionTimeInSeconds);
        Assert.Equal(1800, settings.SettleTimeoutInSeconds);
        Assert.Equal(Temperature.Kelvin(290), settings.TargetTemperatureAtFinish);
        Assert.False(settings.ApplyGoToTemperatureAtFinish || settings.TurnOffHeatersAtFinish || settings.ShowHeaterMonitors);
        Assert.Equal(4, settings.SupportedInterfaces.Count);
        Assert.Equal(settings.SupportedInterfaces[0].Name, settings.CurrentInterface);

        MercuryItcSettings copy = (MercuryItcSettings)settings.Copy();
        // Changing only SettleBandInDegrees breaks equality, so the ITC settings' comparison
        // includes that field.
        Assert.Equal(settings, copy);
        copy.SettleBandInDegrees = 0.02;
        Assert.NotEqual(settings, copy);
    }

    [Fact]
    public void IpsDefaultSettingsAndCopies()
    {
        MercuryIpsSettings settings = (MercuryIpsSettings)module.Ips().GetDefaultSettings();

        Assert.Equal("MercuryIps", settings.Name);
        Assert.True(settings.UsePersistentSwitch);
        Assert.False(settings.ApplyGoToFieldAtFinish);
        Assert.Equal(0.0, settings.FieldAtFinishInTesla);

        MercuryIpsSettings copy = (MercuryIpsSettings)settings.Copy();
        Assert.Equal(settings, copy);
        copy.FieldAtFinishInTesla = 0.5;
        Assert.NotEqual(settings, copy);
    }

    [Fact]
    public void ItcFinishDescriptionListsWhatIsSet()
    {
        MercuryItcDriver driver = module.Itc();
        // With no finish option set, the ITC describes making no changes, whereas the IPS below
        // gives an empty text.
        Assert.Equal("No changes to instrument", driver.GetFinishOperation()!.Description);

        driver.MercuryItcSettings.TurnOffHeatersAtFinish = true;
        driver.Name = "iTC";
        var operation = driver.GetFinishOperation()!;
        Assert.Equal("Turn off all heaters at finish", operation.Description);
        Assert.Equal("iTC", operation.InstrumentName);
    }

    [Fact]
    public void IpsFinishDescriptionUsesThePreferredUnitsAndIsEmptyWhenNotApplied()
    {
        MercuryIpsDriver driver = module.Ips();
        Assert.Equal(string.Empty, driver.GetFinishOperation()!.Description);

        driver.MercuryIpsSettings.ApplyGoToFieldAtFinish = true;
        driver.MercuryIpsSettings.FieldAtFinishInTesla = 0.5;
        module.UserPreferences.PreferredFieldUnits = FieldUnits.Gauss;
        // 0.5 T is 5000 G. The unit preference is set after the driver was created and still
        // applies, so the text is formed from the preference when it is requested.
        Assert.Equal("Ramp field to 5000 G", driver.GetFinishOperation()!.Description);
    }

    [Fact]
    public void DriversThatAreNotConnectedRefuseReadsAndGoTos()
    {
        MercuryItcDriver itc = module.Itc();
        MercuryIpsDriver ips = module.Ips();

        // Property access is refused too: reading Field and setting FieldSetPoint throw the same
        // InvalidOperationException as the methods.
        Assert.Throws<InvalidOperationException>(() => itc.GetTemperature("MB1.T1"));
        Assert.Throws<InvalidOperationException>(() => itc.GoToTemperature("MB0.H1", Temperature.Kelvin(4)));
        Assert.Throws<InvalidOperationException>(() => itc.TurnHeaterOff("MB0.H1"));
        Assert.Throws<InvalidOperationException>(() => ips.Field);
        Assert.Throws<InvalidOperationException>(() => ips.GoToField(Field.Tesla(1)));
        Assert.Throws<InvalidOperationException>(() => ips.FieldSetPoint = Field.Tesla(1));
    }

    [Fact]
    public void ItcControlLookUpsRefuseUnknownNames()
    {
        MercuryItcDriver itc = module.Itc();

        // Both look-ups throw InvalidOperationException instead of returning null for a name the
        // driver cannot match.
        Assert.Throws<InvalidOperationException>(() => itc.GetAssociatedSensor("MB0.H1"));
        Assert.Throws<InvalidOperationException>(() => itc.GetAssociatedHeater("MB1.T1"));
    }

    [Fact]
    public void ItcSendsSetpointsAndRatesWithAPointWhateverTheCulture()
    {
        MercuryItcSimulator simulator = new(new MercuryItcSettings(), new ManualTimer());
        // The order of the cases matters: a temperature read ends in :SIG:TEMP and is answered
        // with 290 K before the READ: case could pass it to the simulator. For example,
        // READ:DEV:MB1.T1:TEMP:SIG:TEMP loses READ: through query[5..] and is answered with
        // STAT:DEV:MB1.T1:TEMP:SIG:TEMP:290.0000K.
        ScriptedCommunicator link = new(query => query switch
        {
            "READ:SYS:CAT" => MercuryItcSimulator.BuildSystemCatalog(simulator.SystemConfiguration),
            _ when query.EndsWith(":SIG:TEMP") => $"STAT:{query[5..]}:290.0000K",
            _ when query.StartsWith("READ:") => simulator.GetDeviceDescription(query),
            _ => $"STAT:{query}:VALID"
        });
        MercuryItcDriver itc = new(link, new ManualTimer(), () => new MercuryItcSettings(), null!, new DataFeedEngine(), new Logger(),
            new UserPreferences(), new DispatcherService()) { Settings = new MercuryItcSettings() };
        // The driver is marked connected, and its ReadSystemCatalog step is run by name, so the
        // link's catalog reply reaches it before the go-to.
        Connection.MarkConnected(itc);
        Connection.Run(itc, "ReadSystemCatalog");

        // German culture writes 2.5 as 2,5, so the asserted queries show that set points and rates
        // are formatted with a point whatever the thread's culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The call names the heater MB0.H1, yet the set points go to the loop of sensor
            // MB1.T1, whose heater nickname matches that heater. The rate 2.5 becomes RSET and the
            // target 4.5 K becomes TSET.
            itc.StartGoToTemperature("MB0.H1", Temperature.Kelvin(4.5), 2.5);
        }
        finally
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        Assert.Contains("SET:DEV:MB1.T1:TEMP:LOOP:RSET:2.5", link.Queries);
        Assert.Contains("SET:DEV:MB1.T1:TEMP:LOOP:TSET:4.5", link.Queries);
    }

    [Fact]
    public void IpsGoToFieldOpensTheSwitchRampsAndClosesItOnTheNextTick()
    {
        ScriptedIps supply = new();
        ManualTimer refreshTimer = new();
        MercuryIpsDriver ips = Connection.Ips(supply, refreshTimer);
        Assert.Equal(9.25, ips.FieldConstantInAmpsPerTesla);

        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            ips.FieldSetPoint = Field.Tesla(0.25);
        }
        finally
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        // Even under German culture the set point goes out with a point and a T suffix.
        Assert.Equal("0.25T", supply.Values["SIG:FSET"]);

        // No refresh tick runs meanwhile: the switch waits end by themselves.
        Assert.True(Task.Run(() => ips.GoToField(Field.Tesla(0.1))).Wait(TimeSpan.FromSeconds(20)));
        // The 20-second wait above turns a hang into a failed assertion. Once the go-to returns,
        // the switch heater is ON and FSET holds 0.1 without the T suffix that FieldSetPoint
        // writes.
        Assert.Equal("ON", supply.Values["SIG:SWHT"]);
        Assert.Equal(100, ips.PersistentSwitchWaitTime);
        Assert.Equal("0.1", supply.Values["SIG:FSET"]);

        // The go-to has returned; the next tick closes the switch and ramps the leads to zero.
        Assert.True(Task.Run(() => refreshTimer.Fire()).Wait(TimeSpan.FromSeconds(20)));
        // The single tick, run under the same 20-second limit, is what turns the switch heater OFF
        // and brings the state back to Ok.
        Assert.Equal("OFF", supply.Values["SIG:SWHT"]);
        Assert.Equal(200, ips.PersistentSwitchWaitTime);
        Assert.Equal(MercuryFieldControlState.Ok, ips.MercuryFieldControlState);
        Assert.False(ips.MonitorPaneTemplate.StatusIsFault);
    }

    [Fact]
    public void IpsCurrentRampThatTheSupplyRefusesFails()
    {
        ScriptedIps supply = new();
        MercuryIpsDriver ips = Connection.Ips(supply, new ManualTimer());

        // The supply answers ACTN:RTOS with DENIED, and StartCurrentRamp turns that refusal into
        // InvalidOperationException.
        supply.Refusals["ACTN:RTOS"] = "DENIED";
        Assert.Throws<InvalidOperationException>(() => ips.StartCurrentRamp(5));
    }

    [Fact]
    public void IpsCurrentsMatchWithinHalfAMilliamp()
    {
        MercuryIpsDriver ips = module.Ips();

        // Differences of 0.4 mA and 0.5 mA count as equal and 0.6 mA does not, for negative
        // currents as well.
        Assert.True(ips.CurrentsAreEqual(10.0, 10.0004));
        Assert.True(ips.CurrentsAreEqual(-2.0005, -2.0));
        Assert.False(ips.CurrentsAreEqual(10.0, 10.0006));
    }
}
