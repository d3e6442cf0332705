/*
 * Static parsing helpers for the instrument's colon-separated command and response strings. They
 * pull the value that follows a named key and take a UID from a DEV path. They split a compound
 * query into its DEV and SYS subcommands and collect each subcommand's value from the response.
 * They also turn number-with-unit text into a value and unit or a Temperature. Failures surface as
 * ArgumentException, or as the INVALID and NOT_RDY markers from ParseResponse.
 */
using System.Text.RegularExpressions;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Shared;

/// <summary />
public static class MercuryScpiHelper
{
    /// <summary />
    public const string NotReadyResponse = "NOT_RDY";

    private const string DevNoun = "DEV:";
    private const string SysNoun = "SYS:";
    private const string InvalidResponse = "INVALID";

    /// <summary>
    /// Extract a specified property value from the specified device response.
    /// </summary>
    /// <param name="deviceResponse">The device response</param>
    /// <param name="property">The property</param>
    /// <param name="occurrence">Indicates which occurrence of the property to retrieve: 1st, 2nd, etc.</param>
    public static string GetPropertyValue(string deviceResponse, string property, int occurrence = 1)
    {
        ThrowIfNull(deviceResponse);
        
        // The lookahead needs a colon after each value, so one is appended to let the last value
        // match.
        if (!deviceResponse.EndsWith(':'))
        {
            deviceResponse += ":";
        }

        // The lazy group stops at the next colon, so "DEV:A:NICK:B:SIG:C" with NICK gives "B". The
        // occurrence count is 1-based, and fewer matches than requested gives an empty string.
        MatchCollection nameValue = Regex.Matches(deviceResponse, "(?<=:" + property + ":)(.*?)(?=:)");
        if (nameValue.Count >= occurrence)
        {
            return nameValue[occurrence - 1].Value;
        }
        
        return string.Empty;
    }

    /// <summary />
    public static string GetUid(string device)
    {
        ThrowIfNull(device);
        
        // Split always yields at least one token, so tokens[0] is safe; "DEV:MB1.T1:TEMP" gives
        // "MB1.T1", while "DEV" alone or "SYS:..." gives empty.
        string[] tokens = device.Split(':');

        // First token – `DEV`:
        if (tokens[0] != "DEV")
        {
            return string.Empty;
        }
        
        // Second token – the uid (Unique Identifier) of the specific device
        if (tokens.Length < 2)
        {
            return string.Empty;
        }

        return tokens[1];
    }

    /// <summary />
    public static string ParseResponse(string command, string response)
    {
        // INVALID is checked before NOT_RDY, so a response containing both is reported as INVALID.
        if (string.IsNullOrEmpty(command) || string.IsNullOrEmpty(response) || response.Contains(InvalidResponse))
        {
            return InvalidResponse;
        }

        if (response.Contains(NotReadyResponse))
        {
            return NotReadyResponse;
        }

        List<string> subCommands = GetSubCommands(command);

        // A command with no DEV or SYS part yields INVALID; otherwise the values are returned
        // comma-separated.
        return subCommands.Count == 0 ? InvalidResponse : GetResponses(subCommands, response);
    }
    
    /// <summary />
    public static Temperature ResolveTemperature(string temperatureResponse)
    {
        (double value, string units) = ResolveStringValueWithUnits(temperatureResponse);
        // Units are matched case-sensitively here, so "290K" gives a Kelvin temperature but "290k"
        // throws ArgumentException.
        switch (units)
        {
            case "K":
                return Temperature.Kelvin(value);
            case "C":
            case "°C":
                return Temperature.Celsius(value);
            default:
                throw new ArgumentException($"Unrecognized or unsupported temperature units: {units}");
        }
    }
    
    /// <summary />
    public static (double value, string units) ResolveStringValueWithUnits(string response)
    {
        try
        {
            // The first run of letters, % or ° that is not followed by digits is taken as the units,
            // so an exponent is kept; e.g. "290.5K" gives (290.5, "K") and "1.5E-3K" gives
            // (0.0015, "K").
            Match match = Regex.Match(response, "(?i)[a-z%°]+(?![-+]?[0-9])");
            string units = match.Value;
            // Every occurrence of the unit text is removed before parsing with the invariant
            // culture; text without units is parsed whole, e.g. "42" gives (42, "").
            bool parsed = double.TryParse(string.IsNullOrEmpty(units) ? response : response.Replace(units, string.Empty),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                out double value);
            if (!parsed)
            {
                throw new ArgumentException("Error parsing string to double.");
            }

            return (value, units);
        }
        catch (Exception ex)
        {
            // Also wraps the parse failure above and any regex error, such as a null response,
            // keeping the original as the inner exception.
            throw new ArgumentException($"Error parsing response: \"{response}\"", ex);
        }
    }
    
    /// <summary />
    public static string ResolveStringValueResponse(string response)
    {
        try
        {
            Match match = Regex.Match(response, "(?i)[a-z%°]+(?![-+]?[0-9])");
            string units = match.Value;
            // "290.5K" gives "290.5"; with no units the match is empty and Replace throws
            // ArgumentException, which the catch wraps again.
            string absContent = response.Replace(units, string.Empty);
            return absContent;
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"Error parsing response: \"{response}\"", ex);
        }
    }

    /// <summary>
    /// Format a value for setting a ramp rate or setpoint.
    /// </summary>
    public static string FormatValue(double value, int significantDigits, string units)
    {
        return $"{EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithNoUnitPrefix(value, significantDigits)}{units}";
    }

    private static List<string> GetSubCommands(string command)
    {
        string regex = $"({SysNoun}|{DevNoun})";
        // Splitting on a capturing group keeps the DEV: and SYS: delimiters as their own elements:
        // "READ:DEV:X:TEMP?" gives "READ:", "DEV:", "X:TEMP", so the loop yields "DEV:X:TEMP".
        string[] responseValues = Regex.Split(command.Trim('?'), regex);

        List<string> subCommands = new();
        for (int i = 1; i < responseValues.Length - 1; i++)
        {
            string value = responseValues[i];
            if (regex.Contains(value))
            {
                subCommands.Add((responseValues[i] + responseValues[i + 1]).Trim(':'));
            }
        }

        return subCommands;
    }

    private static string GetResponses(ICollection<string> subCommands, string rawResponse)
    {
        // Subcommands "DEV:X:TEMP" and "DEV:Y:TEMP" make the pattern "(DEV:X:TEMP|DEV:Y:TEMP)".
        string sanitizedQuery = subCommands.Aggregate(string.Empty, (current, subQuery) => current + subQuery + "|");
        sanitizedQuery = "(" + sanitizedQuery.TrimEnd('|') + ")";
        string[] responseValues = Regex.Split(rawResponse, sanitizedQuery);

        string responses = string.Empty;
        // Each matched subcommand is followed by its value: response "STAT:DEV:X:TEMP:290K" yields
        // "290K", and several values are joined with commas.
        for (int i = 1; i < responseValues.Length - 1; i++)
        {
            string value = responseValues[i];
            if (subCommands.Contains(value))
            {
                responses += responseValues[i + 1].Trim(':') + ",";
            }
        }

        return responses.TrimEnd(',');
    }

    private static void ThrowIfNull(string value)
    {
        // Empty strings are rejected as well as null.
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("The argument was null or empty.");
        }
    }
}
