/*
 * Wraps another communicator for the instrument's command set and forwards connection, logging,
 * locking and disposal unchanged. Only queries pass through: Write and Read always throw
 * NotSupportedException. Each query is checked for length and leading verb before it reaches the
 * wrapped communicator, so a rejected command is never sent.
 */
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Shared;

/// <summary>
/// Nonstandard communicator wrapper for the instrument's SCPI dialect.
/// </summary>
public class MercuryScpiCommunicator : IScpiCommunicator
{
    /// <summary>
    /// Commands of up to 1024 characters pass; a command of 1025 characters throws.
    /// </summary>
    private const int MaxLineLength = 1024;
    private const string SetVerb = "SET:";
    private const string ReadVerb = "READ:";
    
    private readonly ICommunicator communicator;

    /// <summary />
    public MercuryScpiCommunicator(ICommunicator communicator)
    {
        this.communicator = communicator;
    }

    /// <summary />
    public string ActualResource => communicator.ActualResource;

    /// <summary />
    public string InstrumentSignature => communicator.InstrumentSignature;

    /// <summary />
    public bool IsSimulator => communicator.IsSimulator;

    /// <summary />
    public ICommunicationLogger? CommunicationLogger 
    { 
        get => communicator.CommunicationLogger; 
        set => communicator.CommunicationLogger = value; 
    }

    /// <summary />
    public object LockObject => communicator.LockObject;

    /// <summary />
    public void Connect(InterfaceSettings interfaceSettings)
    {
        communicator.Connect(interfaceSettings);
    }

    /// <summary />
    public string Connect(InterfaceSettings interfaceSettings, string idQueryCommand, string instrumentSignature)
    {
        return communicator.Connect(interfaceSettings, idQueryCommand, instrumentSignature);
    }

    /// <summary />
    public void Disconnect()
    {
        communicator.Disconnect();
    }

    /// <summary />
    public void Write(string command)
    {
        throw new NotSupportedException("Write() is not supported.  Use Query() instead.");
    }

    /// <summary />
    public string Read()
    {
        throw new NotSupportedException("Read() is not supported.  Use Query() instead.");
    }

    /// <summary />
    public string Query(string query)
    {
        // DoQuery validates before invoking the lambda, so the wrapped Query runs only for
        // accepted commands.
        return DoQuery(() => communicator.Query(query), query);
    }

    /// <summary />
    public string Query(string query, int timeoutOverrideInMilliseconds)
    {
        return DoQuery(() => communicator.Query(query, timeoutOverrideInMilliseconds), query);
    }

    /// <summary />
    public void Dispose()
    {
        // Disposing the wrapper also disposes the wrapped communicator, so this class owns it.
        communicator.Dispose();
        GC.SuppressFinalize(this);
    }
    
    private static string DoQuery(Func<string> queryFunc, string query)
    {
        ValidateCommand(query);

        string deviceResponse = queryFunc.Invoke();

        return deviceResponse;
    }

    /// <summary>
    /// A null command throws NullReferenceException at the length check rather than the validation
    /// message.
    /// </summary>
    private static void ValidateCommand(string command)
    {
        if (command.Length > MaxLineLength)
        {
            throw new InvalidOperationException($"Command length must be less than {MaxLineLength} characters.");
        }

        // StartsWith with a string argument is case-sensitive, so "READ:DEV:X:TEMP" or "*IDN?"
        // pass, while "read:..." or "GET:..." throw InvalidOperationException.
        bool isSetCommand = command.StartsWith(SetVerb);
        bool isReadCommand = command.StartsWith(ReadVerb);
        bool isIeee488Command = command.StartsWith('*');

        if (!(isSetCommand || isReadCommand || isIeee488Command))
        {
            throw new InvalidOperationException($"Command must begin with {SetVerb}, {ReadVerb}, or *.");
        }
    }
}
