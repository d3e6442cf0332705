using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Interfaces;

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
