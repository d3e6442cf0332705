// Stand-in for the platform's MCSPlatformCommon.Drivers: the driver base class, the driver
// registry, the monitor pane templates, and the controller interfaces that scripts use.
using System.Windows;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Components;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Mvvm;

namespace MCSPlatformCommon.Drivers;

public enum TemperatureControlState
{
    [System.ComponentModel.Description("Unknown")] Unknown,
    [System.ComponentModel.Description("Not connected")] NotConnected,
    [System.ComponentModel.Description("Controlling")] Controlling,
    [System.ComponentModel.Description("Ramping")] Ramping,
    [System.ComponentModel.Description("Settling")] Settling,
    [System.ComponentModel.Description("Settled")] Settled
}

public enum FieldControlState
{
    [System.ComponentModel.Description("Off")] Off,
    [System.ComponentModel.Description("On")] On
}

public interface ITemperatureController
{
    IReadOnlyCollection<string> TemperatureSensors { get; }

    IReadOnlyCollection<string> TemperatureControls { get; }
}

public static class TemperatureControllerExtensions
{
    public static void ThrowIfSensorNameNotValid(this ITemperatureController controller, string sensorName)
    {
        if (sensorName == null || !controller.TemperatureSensors.Contains(sensorName))
        {
            throw new ArgumentException($"Invalid temperature sensor name: \"{sensorName}\".");
        }
    }

    public static void ThrowIfControlNameNotValid(this ITemperatureController controller, string controlName)
    {
        if (controlName == null || !controller.TemperatureControls.Contains(controlName))
        {
            throw new ArgumentException($"Invalid temperature control name: \"{controlName}\".");
        }
    }
}

public interface IFieldController
{
}

public interface IUtilityTemplateService
{
}

public interface IMonitorPaneTemplate
{
    string Header { get; set; }

    object? EmbeddedView { get; set; }

    bool ValueVisible { get; set; }

    bool StatusVisible { get; set; }

    string Status { get; set; }

    string Value { get; set; }

    bool ConnectionSwitchEnabled { get; set; }

    bool StatusIsFault { get; }

    ITimer RefreshTimer { get; }

    Window? Owner { get; }

    event EventHandler TemplateClosing;

    void SetFault(string message);

    void ClearFault();

    void ShowErrorDialog(string title, string message, MessageBoxImage image = MessageBoxImage.Error, string helpTopic = "",
        Exception? exception = null);

    void ReportMonitorPaneOperationException(Exception exception, string message);

    void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message);
}

/// <summary>
/// One driver's pane: header, value, status and fault, the embedded view, and the refresh timer,
/// which runs while the pane is shown.
/// </summary>
public class MonitorPaneTemplate : BindableBase, IMonitorPaneTemplate
{
    private readonly InstrumentDriverBase driver;
    private string status = string.Empty;
    private string value = string.Empty;

    public MonitorPaneTemplate(InstrumentDriverBase driver, ITimer refreshTimer)
    {
        this.driver = driver;
        RefreshTimer = refreshTimer;
        RefreshTimer.Start();
    }

    public event EventHandler? TemplateClosing;

    public string Header { get; set; } = string.Empty;

    public object? EmbeddedView { get; set; }

    public bool ValueVisible { get; set; }

    public bool StatusVisible { get; set; }

    public bool ConnectionSwitchEnabled { get; set; }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string Value
    {
        get => value;
        set => SetProperty(ref this.value, value);
    }

    public bool StatusIsFault { get; private set; }

    public ITimer RefreshTimer { get; }

    public Window? Owner => Application.Current?.MainWindow;

    public void SetFault(string message)
    {
        StatusIsFault = true;
        Status = message;
    }

    public void ClearFault()
    {
        if (StatusIsFault)
        {
            StatusIsFault = false;
            Status = string.Empty;
        }
    }

    public void ShowErrorDialog(string title, string message, MessageBoxImage image = MessageBoxImage.Error, string helpTopic = "",
        Exception? exception = null) =>
        MessageBox.Show(message + (exception == null ? string.Empty : Environment.NewLine + exception.Message), title, MessageBoxButton.OK, image);

    public void ReportMonitorPaneOperationException(Exception exception, string message) => SetFault($"{message}: {exception.Message}");

    public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message)
    {
        ReportMonitorPaneOperationException(exception, message);
        driver.Disconnect();
    }

    /// <summary>
    /// Closes the pane: its refresh timer stops.
    /// </summary>
    public void Close()
    {
        RefreshTimer.Stop();
        TemplateClosing?.Invoke(this, EventArgs.Empty);
    }
}

public interface IMonitorPaneTemplateService
{
    string AddTemplate(InstrumentDriverBase driver);

    IMonitorPaneTemplate GetTemplate(string templateUid);
}

public class MonitorPaneTemplateService : IMonitorPaneTemplateService
{
    private readonly Dictionary<string, IMonitorPaneTemplate> templates = new();

    public string AddTemplate(InstrumentDriverBase driver)
    {
        string templateUid = Guid.NewGuid().ToString();
        templates.Add(templateUid, new MonitorPaneTemplate(driver, new PrisaDex.MLInfrastructure.Components.Timer()));
        return templateUid;
    }

    public IMonitorPaneTemplate GetTemplate(string templateUid) => templates[templateUid];
}

public enum DriverCategory
{
    Unknown,
    ProcessControl,
    Magnet
}

public class DriverInfo
{
    public DriverInfo(string driverName, string friendlyName, Func<DeviceSettings, InstrumentDriverBase> factory)
    {
        DriverName = driverName;
        FriendlyName = friendlyName;
        Factory = factory;
    }

    public string DriverName { get; }

    public string FriendlyName { get; }

    public Func<DeviceSettings, InstrumentDriverBase> Factory { get; }

    public DriverCategory DriverCategory { get; set; }
}

public interface IDriverRegistry
{
    IEnumerable<DriverInfo> Drivers { get; }

    void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory, string? helpTarget);
}

public class DriverRegistry : IDriverRegistry
{
    private readonly List<DriverInfo> drivers = new();

    public IEnumerable<DriverInfo> Drivers => drivers;

    public void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory, string? helpTarget) =>
        drivers.Add(new DriverInfo(driver.DriverName, driver.FriendlyName, factory));
}

/// <summary>
/// Base of every instrument driver: the connection, the communicator, settings, data channels and
/// the monitor pane.
/// </summary>
public abstract class InstrumentDriverBase : BindableBase
{
    private readonly List<(Action Callback, int Order)> disconnectCallbacks = new();
    private bool connected;

    protected InstrumentDriverBase(ICommunicator communicator) => Communicator = communicator;

    public event EventHandler? ConnectionComplete;

    public ICommunicator Communicator { get; }

    public abstract string DriverName { get; }

    public virtual string FriendlyName => DriverName;

    /// <summary>
    /// Read by the platform, which decides whether the driver may be used.
    /// </summary>
    public virtual string License => string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? Version { get; set; }

    public DeviceSettings Settings { get; set; } = null!;

    public bool IsSimulated => Communicator.IsSimulator;

    public Dictionary<string, DataChannel> DataChannels { get; } = new();

    public IMonitorPaneTemplate MonitorPaneTemplate { get; set; } = null!;

    /// <summary>
    /// Leaving the connected state runs the disconnect callbacks, lowest order first.
    /// </summary>
    public virtual bool Connected
    {
        get => connected;
        set
        {
            bool wasConnected = connected;
            SetProperty(ref connected, value);
            if (wasConnected && !value)
            {
                foreach ((Action callback, _) in disconnectCallbacks.OrderBy(c => c.Order).ToList())
                {
                    callback();
                }
            }
        }
    }

    public void RegisterDisconnectCallback(Action callback, int order) => disconnectCallbacks.Add((callback, order));

    /// <summary>
    /// Opens the link of the current interface, checks the instrument's identity and connects.
    /// </summary>
    public virtual void Connect()
    {
        Communicator.Connect(Settings.CurrentInterfaceSettings, "*IDN?", Settings.InstrumentSignature);
        Connected = true;
    }

    public virtual void Disconnect()
    {
        Connected = false;
        Communicator.Disconnect();
    }

    public void ThrowIfNotConnected()
    {
        if (!Connected)
        {
            throw new InvalidOperationException($"{Name} is not connected.");
        }
    }

    public virtual string Query(string query) => Communicator.Query(query);

    public virtual void Write(string command) => Communicator.Write(command);

    public virtual string Read() => Communicator.Read();

    public abstract void Initialize();

    public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

    public abstract void AddToUtilities(IUtilityTemplateService templateService);

    public abstract void CancelLongRunningProcesses();

    public abstract DeviceSettings GetDefaultSettings();

    public virtual InstrumentFinishOperation? GetFinishOperation() => null;

    protected virtual void OnConnectedComplete() => ConnectionComplete?.Invoke(this, EventArgs.Empty);
}
