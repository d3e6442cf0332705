// The platform's part, short: loads the module as the measurement platform does, with the platform
// stand-in's services, and drives both instruments in simulation.
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Components;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

internal static class Program
{
    /// <summary>
    /// WPF objects, such as the module's settings views and the MonitorPaneTemplate error dialog,
    /// need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        AutofacContainerExtension container = new();
        // Code that resolves through the static locator, as NavigationUtility.Callback does for
        // its logger, sees these same registrations.
        ContainerLocator.Container = container;
        // A factory registration, so each resolve builds a new communicator; with IsSimulator set,
        // Connect opens no socket and the identity check takes the expected signature as its
        // reply.
        container.Register<ICommunicator>(() => new Communicator { IsSimulator = true });
        container.Register<ITimer, PrisaDex.MLInfrastructure.Components.Timer>();
        container.Register<IStopwatch, PrisaDex.MLInfrastructure.Components.Stopwatch>();
        // From here on, singletons: the registry and template service resolved below are the same
        // instances the module uses.
        container.RegisterSingleton<ILoggerFacade, Logger>();
        container.RegisterSingleton<IUserPreferences, UserPreferences>();
        container.RegisterSingleton<IDispatcherService, DispatcherService>();
        container.RegisterSingleton<IDataFeedEngine, DataFeedEngine>();
        container.RegisterSingleton<IDriverRegistry, DriverRegistry>();
        container.RegisterSingleton<IMonitorPaneTemplateService, MonitorPaneTemplateService>();
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterSingleton<IGlobalExecutionService, GlobalExecutionService>();
        container.RegisterSingleton<IRegionManager, RegionManager>();

        CaldeTiaModule module = new();
        try
        {
            // Registration must come before OnInitialized; if it throws, whatever it had not yet
            // registered is skipped.
            module.RegisterTypes(container);
        }
        catch (FileNotFoundException exception) when (exception.FileName?.StartsWith("PresentationFramework") == true)
        {
            // Only where WPF is missing (not on Windows): the settings views can't be registered.
            Console.WriteLine("Settings views not registered: WPF runs only on Windows.");
        }

        module.OnInitialized(container);
        IDriverRegistry registry = container.Resolve<IDriverRegistry>();
        foreach (DriverInfo driverInfo in registry.Drivers)
        {
            Console.WriteLine($"Registered {driverInfo.DriverName} ({driverInfo.FriendlyName}): {driverInfo.DriverCategory}");
        }

        IMonitorPaneTemplateService templates = container.Resolve<IMonitorPaneTemplateService>();

        // First throws InvalidOperationException when no driver of that name is registered, and
        // the cast assumes the factory builds this concrete type.
        MercuryItcDriver itc = (MercuryItcDriver)Start(registry, "MercuryItc", "iTC", templates);
        Console.WriteLine($"iTC sensors: {string.Join(", ", itc.TemperatureSensors)}; heaters: {string.Join(", ", itc.TemperatureControls)}");
        // Asks for 2 K above the simulator's start value: a start of 300 gives a setpoint of
        // Kelvin(302).
        itc.GoToTemperature(Temperature.Kelvin(itc.MercuryItcSettings.SimulatorInitialTemperature + 2));
        Console.WriteLine($"iTC temperature {itc.Temperature}, setpoint {itc.SetPointTemperature}, state {itc.ControlState}; " +
                          $"pane {itc.MonitorPaneTemplate.Value} ({itc.MonitorPaneTemplate.Status})");

        MercuryIpsDriver ips = (MercuryIpsDriver)Start(registry, "MercuryIps", "iPS", templates);
        Console.WriteLine($"iPS field control state: {ips.FieldControlState}");
        ips.GoToField(Field.Tesla(0.1));
        Console.WriteLine($"iPS field {ips.Field}, setpoint {ips.FieldSetPoint}, state {ips.MercuryFieldControlState}; " +
                          $"pane {ips.MonitorPaneTemplate.Status}");

        foreach (InstrumentDriverBase driver in new InstrumentDriverBase[] { itc, ips })
        {
            // GetFinishOperation may return null, and then an empty description is printed.
            Console.WriteLine($"{driver.Name} at finish: {driver.GetFinishOperation()?.Description}");
            // Disconnect clears Connected first, which runs the disconnect callbacks in order, and
            // then closes the communicator.
            driver.Disconnect();
        }
    }

    private static InstrumentDriverBase Start(IDriverRegistry registry, string driverName, string name,
        IMonitorPaneTemplateService templates)
    {
        DriverInfo driverInfo = registry.Drivers.First(info => info.DriverName == driverName);
        // The inner call builds a throwaway driver with null settings only to get its defaults, so
        // the factory must accept null.
        InstrumentDriverBase driver = driverInfo.Factory(driverInfo.Factory(null!).GetDefaultSettings());
        driver.Name = name;
        driver.AddToMonitorPane(templates);
        // Setting the flag skips Connect, so no link is opened and no *IDN? check runs; going from
        // false to true runs no disconnect callbacks.
        driver.Connected = true;
        return driver;
    }
}
