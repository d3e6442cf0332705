/*
 * Checks the Mercury SCPI layer: MercuryScpiCommunicator, which passes only some queries on to the
 * link beneath it, and MercuryScpiHelper, which parses STAT replies, property text, device UIDs
 * and temperature strings. The link echoes each query back, so a returned string shows exactly
 * what got through.
 */
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Shared;

namespace CaldeTia.Tests;

public class ScpiTests
{
    [Fact]
    public void CommunicatorPassesSetReadAndCommonCommandsAndRefusesOthers()
    {
        // Since the reply is the query itself, each passed query returns unchanged, and
        // link.Queries counts what reached the link.
        ScriptedCommunicator link = new(query => query);
        MercuryScpiCommunicator communicator = new(link);

        Assert.Equal("SET:DEV:MB1.T1:TEMP:LOOP:TSET:4", communicator.Query("SET:DEV:MB1.T1:TEMP:LOOP:TSET:4"));
        Assert.Equal("READ:SYS:CAT", communicator.Query("READ:SYS:CAT", 100));
        Assert.Equal("*IDN?", communicator.Query("*IDN?"));
        // A query that begins with neither SET:, READ: nor * is refused, and so is a READ: query
        // carrying 1024 characters after its prefix; neither reaches the link, so only the first
        // three queries are recorded.
        Assert.Throws<InvalidOperationException>(() => communicator.Query("DEV:MB1.T1:TEMP"));
        Assert.Throws<InvalidOperationException>(() => communicator.Query("READ:" + new string('A', 1024)));
        Assert.Equal(3, link.Queries.Count);
        // Only Query is supported here: Write and Read both throw.
        Assert.Throws<NotSupportedException>(() => communicator.Write("READ:SYS:CAT"));
        Assert.Throws<NotSupportedException>(() => communicator.Read());
    }

    [Fact]
    public void ParseResponseStripsEchoedSubCommands()
    {
        // The reply repeats the query path after STAT:, and ParseResponse strips that echo to
        // leave the value; with two sub-commands, each echo is removed and the values are joined
        // by a comma.
        Assert.Equal("290.0K", MercuryScpiHelper.ParseResponse("READ:DEV:MB1.T1:TEMP:SIG:TEMP", "STAT:DEV:MB1.T1:TEMP:SIG:TEMP:290.0K"));
        Assert.Equal("290.0K,291.0K", MercuryScpiHelper.ParseResponse(
            "READ:DEV:MB1.T1:TEMP:SIG:TEMP:DEV:MB1.T1:TEMP:LOOP:TSET",
            "STAT:DEV:MB1.T1:TEMP:SIG:TEMP:290.0K:DEV:MB1.T1:TEMP:LOOP:TSET:291.0K"));
        Assert.Equal("INVALID", MercuryScpiHelper.ParseResponse("READ:DEV:X:TEMP", "STAT:DEV:X:TEMP:INVALID"));
        // For a refused SET, the echo carries SET: after STAT:, and the status word is what comes
        // back.
        Assert.Equal("NOT_RDY", MercuryScpiHelper.ParseResponse("SET:DEV:GRPZ:PSU:ACTN:RTOS", "STAT:SET:DEV:GRPZ:PSU:ACTN:NOT_RDY"));
        Assert.Equal("INVALID", MercuryScpiHelper.ParseResponse("*IDN?", "IDN:X"));
    }

    [Fact]
    public void PropertyValuesAndUidsComeFromTheDeviceText()
    {
        const string description = "STAT:DEV:MB1.T1:TEMP:NICK:VTI_MB1:SIG:TEMP:280.9K:LOOP:TEMP:3K";
        Assert.Equal("VTI_MB1", MercuryScpiHelper.GetPropertyValue(description, "NICK"));
        // The third argument picks which occurrence of the key to read: TEMP appears after
        // DEV:MB1.T1, SIG and LOOP, so the third occurrence gives 3K and a fourth gives an empty
        // string.
        Assert.Equal("3K", MercuryScpiHelper.GetPropertyValue(description, "TEMP", 3));
        Assert.Equal(string.Empty, MercuryScpiHelper.GetPropertyValue(description, "TEMP", 4));
        // The UID is the segment after DEV:; a path without DEV: gives an empty string, and an
        // empty path throws.
        Assert.Equal("MB1.T1", MercuryScpiHelper.GetUid("DEV:MB1.T1:TEMP"));
        Assert.Equal(string.Empty, MercuryScpiHelper.GetUid("SYS:CAT"));
        Assert.Throws<ArgumentException>(() => MercuryScpiHelper.GetUid(string.Empty));
    }

    [Fact]
    public void TemperaturesResolveInKelvinAndCelsiusOnly()
    {
        // The trailing unit chooses the scale: K gives Kelvin, while C or °C gives Centigrade;
        // exponent notation also parses, as in 1.5E-3K giving 0.0015.
        Assert.Equal(TemperatureUnits.Kelvin, MercuryScpiHelper.ResolveTemperature("290.5K").Units);
        Assert.Equal(290.5, MercuryScpiHelper.ResolveTemperature("290.5K").Value);
        Assert.Equal(TemperatureUnits.Centigrade, MercuryScpiHelper.ResolveTemperature("17C").Units);
        Assert.Equal(-3.5, MercuryScpiHelper.ResolveTemperature("-3.5°C").Value);
        Assert.Equal(0.0015, MercuryScpiHelper.ResolveTemperature("1.5E-3K").Value);
        // A number without a unit comes back with an empty unit string.
        Assert.Equal((250.0, string.Empty), MercuryScpiHelper.ResolveStringValueWithUnits("2.5e+2"));
        // Fahrenheit, or a unit with no number before it, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => MercuryScpiHelper.ResolveTemperature("290F"));
        Assert.Throws<ArgumentException>(() => MercuryScpiHelper.ResolveTemperature("K"));
    }
}
