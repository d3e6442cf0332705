// Stand-in for the platform's MCSPlatformCommon.Settings: the interface settings that a driver
// offers and the base of every driver's settings.
using PrisaDex.MLInfrastructure.Models;
using Prism.Regions;

namespace MCSPlatformCommon.Settings;

public abstract class InterfaceSettings
{
    public abstract string Name { get; }
}

/// <summary>
/// Settings of a link that the platform's communicator opens itself.
/// </summary>
public abstract class RealInterfaceSettings : InterfaceSettings
{
    public string CommunicationLoggerName { get; set; } = string.Empty;

    public bool DisableTerminationSettingsChanges { get; set; }

    public int TimeoutInMilliseconds { get; set; } = 2000;

    public int MaximumQueryStringLength { get; set; } = 1024;

    public int TerminationCharacter { get; set; } = '\n';
}

public class TcpipSocketSettings : RealInterfaceSettings
{
    public override string Name => "TCPIP Socket";

    /// <summary>
    /// The instrument's host name or address; this machine unless the user sets another.
    /// </summary>
    public string Host { get; set; } = "localhost";

    public int Port { get; set; }
}

public class SerialSettings : RealInterfaceSettings
{
    public override string Name => "Serial";

    public string Port { get; set; } = string.Empty;

    public int BaudRate { get; set; } = 9600;

    public bool DisableSerialSettingsChanges { get; set; }

    public int RecoveryTimeInMilliseconds { get; set; }
}

public class NativeSerialSettings : InterfaceSettings
{
    public NativeSerialSettings(SerialSettings serialSettings) => SerialSettings = serialSettings;

    public override string Name => "Native Serial";

    public SerialSettings SerialSettings { get; }

    public bool DisableSerialSettingsChanges
    {
        get => SerialSettings.DisableSerialSettingsChanges;
        set => SerialSettings.DisableSerialSettingsChanges = value;
    }
}

public class NativeTcpipSocketSettings : InterfaceSettings
{
    public NativeTcpipSocketSettings(TcpipSocketSettings tcpipSocketSettings) => TcpipSocketSettings = tcpipSocketSettings;

    public override string Name => "Native TCPIP Socket";

    public TcpipSocketSettings TcpipSocketSettings { get; }
}

public abstract class DeviceSettings : ModelBase
{
    public string Name { get; set; } = string.Empty;

    public string CommunicationLoggerName { get; set; } = string.Empty;

    public string InstrumentSignature { get; set; } = string.Empty;

    public List<InterfaceSettings> SupportedInterfaces { get; } = new();

    public string CurrentInterface { get; set; } = string.Empty;

    public InterfaceSettings CurrentInterfaceSettings => SupportedInterfaces.First(i => i.Name == CurrentInterface);

    public abstract string HelpTarget { get; }

    public abstract string HelpContext { get; }

    public virtual DeviceSettings Copy()
    {
        DeviceSettings copy = CreateNewSettings();
        copy.Name = Name;
        copy.CommunicationLoggerName = CommunicationLoggerName;
        copy.InstrumentSignature = InstrumentSignature;
        copy.CurrentInterface = CurrentInterface;
        return copy;
    }

    public override bool Equals(object? obj) =>
        obj is DeviceSettings other && other.GetType() == GetType() && other.Name == Name &&
        other.CommunicationLoggerName == CommunicationLoggerName && other.InstrumentSignature == InstrumentSignature &&
        other.CurrentInterface == CurrentInterface;

    public override int GetHashCode() => HashCode.Combine(GetType(), Name);

    /// <summary>
    /// Shows this driver's settings tab.
    /// </summary>
    public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);

    protected abstract DeviceSettings CreateNewSettings();
}
