/*
 * Base for a simulated device: it keeps the device string, description, settings and timer
 * interval, and derives the UID from the device string. It offers empty virtual hooks for setting
 * up and refreshing simulated values. All instances share one random generator.
 */
using PrisaDex.Shared;

namespace PrisaDex.MercuryItc;

/// <summary />
public class MercuryItcDeviceSimulator
{
    /// <summary />
    protected static readonly Random RandomGenerator = new();

    /// <summary />
    protected static readonly object RandomLock = new();

    /// <summary />
    public MercuryItcDeviceSimulator(string device, string description, MercuryItcSettings settings,
                                     int timerIntervalInMilliseconds)
    {
        Device = device;
        // Empty when the device string does not start with a DEV token.
        Uid = MercuryScpiHelper.GetUid(device);
        Description = description;
        Settings = settings;
        TimerIntervalInMilliseconds = timerIntervalInMilliseconds;
    }

    /// <summary />
    public string Description { get; }
    
    /// <summary />
    public string Device { get; }
    
    /// <summary />
    public string Uid { get; }
    
    /// <summary />
    public MercuryItcSettings Settings { get; }
    
    /// <summary />
    public int TimerIntervalInMilliseconds { get; }

    /// <summary />
    protected static double RandomNumber
    {
        get
        {
            // System.Random is not thread-safe and this instance is static, so every read goes
            // through one shared lock.
            lock (RandomLock)
            {
                return RandomGenerator.NextDouble();
            }
        }
    }

    /// <summary />
    public virtual void InitializeSimulatorValues()
    {
    }

    /// <summary />
    public virtual void RefreshDeviceSimulation()
    {
    }
}
