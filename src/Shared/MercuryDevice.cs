/*
 * Base for a device: stores the description, the UID taken from the device string and the nickname
 * read from the description.
 */
namespace PrisaDex.Shared;

/// <summary>
/// Base Mercury Device
/// </summary>
public abstract class MercuryDevice
{
    /// <summary />
    protected MercuryDevice(string device, string description)
    {
        Description = description;

        // DEVICE:NAME:VER:UID:TYPE:NICK:SIG:HWREV
        Uid = MercuryScpiHelper.GetUid(device);
        // Reads Description, so it must follow that assignment; empty when there is no NICK field,
        // ArgumentException for an empty description.
        Nickname = MercuryScpiHelper.GetPropertyValue(this.Description, "NICK");
    }

    /// <summary />
    public string Description { get; }
    
    /// <summary />
    public string Uid { get; }
    
    /// <summary />
    public string Nickname { get; private set; }
}
