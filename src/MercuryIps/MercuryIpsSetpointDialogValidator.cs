/*
 * Declares the validation rules for the setpoint dialog. The ramp rate and the setpoint must each
 * be present and not NaN, and a present setpoint may not exceed the dialog's maximum field.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MercuryIps;

public class MercuryIpsSetpointDialogValidator : FluentValidator<MercuryIpsSetpointDialogViewModel>
{
	public MercuryIpsSetpointDialogValidator()
	{
		DefaultValidatorOptions.WithMessage(RuleFor(vm => vm.RampRate).Must((Field? rampRate) => (rampRate?.Value).HasValue && !double.IsNaN((rampRate?.Value).GetValueOrDefault())), "Ramp rate must have a value.");
		DefaultValidatorOptions.WithMessage(RuleFor(vm => vm.Setpoint).Must((Field? setpoint) => (setpoint?.Value).HasValue && !double.IsNaN((setpoint?.Value).GetValueOrDefault())), "Setpoint must have a value.");
		// The limit check runs only once the setpoint has a usable value, and it converts the
		// maximum into the setpoint's units first; the comparison is less-than-or-equal, so a
		// value equal to the maximum passes.
		DefaultValidatorOptions.WithMessage(DefaultValidatorOptions.When(RuleFor(vm => vm.Setpoint).Must((MercuryIpsSetpointDialogViewModel vm, Field? setpoint) => setpoint!.Value <= vm.MaxFieldSetpoint.ConvertTo(setpoint.Units).Value), (MercuryIpsSetpointDialogViewModel vm) => (vm.Setpoint?.Value).HasValue && !double.IsNaN((vm.Setpoint?.Value).GetValueOrDefault())), (MercuryIpsSetpointDialogViewModel vm) => $"The setpoint must be less than {vm.MaxFieldSetpoint}");
	}
}
