/*
 * Requires FieldAtFinishInTesla to hold a non-NaN value, but only while ApplyGoToFieldAtFinish is
 * set; otherwise a null or NaN field passes.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MercuryIps;

/// <summary>
/// Validates the MercuryIpsSettings model.
/// </summary>
public class MercuryIpsSettingsValidator : FluentValidator<MercuryIpsSettings>
{
	public MercuryIpsSettingsValidator()
	{
		DefaultValidatorOptions.WithMessage(DefaultValidatorOptions.When(RuleFor((MercuryIpsSettings s) => s.FieldAtFinishInTesla).Must((double? fieldAtFinish) => fieldAtFinish.HasValue && !double.IsNaN(fieldAtFinish.Value)), (MercuryIpsSettings s) => s.ApplyGoToFieldAtFinish), "Field at finish must have a value.");
	}
}
