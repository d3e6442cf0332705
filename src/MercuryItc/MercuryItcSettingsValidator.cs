/*
 * FluentValidation rules for the settings: the default temperature sensor must not be empty, and
 * the settle band, minimum assertion time and settle timeout must each fall within a fixed
 * inclusive range.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MercuryItc;

public class MercuryItcSettingsValidator : FluentValidator<MercuryItcSettings>
{
  public MercuryItcSettingsValidator()
  {
    BuildRules();
  }

  private void BuildRules()
  {
    RuleFor(s => s.DefaultTemperatureSensor).NotEmpty()
      .WithMessage("Default temperature sensor cannot be empty.");

    // Both ends of the range are valid: 0.005 and 10.0 pass, while 0.004 fails.
    RuleFor(s => s.SettleBandInDegrees).InclusiveBetween(0.005, 10.0)
      .WithMessage("Settle band must be in the range of 0.005° to 10.0°.");

    RuleFor(s => s.MinimumAssertionTimeInSeconds).InclusiveBetween(0.0, 600.0)
      .WithMessage("Minimum assertion time must be 0s to 600s (10 minutes).");

    RuleFor(s => s.SettleTimeoutInSeconds).InclusiveBetween(0.0, 7200.0)
      .WithMessage("Settle timeout must be 0s to 2hr (7,200s).");
  }
}
