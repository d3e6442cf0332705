/*
 * Checks the iTC and iPS simulators. The iTC simulator answers catalog and device-description
 * queries, and on each ManualTimer tick it moves its sensor toward the setpoint and sets its
 * heater output. The iPS simulator works out current, field and ramp status from the elapsed time
 * of a ManualStopwatch. Time moves only when a test fires the timer or sets the stopwatch, so each
 * expected value can be traced by hand.
 */
using PrisaDex;
using PrisaDex.MercuryIps;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace CaldeTia.Tests;

public class SimulatorTests
{
    [Fact]
    public void ItcSimulatorListsItsDevicesAndDescribesThem()
    {
        MercuryItcSimulator simulator = new(new MercuryItcSettings(), new ManualTimer());

        Assert.Equal("STAT:SYS:CAT:DEV:DB3.H1:HTR:DEV:DB4.G1:AUX:DEV:DB5.P1:PRES:DEV:DB8.T1:TEMP:DEV:MB0.H1:HTR:DEV:MB1.T1:TEMP",
            MercuryItcSimulator.BuildSystemCatalog(simulator.SystemConfiguration));
        Assert.StartsWith("STAT:DEV:MB1.T1:TEMP:EXCT", simulator.GetDeviceDescription("READ:DEV:MB1.T1:TEMP"));
        // An unknown device throws KeyNotFoundException, and so does asking a heater (MB0.H1) for
        // a temperature.
        Assert.Throws<KeyNotFoundException>(() => simulator.GetDeviceDescription("READ:DEV:XX:TEMP"));
        Assert.Throws<KeyNotFoundException>(() => simulator.GetTemperature("MB0.H1"));
    }

    [Fact]
    public void ItcSimulatorRampsTheSensorAtItsRateAndDrivesItsHeater()
    {
        ManualTimer timer = new();
        MercuryItcSimulator simulator = new(new MercuryItcSettings(), timer) { Connected = true };
        // The sensor starts at 290 K with default settings.
        Assert.Equal(290, simulator.GetActualTemperature("MB1.T1"));

        // 6 K/min at 500 ms a tick is 0.05 K a tick.
        simulator.StartGoToTemperature("MB1.T1", Temperature.Kelvin(291), 6);
        // Ten ticks at 0.05 K each move the sensor from 290 K to 290.5 K.
        timer.Fire(10);
        Assert.Equal(290.5, simulator.GetActualTemperature("MB1.T1"), 6);
        Assert.True(simulator.IsActivelyControlling);
        Assert.True(simulator.GetHeaterPercent("MB1.T1") > 0);
        // Heater power in watts on MB0.H1 is the loop's heater percent times 50, while DB3.H1,
        // which this loop does not drive, stays at 0.
        Assert.Equal(simulator.GetHeaterPercent("MB1.T1") * 50, simulator.GetHeaterPower("MB0.H1"), 9);
        Assert.Equal(0, simulator.GetHeaterPower("DB3.H1"));

        // Eleven more ticks would pass 291 K, but the sensor stops at the 291 K setpoint.
        timer.Fire(11);
        Assert.Equal(291, simulator.GetActualTemperature("MB1.T1"));
        Assert.Equal(291, simulator.GetTemperature("MB1.T1").Value!.Value, 1);
        Assert.Equal(Temperature.Kelvin(291), simulator.GetSetPoint("MB1.T1"));

        // A requested 35 K/min is read back as 20, so the ramp rate is capped at 20, and 0 °C is
        // stored as 273.15 K.
        simulator.StartGoToTemperature("MB1.T1", Temperature.Celsius(0), 35);
        Assert.Equal(20, simulator.GetRampRateInDegreesPerMinute("MB1.T1"));
        Assert.Equal(273.15, simulator.GetSetPoint("MB1.T1").Value!.Value, 9);

        // With the heater off, one tick ends active control and heater power falls to 0.
        simulator.TurnHeaterOff("MB1.T1");
        timer.Fire();
        Assert.False(simulator.IsActivelyControlling);
        Assert.Equal(0, simulator.GetHeaterPower("MB0.H1"));
    }

    [Fact]
    public void ItcSensorWithoutAHeaterStartsAndRefreshes()
    {
        // The setting of 4 K replaces the 1.2022K given in the description text, and a sensor with
        // no loop still initializes and refreshes.
        MercuryItcSensorSimulator sensor = new("DEV:DB8.T1:TEMP", "STAT:DEV:DB8.T1:TEMP:NICK:Probe_DB8:SIG:TEMP:1.2022K",
            new MercuryItcSettings { SimulatorInitialTemperature = 4 }, 500);

        sensor.InitializeSimulatorValues();
        sensor.RefreshDeviceSimulation();

        Assert.False(sensor.IsLoop);
        Assert.Equal(4, sensor.ActualTemperature);
    }

    [Fact]
    public void ItcSimulatorCoolsNoLowerThanItsBaseTemperature()
    {
        ManualTimer timer = new();
        MercuryItcSimulator simulator = new(new MercuryItcSettings { SimulatorInitialTemperature = 30.1 }, timer) { Connected = true };

        simulator.StartGoToTemperature("MB1.T1", Temperature.Kelvin(10), 20);
        // Three ticks at 20 K/min, heading toward 10 K, leave the sensor at
        // BaseTemperatureInKelvin rather than below it.
        timer.Fire(3);

        Assert.Equal(MercuryItcSensorSimulator.BaseTemperatureInKelvin, simulator.GetActualTemperature("MB1.T1"));
    }

    [Fact]
    public void IpsSimulatorRampsTheCurrentWithTimeAndReportsTheEndOnce()
    {
        ManualStopwatch stopwatch = new();
        MercuryIpsSimulator simulator = new(stopwatch) { Connected = true };

        simulator.FieldSetPoint = Field.Tesla(1);
        // Setting a field setpoint starts a ramp, reported as RTOS.
        Assert.Equal("RTOS", simulator.RampStatus);

        // 0.01 T/s scaled by 20 is 0.2 A/s.
        stopwatch.ElapsedMilliseconds = 5000;
        // 5 s at 0.2 A/s gives 1.0 A, which is short of the target, so the ramp is not done yet.
        Assert.Equal(1.0, simulator.CurrentInAmps, 9);
        Assert.False(simulator.QueryCurrentRampDone());

        stopwatch.ElapsedMilliseconds = 60000;
        // At 60 s the ramp has stopped at 9.25 A, which is 1 T at 9.25 A per tesla; the ramp is
        // then reported done and the status is HOLD.
        Assert.Equal(9.25, simulator.CurrentInAmps);
        Assert.Equal(1.0, simulator.Field.Value!.Value, 9);
        Assert.Equal(1.0, simulator.PersistentField.Value!.Value, 9);
        Assert.True(simulator.QueryCurrentRampDone());
        Assert.Equal("HOLD", simulator.RampStatus);

        // Output off ramps the held current down from where it is.
        simulator.ConfigureOutput(false);
        stopwatch.ElapsedMilliseconds = 5000;
        // The stopwatch restarts from the held 9.25 A: 5 s at 0.2 A/s lowers it by 1.0 A, to 8.25
        // A.
        Assert.Equal(8.25, simulator.CurrentInAmps, 9);
    }

    [Fact]
    public void IpsSimulatorClampsAtItsCurrentLimitAndHoldsRisingRampsWhileOff()
    {
        ManualStopwatch stopwatch = new();
        MercuryIpsSimulator simulator = new(stopwatch) { Connected = true };

        // 200000 G is 20 T, and after 1000 s the current sits at MaxFieldControlCurrentInAmps.
        simulator.FieldSetPoint = new Field(200000, FieldUnits.Gauss);
        stopwatch.ElapsedMilliseconds = 1000000;
        Assert.Equal(simulator.MaxFieldControlCurrentInAmps, simulator.CurrentInAmps);

        simulator.PersistentSwitchHeaterOn = false;
        simulator.CurrentInAmps = 0;
        stopwatch.ElapsedMilliseconds = 1000;
        Assert.Equal(117.8, simulator.CurrentInAmps, 9);
        // With the switch heater off, the persistent field keeps the value for 118 A, which is 118
        // divided by 9.25 A per tesla.
        Assert.Equal(118 / 9.25, simulator.PersistentField.Value!.Value, 9);

        simulator.ConfigureOutput(false);
        simulator.CurrentInAmps = 118;
        stopwatch.ElapsedMilliseconds = 2000;
        // With the output off, a current set to 118 A reads 117.8 A after 2 s, and does not rise.
        Assert.Equal(117.8, simulator.CurrentInAmps, 9);
    }
}
