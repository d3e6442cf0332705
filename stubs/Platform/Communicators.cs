// Stand-in for the platform's MCSPlatformCommon.Communicators: the instrument link. A simulated
// communicator sends nothing; a real one opens a TCP socket to the host and port of the chosen
// TCP/IP settings and reads one reply line per query. Serial links are not rebuilt here.
using System.Net.Sockets;
using System.Text;
using MCSPlatformCommon.Settings;

namespace MCSPlatformCommon.Communicators;

/// <summary>
/// Receives the traffic of a communicator.
/// </summary>
public interface ICommunicationLogger
{
}

public interface ICommunicator : IDisposable
{
    string ActualResource { get; }

    string InstrumentSignature { get; }

    bool IsSimulator { get; }

    ICommunicationLogger? CommunicationLogger { get; set; }

    object LockObject { get; }

    void Connect(InterfaceSettings interfaceSettings);

    string Connect(InterfaceSettings interfaceSettings, string idQueryCommand, string instrumentSignature);

    void Disconnect();

    void Write(string command);

    string Read();

    string Query(string query);

    string Query(string query, int timeoutOverrideInMilliseconds);
}

public interface IScpiCommunicator : ICommunicator
{
}

public class Communicator : ICommunicator
{
    private TcpClient? client;
    private NetworkStream? stream;
    private TcpipSocketSettings? settings;

    public string ActualResource { get; private set; } = string.Empty;

    public string InstrumentSignature { get; private set; } = string.Empty;

    public bool IsSimulator { get; set; }

    public ICommunicationLogger? CommunicationLogger { get; set; }

    public object LockObject { get; } = new();

    public void Connect(InterfaceSettings interfaceSettings)
    {
        if (IsSimulator)
        {
            return;
        }

        settings = interfaceSettings switch
        {
            TcpipSocketSettings tcpip => tcpip,
            NativeTcpipSocketSettings native => native.TcpipSocketSettings,
            _ => throw new NotSupportedException($"The {interfaceSettings.Name} interface is not supported.")
        };
        client = new TcpClient(settings.Host, settings.Port);
        stream = client.GetStream();
        ActualResource = $"{settings.Host}:{settings.Port}";
    }

    public string Connect(InterfaceSettings interfaceSettings, string idQueryCommand, string instrumentSignature)
    {
        Connect(interfaceSettings);
        string identity = IsSimulator ? instrumentSignature : Query(idQueryCommand);
        if (!identity.Contains(instrumentSignature))
        {
            Disconnect();
            throw new InvalidOperationException($"Unexpected instrument: {identity}");
        }

        InstrumentSignature = identity;
        return identity;
    }

    public void Disconnect()
    {
        client?.Dispose();
        client = null;
        stream = null;
    }

    public void Write(string command)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(command + (char)Settings.TerminationCharacter);
        Stream.Write(bytes, 0, bytes.Length);
    }

    public string Read() => Read(Settings.TimeoutInMilliseconds);

    public string Query(string query) => Query(query, Settings.TimeoutInMilliseconds);

    public string Query(string query, int timeoutOverrideInMilliseconds)
    {
        lock (LockObject)
        {
            Write(query);
            return Read(timeoutOverrideInMilliseconds);
        }
    }

    public void Dispose() => Disconnect();

    private NetworkStream Stream => stream ?? throw new InvalidOperationException("The communicator is not connected.");

    private TcpipSocketSettings Settings => settings ?? throw new InvalidOperationException("The communicator is not connected.");

    private string Read(int timeoutInMilliseconds)
    {
        Stream.ReadTimeout = timeoutInMilliseconds;
        StringBuilder reply = new();
        int next;
        while ((next = Stream.ReadByte()) >= 0 && next != Settings.TerminationCharacter)
        {
            reply.Append((char)next);
        }

        return reply.ToString().TrimEnd('\r');
    }
}
