/*
 * Checks how the ITC sensor and heater types read the colon-separated descriptions a device sends.
 * The text comes from a MercuryItcSimulator where possible and is hand-written for edge cases.
 * Reply sends a READ command through the simulator and the response parser before each type is
 * built from the result, and the heater simulator's power arithmetic is checked separately.
 */
using MCSPlatformCommon.Drivers;
using PrisaDex;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Shared;

namespace CaldeTia.Tests;

public class DeviceTests
{
    /// <summary>
    /// xUnit builds a new DeviceTests for each test, so every test gets its own simulator.
    /// </summary>
    private readonly MercuryItcSimulator simulator = new(new MercuryItcSettings(), new ManualTimer());

    /// <summary>
    /// The description as the driver reads it: the device's reply with the echoed command removed.
    /// </summary>
    private string Reply(string device)
    {
        string command = "READ:" + device;
        return MercuryScpiHelper.ParseResponse(command, simulator.GetDeviceDescription(command));
    }

    [Fact]
    public void SensorIsAControlLoopOnlyWithAHeaterInFixedSweepMode()
    {
        MercurySensor sensor = new("DEV:MB1.T1:TEMP", Reply("DEV:MB1.T1:TEMP"));
        Assert.Equal("MB1.T1", sensor.Uid);
        Assert.Equal("VTI_MB1", sensor.Nickname);
        Assert.Equal("VTI.Heat_MB0", sensor.HeaterNickname);
        Assert.True(sensor.IsControlLoop);
        Assert.True(sensor.RampModeEnabled);
        Assert.Equal(TemperatureUnits.Kelvin, sensor.Units);
        Assert.Equal(TemperatureControlState.Controlling, sensor.ControlState);

        // The only change is the sweep mode field, from FIX to SWP, and that alone ends the
        // control loop and gives NotConnected.
        MercurySensor sweeping = new("DEV:MB1.T1:TEMP", Reply("DEV:MB1.T1:TEMP").Replace("SWMD:FIX", "SWMD:SWP"));
        Assert.False(sweeping.IsControlLoop);
        Assert.Equal(TemperatureControlState.NotConnected, sweeping.ControlState);

        // With HTR:None there is no loop even in FIX mode, and the C after the signal value gives
        // Centigrade. A description with no signal at all falls back to Kelvin.
        MercurySensor unheated = new("DEV:DB9.T1:TEMP", "NICK:Cold:HTR:None:SWMD:FIX:SIG:TEMP:4.2C");
        Assert.False(unheated.IsControlLoop);
        Assert.Equal(TemperatureUnits.Centigrade, unheated.Units);
        Assert.Equal(TemperatureUnits.Kelvin, new MercurySensor("DEV:DB9.T1:TEMP", "NICK:Bare").Units);
    }

    [Fact]
    public void HeaterReadsResistanceAndMaximumPower()
    {
        MercuryItcHeater heater = new("DEV:MB0.H1:HTR", Reply("DEV:MB0.H1:HTR"));

        Assert.Equal("MB0.H1", heater.Uid);
        Assert.Equal("VTI.Heat_MB0", heater.Nickname);
        // Both values are compared as the text the device sent, not as numbers.
        Assert.Equal("32", heater.ResistanceInOhms);
        Assert.Equal("50.0000", heater.MaxPowerInWatts);
    }

    [Fact]
    public void HeaterSimulatorPowerFollowsPercentTimesMaximum()
    {
        MercuryHeaterSimulator heater = new("DEV:MB0.H1:HTR", "STAT:DEV:MB0.H1:HTR:PMAX:80", new MercuryItcSettings(), 500)
        {
            HeaterPercent = 0.5
        };
        // HeaterPercent acts as a fraction of PMAX, so 0.5 × 80 = 40, and -0.25 gives -20 without
        // being clamped.
        Assert.Equal(40, heater.HeaterPower);

        heater.HeaterPercent = -0.25;
        Assert.Equal(-20, heater.HeaterPower);

        MercuryHeaterSimulator unrated = new("DEV:MB0.H1:HTR", "STAT:DEV:MB0.H1:HTR", new MercuryItcSettings(), 500)
        {
            HeaterPercent = 0.5
        };
        // Without a PMAX field the maximum is null and the power reads 0 whatever the fraction.
        Assert.Null(unrated.MaximumPower);
        Assert.Equal(0, unrated.HeaterPower);
    }
}
