/*
 * Simulates a set of instrument devices in memory. BuildSimulatedSystemConfiguration creates a
 * fixed map of six device simulators, in which each of the two temperature sensor simulators holds
 * a heater simulator. Setting Connected to true resets every device and starts a 500 ms timer
 * whose ticks refresh each device in turn. The go-to-temperature, heater and read methods find a
 * device by UID and act on it directly.
 */
using System.Text;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.MercuryItc;

public partial class MercuryItcSimulator
{
    #region Constants

    /// <summary>
    /// Sets the timer period and is also passed to every device simulator's constructor.
    /// </summary>
    public const int TimerIntervalInMilliseconds = 500;

    #endregion Constants

    #region Fields

    private readonly ITimer timer;
    /// <summary>
    /// Re-entrancy guard held for the length of one Timer_Tick.
    /// </summary>
    private bool tickLock;

    #endregion Fields

    #region Construct and Destruct

    /// <summary>
    /// SystemConfiguration must be built before SetInitialSimulatorValues, which iterates it; the
    /// timer is configured here but not started until Connected is set to true.
    /// </summary>
    public MercuryItcSimulator(MercuryItcSettings settings, ITimer timer)
    {
        this.timer = timer;
        this.timer.Interval = TimeSpan.FromMilliseconds(TimerIntervalInMilliseconds);
        this.timer.Tick += Timer_Tick;

        SystemConfiguration = BuildSimulatedSystemConfiguration(settings);
        SetInitialSimulatorValues();
    }

    #endregion Construct and Destruct

    #region Public Properties

    /// <summary>
    /// Device simulators keyed by UID string, as built by BuildSimulatedSystemConfiguration;
    /// GetDeviceDescription looks devices up by this key.
    /// </summary>
    public Dictionary<string, MercuryItcDeviceSimulator> SystemConfiguration { get; private set; }

    public bool Connected
    {
        // The connection state is simply whether the timer is running.
        get => timer.IsEnabled;
        set
        {
            // Setting true, even when already connected, resets every device to its initial values
            // before starting the timer; setting false only stops ticking and leaves device state
            // as it is.
            if (value)
            {
                SetInitialSimulatorValues();
                timer.Start();
            }
            else
            {
                timer.Stop();
            }
        }
    }

    /// <summary>
    /// True when any sensor simulator is actively controlling; heaters and other devices are not
    /// considered.
    /// </summary>
    public bool IsActivelyControlling => SystemConfiguration.Values.OfType<MercuryItcSensorSimulator>().ToList()
        .Any(s => s.IsActivelyControlling);

    #endregion Public Properties

    #region Public Methods and Operators

    public static Dictionary<string, MercuryItcDeviceSimulator>
        BuildSimulatedSystemConfiguration(MercuryItcSettings settings)
    {
        // Each device is built from a UID, a fixed status string, the settings and the tick
        // interval.
        const string dataPaneSystemDB3 =
            "STAT:DEV:DB3.H1:HTR:STAT:0:NICK:Probe.Heat_DB3:PMAX:1.0000:MAN:HVER:71:FVER:2.3:SERL:224950131:VLIM:40:RES:0.00:SIG:VOLT:-0.0588V:CURR:-0.0000A:PERC:0.0002%:POWR:0.0000W";
        var heaterControlKnob = new MercuryHeaterSimulator("DEV:DB3.H1:HTR", dataPaneSystemDB3, settings,
            TimerIntervalInMilliseconds);
        const string instrumentSerialNumberDB3 =
            "STAT:DEV:DB4.G1:AUX:STAT:0:NICK:N.V_DB4:GFSF:50:SPD:2:MAN:HVER:72:FVER:3.2:SERL:224850160:GMIN:0:SIG:O0:OFF:O1:OFF:O2:OFF:O3:OFF:PERC:0.0000%:I0:OFF:I1:OFF:I2:OFF:STEP:0.0000n:I3:OFF:TES:0:GEAR:0:TVES:0";
        var needleControlKnob = new MercuryItcDeviceSimulator("DEV:DB4.G1:AUX", instrumentSerialNumberDB3, settings,
            TimerIntervalInMilliseconds);
        const string pressureControlValues =
            "STAT:DEV:DB5.P1:PRES:EXCT:TYPE:15V:CSMP:1:STAT:0:NICK:Pressure_DB5:RSMP:1:LOOP:AUX:N.V_DB4:D:0:HTR:None:PRST:3.5000mB:I:1:THTF:None:HSET:0:PIDT:ON:ENAB:OFF:SWFL::FAUT:OFF:FSET:0:PIDF:PRESSURE_PID2.pid:P:0.5000:SWMD:FIX:RSET:inf:MAN:HVER:65:FVER:1.10:SERL:0:CAL:OFFS:0:HIGL:1000.00K:LOWL:1000.00K:INT:LIN:SCAL:1:FILE:Merc_15psi_10V.dat:TYPE:RAT:SIG:VOLT:14.4736mV:CURR:-0.0000A:POWR:0.0000W:PRES:149.6241mB";
        var pressureControlKnob = new MercuryItcDeviceSimulator("DEV:DB5.P1:PRES", pressureControlValues, settings,
            TimerIntervalInMilliseconds);
        const string romComments =
            "STAT:DEV:DB8.T1:TEMP:EXCT:TYPE:BIP:MAG:7.00:CSMP:1:STAT:2:NICK:Probe_DB8:RSMP:8:LOOP:RSET:0.0150K/m:ENAB:OFF:P:999.0000:THTF:None:SWMD:FIX:TSET:3.0000K:RENA:OFF:FSET:0:SWFL:Probe:PIDF:ProbeTuning.pid:HTR:Probe.Heat_DB3:SIG:D:0:I:0:CTRL:3.0000V:P:0:D:0:AUX:None:FAUT:OFF:I:1:HSET:0:PIDT:OFF:MAN:HVER:78:FVER:2.2:SERL:225250034:CAL:OFFS:0:COLDL:305.000K:INT:LIN:SCAL:1:FILE:X129763.dat.dat:REF:Internal:HOTL:305.000K:TYPE:NTC:SIG:VOLT:7.0000mV:CURR:0.0007µA:TEMP:1.2022K:POWR:0.0000µW:RES:10000000.0000R:SLOP:8318262.5539R/K:REF:N/A";
        // The probe sensor is built with the DB3 heater simulator, and the VTI sensor below is
        // built with the MB0 heater simulator.
        var probeTemperatureSensor = new MercuryItcSensorSimulator("DEV:DB8.T1:TEMP", romComments, settings,
            TimerIntervalInMilliseconds, heaterControlKnob);
        const string vtiOutputHeater =
            "STAT:DEV:MB0.H1:HTR:STAT:0:NICK:VTI.Heat_MB0:PMAX:50.0000:MAN:HVER:81:FVER:2.3:SERL:230150054:VLIM:40:RES:32:SIG:VOLT:0.0000V:CURR:-0.0000A:PERC:0.0000%:POWR:0.0000W";
        var vtiOutputHeaterSimulator =
            new MercuryHeaterSimulator("DEV:MB0.H1:HTR", vtiOutputHeater, settings, TimerIntervalInMilliseconds);
        const string vtiTemperatureSensorSerialNumber =
            "STAT:DEV:MB1.T1:TEMP:EXCT:TYPE:UNIP:MAG:10:CSMP:1:STAT:0:NICK:VTI_MB1:RSMP:8:LOOP:RSET:10.0000K/m:ENAB:OFF:P:10:THTF:None:SWMD:FIX:TSET:290.000K:RENA:ON:FSET:0:SWFL:VTI:PIDF:VTI2.pid:HTR:VTI.Heat_MB0:SIG:D:0:I:0:CTRL:290.000V:P:0:D:0.0000:AUX:None:FAUT:OFF:I:1:HSET:0:PIDT:OFF:MAN:HVER:81:FVER:2.2:SERL:230150054:CAL:OFFS:0:COLDL:305.000K:INT:LIN:SCAL:1:FILE:DS31.DAT:REF:Internal:HOTL:305.000K:TYPE:DDE:SIG:VOLT:564.6551mV:CURR:10.0000µA:TEMP:280.9362K:POWR:0.0000W:RES:10000000.0000R:SLOP:0.0020R/K:REF:N/A";
        var vtiTemperatureSensor = new MercuryItcSensorSimulator("DEV:MB1.T1:TEMP", vtiTemperatureSensorSerialNumber,
            settings, TimerIntervalInMilliseconds, vtiOutputHeaterSimulator);
        // The keys repeat the UID strings given to each constructor. GetDeviceDescription finds
        // devices by these keys, while GetDevice matches each device's Uid property.
        return new Dictionary<string, MercuryItcDeviceSimulator>
        {
            { "DEV:DB3.H1:HTR", heaterControlKnob },
            { "DEV:DB4.G1:AUX", needleControlKnob },
            { "DEV:DB5.P1:PRES", pressureControlKnob },
            { "DEV:DB8.T1:TEMP", probeTemperatureSensor },
            { "DEV:MB0.H1:HTR", vtiOutputHeaterSimulator },
            { "DEV:MB1.T1:TEMP", vtiTemperatureSensor }
        };
    }

    /// <summary>
    /// Appends each key with a trailing colon after "STAT:SYS:CAT:", then trims the trailing
    /// colons: keys A and B give "STAT:SYS:CAT:A:B", and an empty map gives "STAT:SYS:CAT".
    /// </summary>
    public static string BuildSystemCatalog(Dictionary<string, MercuryItcDeviceSimulator> systemConfiguration)
    {
        var catalog = new StringBuilder();
        catalog.Append("STAT:SYS:CAT:");

        foreach (var deviceUid in systemConfiguration.Keys)
        {
            catalog.Append(deviceUid);
            catalog.Append(":");
        }

        return catalog.ToString().TrimEnd(':');
    }

    public string GetDeviceDescription(string command)
    {
        // Removes every "READ:" from the command to get the key, so "READ:DEV:DB8.T1:TEMP" becomes
        // "DEV:DB8.T1:TEMP"; an unknown key makes the dictionary indexer throw
        // KeyNotFoundException.
        var deviceUid = command.Replace("READ:", string.Empty);
        return SystemConfiguration[deviceUid].Description;
    }

    public void StartGoToTemperature(string sensorUid, Temperature temperature, double rampRateInDegreesPerMinute = 20)
    {
        // Marks the sensor as controlling, sets its target and caps the ramp rate at 20 degrees
        // per minute, so 50 is stored as 20 while 5 stays 5.
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        sensor.IsActivelyControlling = true;
        sensor.SetPoint = temperature;
        sensor.RampRateInDegreesPerMinute = Math.Min(rampRateInDegreesPerMinute, 20.0);
    }

    /// <summary>
    /// Like the getters below, this resolves the device through GetDevice, so an unknown UID or one
    /// naming another device type throws KeyNotFoundException.
    /// </summary>
    public Temperature GetSetPoint(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        return sensor.SetPoint;
    }

    public double GetRampRateInDegreesPerMinute(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        return sensor.RampRateInDegreesPerMinute;
    }

    public double GetActualTemperature(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        return sensor.ActualTemperature;
    }

    public Temperature GetTemperature(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        return sensor.Temperature;
    }

    public double GetHeaterPercent(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        return sensor.HeaterPercent;
    }

    public double GetHeaterPower(string controlUid)
    {
        var control = GetDevice<MercuryHeaterSimulator>(controlUid);
        return control.HeaterPower;
    }

    public void TurnHeaterOff(string sensorUid)
    {
        var sensor = GetDevice<MercuryItcSensorSimulator>(sensorUid);
        // Only clears the controlling flag; the stored setpoint and ramp rate are left unchanged.
        sensor.IsActivelyControlling = false;
    }

    /// <summary>
    /// The simulated device of type T with the given UID, such as "MB1.T1"; an unknown UID throws.
    /// </summary>
    public T GetDevice<T>(string uid) where T : MercuryItcDeviceSimulator
    {
        // Searches the values of type T by their Uid property, not by dictionary key. The first
        // match wins, and a miss throws KeyNotFoundException naming the type and UID.
        return SystemConfiguration.Values.OfType<T>().FirstOrDefault(device => device.Uid == uid)
               ?? throw new KeyNotFoundException($"No simulated {typeof(T).Name} with UID \"{uid}\".");
    }

    #endregion Public Methods and Operators

    #region Methods

    private void SetInitialSimulatorValues()
    {
        // Resets every device, both at construction and on each connect.
        foreach (var (_, value) in SystemConfiguration)
        {
            value.InitializeSimulatorValues();
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Returns at once if a previous tick is still refreshing, so device refreshes never
        // overlap.
        if (tickLock)
        {
            return;
        }

        try
        {
            tickLock = true;

            // Refreshes every device once per tick, in dictionary order.
            foreach (var (_, value) in SystemConfiguration)
            {
                value.RefreshDeviceSimulation();
            }
        }
        finally
        {
            tickLock = false;
        }
    }

    #endregion Private Methods and Operators
}
