/*
 * Carries the starting setpoint into the setpoint dialog; the ramp rate starts as null until a
 * caller sets it.
 */
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MercuryItc;

/// <summary />
public class ChangeSetpointDialogParameters
{
    /// <summary />
    public ChangeSetpointDialogParameters(Temperature setPointTemperature)
    {
        SetPointTemperature = setPointTemperature;
        RampRateInDegreesPerMinute = null;
    }

    /// <summary />
    public Temperature SetPointTemperature { get; set; }
    
    /// <summary />
    public double? RampRateInDegreesPerMinute { get; set; }
}
