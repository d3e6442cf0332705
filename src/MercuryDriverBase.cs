using System;
using System.Globalization;
using System.Text.RegularExpressions;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Shared;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex;

/// <summary>
/// Base class for Mercury drivers. All instrument traffic goes through QueryAndExtract, which
/// strips the echoed command and throws on error replies.
/// </summary>
public class MercuryDriverBase : InstrumentDriverBase
{
    #region Fields

    private readonly ILoggerFacade platformLogger;

    #endregion

    #region Constructors

    /// <summary>
    /// The constructor is protected, so only derived drivers can be created.
    /// </summary>
    protected MercuryDriverBase(ICommunicator communicator, ILoggerFacade platformLogger) : base(communicator)
    {
        this.platformLogger = platformLogger;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Every concrete driver must override this, because the base class has no name of its own.
    /// </summary>
    public override string DriverName => throw new NotSupportedException();

    #endregion

    #region Methods

    /// <summary>
    ///     This method is disabled. Applications that use this driver should use Query() instead.
    /// </summary>
    /// <param name="command">The command to send.</param>
    [Scriptable]
    public override void Write(string command)
    {
        throw new NotSupportedException("Write() is not supported on this driver.  Use Query() instead.");
    }

    /// <summary>
    ///     This method is disabled. Applications that use this driver should use Query() instead.
    /// </summary>
    /// <returns>The response.</returns>
    [Scriptable]
    public override string Read()
    {
        throw new NotSupportedException("Read() is not supported on this driver.  Use Query() instead.");
    }

    #region S in SOLID

    public override void Initialize()
    {
        throw new NotSupportedException();
    }

    public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
    {
        throw new NotSupportedException();
    }

    public override void AddToUtilities(IUtilityTemplateService templateService)
    {
        throw new NotSupportedException();
    }

    public override void CancelLongRunningProcesses()
    {
        throw new NotSupportedException();
    }

    public override DeviceSettings GetDefaultSettings()
    {
        throw new NotSupportedException();
    }

    #endregion

    /// <summary>
    ///     Sends an indication to the instrument, and then returns the response after taking the instrument's response
    ///     formatting into account (Mercury instruments start this with an asterisk followed by the exact query. Example:
    ///     Send "Read Temperature.", the instrument responds with "*READ:DEV:MB1.T1:TEMP:SIG:TEMP?NOTUSED;K", this function
    ///     will respond only with "NOTUSED;K".)
    ///     <para />
    ///     Not all Mercury responses start with an asterisk and end exactly with the command; for example, it's not how Mercury
    ///     responds to resets and errors. In that case, the query will just return the string the instrument responded with
    ///     (the string starting with # sent in Mercury Programming Reference Manual).
    /// </summary>
    /// <param name="query">The command to send via query.</param>
    /// <returns>The Mercury-parsed response.</returns>
    [Scriptable]
    protected string QueryAndExtract(string query)
    {
        var response = Query(query);
        var extracted = MercuryScpiHelper.ParseResponse(query, response);
        // Validation runs on the extracted text, so the error words below must match the reply
        // with the echoed command already removed.
        ThrowIfResponseIsInvalid(query, extracted);
        return extracted;
    }

    protected T QueryAndExtract<T>(string query)
    {
        var queryResult = QueryAndExtract(query);
        // Drops every character except digits, '-', '.' and an exponent, so a reply such as
        // "12.5K" becomes "12.5" and "1.5E-3A" becomes "1.5E-3" before conversion. If nothing is
        // left, ChangeType throws for numeric types. Conversion uses the invariant culture, so
        // '.' is always the decimal separator.
        queryResult = Regex.Replace(queryResult, "(?i)e(?![-+]?[0-9])|[^-+.0-9eE]", string.Empty);
        return (T)Convert.ChangeType(queryResult, typeof(T), CultureInfo.InvariantCulture);
    }

    protected void Log(string message, Category category = Category.Debug)
    {
        // This reads DriverName, which throws here, so derived drivers must override DriverName
        // before anything logs.
        platformLogger.Log($"{DriverName} ({Name}): {message}", category, Priority.None);
    }

    protected bool ResponseIsValid(string command, string response)
    {
        // Matches are exact and case-sensitive, and a reply that only contains one of these words
        // still passes. A null reply also counts as invalid.
        if (response == null || 
            response == "INVALID"   || 
            response == "NOT_FOUND" || 
            response == "NOT_RDY"   || 
            response == "N/A"       || 
            response == "DENIED")
        {
            Log($"Invalid response from {Name}. Command = {command}, Response = {response}.", Category.Warning);
            return false;
        }

        return true;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Invalid replies are logged as a warning by ResponseIsValid before this throws.
    /// </summary>
    private void ThrowIfResponseIsInvalid(string command, string response)
    {
        if (!ResponseIsValid(command, response))
        {
            throw new InvalidOperationException("Invalid response to " + command + " query. Response = " + response);
        }
    }

    #endregion
}
