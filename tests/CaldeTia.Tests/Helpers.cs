using System.Reflection;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex;
using PrisaDex.MercuryIps;
using PrisaDex.MLInfrastructure.Components;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;

namespace CaldeTia.Tests;

/// <summary>
/// An instrument link that answers each query through the given function and records it.
/// </summary>
internal sealed class ScriptedCommunicator(Func<string, string> reply, bool isSimulator = false) : ICommunicator
{
    public List<string> Queries { get; } = new();

    public string ActualResource => "scripted";

    public string InstrumentSignature => string.Empty;

    public bool IsSimulator => isSimulator;

    public ICommunicationLogger? CommunicationLogger { get; set; }

    public object LockObject { get; } = new();

    public void Connect(InterfaceSettings interfaceSettings)
    {
    }

    public string Connect(InterfaceSettings interfaceSettings, string idQueryCommand, string instrumentSignature) => instrumentSignature;

    public void Disconnect()
    {
    }

    public void Write(string command) => Queries.Add(command);

    public string Read() => reply(Queries.Last());

    public string Query(string query)
    {
        Queries.Add(query);
        return reply(query);
    }

    public string Query(string query, int timeoutOverrideInMilliseconds) => Query(query);

    public void Dispose()
    {
    }
}

/// <summary>
/// A timer that ticks only when the test says so.
/// </summary>
internal sealed class ManualTimer : ITimer
{
    public TimeSpan Interval { get; set; }

    public bool IsEnabled { get; private set; }

    public event EventHandler? Tick;

    public void Start() => IsEnabled = true;

    public void Stop() => IsEnabled = false;

    public void Fire(int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// A stopwatch whose time the test sets.
/// </summary>
internal sealed class ManualStopwatch : IStopwatch
{
    public long ElapsedMilliseconds { get; set; }

    public void Reset() => ElapsedMilliseconds = 0;

    public void Restart() => ElapsedMilliseconds = 0;
}

/// <summary>
/// The module loaded as the platform loads it, with the platform stand-in's services and simulated
/// communicators.
/// </summary>
internal sealed class LoadedModule
{
    public LoadedModule()
    {
        AutofacContainerExtension container = new();
        container.Register<ICommunicator>(() => new Communicator { IsSimulator = true });
        container.Register<ITimer, ManualTimer>();
        container.Register<IStopwatch, ManualStopwatch>();
        container.RegisterSingleton<ILoggerFacade, Logger>();
        container.RegisterSingleton<IUserPreferences, UserPreferences>();
        container.RegisterSingleton<IDispatcherService, DispatcherService>();
        container.RegisterSingleton<IDataFeedEngine, DataFeedEngine>();
        container.RegisterSingleton<IDriverRegistry, DriverRegistry>();
        ContainerLocator.Container = container;
        new CaldeTiaModule().OnInitialized(container);
        Registry = container.Resolve<IDriverRegistry>();
        UserPreferences = (UserPreferences)container.Resolve<IUserPreferences>();
    }

    public IDriverRegistry Registry { get; }

    public UserPreferences UserPreferences { get; }

    public MercuryItcDriver Itc() => (MercuryItcDriver)Make("MercuryItc");

    public MercuryIpsDriver Ips() => (MercuryIpsDriver)Make("MercuryIps");

    /// <summary>
    /// A driver made through its registered factory with its default settings.
    /// </summary>
    public InstrumentDriverBase Make(string driverName)
    {
        DriverInfo driverInfo = Registry.Drivers.Single(info => info.DriverName == driverName);
        return driverInfo.Factory(driverInfo.Factory(null!).GetDefaultSettings());
    }
}

/// <summary>
/// An iPS on the real-instrument path: each SET is kept and read back, every ramp is over by the
/// second ACTN read, and the commands named in Refusals are refused with the given reply.
/// </summary>
internal sealed class ScriptedIps
{
    private const string Device = "DEV:GRPZ:PSU:";

    public Dictionary<string, string> Values { get; } = new()
    {
        ["ACTN"] = "HOLD", ["SIG:SWHT"] = "OFF", ["SWONT"] = "100", ["SWOFT"] = "200", ["ATOB"] = "9.2500E+00A/T",
        ["SIG:CURR"] = "0.0000A", ["SIG:PCUR"] = "0.0000A", ["SIG:FLD"] = "0.0000T", ["SIG:PFLD"] = "0.0000T", ["SIG:FSET"] = "0.0000T"
    };

    public Dictionary<string, string> Refusals { get; } = new();

    public string Reply(string query)
    {
        string body = query[(query.IndexOf(':') + 1)..].TrimEnd('?');
        string verb = body[Device.Length..];
        if (query.StartsWith("SET:"))
        {
            string status = Refusals.GetValueOrDefault(verb, "VALID");
            if (status == "VALID")
            {
                Values[verb[..verb.LastIndexOf(':')]] = verb[(verb.LastIndexOf(':') + 1)..];
            }

            return $"STAT:{query}:{status}";
        }

        string value = Values[verb];
        if (verb == "ACTN")
        {
            Values[verb] = "HOLD";
        }

        return $"STAT:{body}:{value}";
    }
}

/// <summary>
/// The drivers' Connected setters also name WPF (their error dialogs), which does not load here: these set
/// the platform's connection flag and run the drivers' own connect steps by name.
/// </summary>
internal static class Connection
{
    public static MercuryIpsDriver Ips(ScriptedIps supply, ITimer refreshTimer)
    {
        MercuryIpsDriver ips = new(new ScriptedCommunicator(supply.Reply), refreshTimer, () => new MercuryIpsSettings(), null!,
            new DataFeedEngine(), new Logger(), new UserPreferences(), new DispatcherService())
        {
            Settings = new MercuryIpsSettings()
        };
        ips.MonitorPaneTemplate = new MonitorPaneTemplate(ips, new ManualTimer());
        Run(ips, "InstantiateDataChannels");
        MarkConnected(ips);
        Run(ips, "OnConnectedComplete");
        refreshTimer.Start();
        return ips;
    }

    public static void MarkConnected(InstrumentDriverBase driver) =>
        typeof(InstrumentDriverBase).GetField("connected", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(driver, true);

    public static void Run(object driver, string methodName) =>
        driver.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name.Contains(methodName)).Invoke(driver, null);
}
