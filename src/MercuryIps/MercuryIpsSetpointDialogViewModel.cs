/*
 * Backs the setpoint dialog. Editing Setpoint or RampRate reruns the validator and refreshes
 * whether OK can execute, and the OK and Cancel commands close the dialog by setting DialogResult
 * to true or false.
 */
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using Prism.Commands;

namespace PrisaDex.MercuryIps;

public class MercuryIpsSetpointDialogViewModel : ModelBase
{
	private readonly MercuryIpsSetpointDialogValidator validator;

	private Field? setpoint;

	private bool? dialogResult;

	private Field? rampRate;

	public DelegateCommand OkCommand { get; }

	public DelegateCommand CancelCommand { get; }

	public Field MaxFieldSetpoint { get; }

	public Field? Setpoint
	{
		get
		{
			return setpoint;
		}
		set
		{
			// Validation and the OK refresh run only when SetProperty reports a real change; OK
			// stays disabled while HasErrors is set.
			if (SetProperty(ref setpoint, value, "Setpoint"))
			{
				ValidateModel();
				OkCommand.RaiseCanExecuteChanged();
			}
		}
	}

	public Field? RampRate
	{
		get
		{
			return rampRate;
		}
		set
		{
			if (SetProperty(ref rampRate, value, "RampRate"))
			{
				ValidateModel();
				OkCommand.RaiseCanExecuteChanged();
			}
		}
	}

	public bool? DialogResult
	{
		get
		{
			return dialogResult;
		}
		set
		{
			SetProperty(ref dialogResult, value, "DialogResult");
		}
	}

	public MercuryIpsSetpointDialogViewModel(Field maxFieldSetpoint)
	{
		MaxFieldSetpoint = maxFieldSetpoint;
		// The validator is created once and reused by every Validate call, and it reads
		// MaxFieldSetpoint from this view model.
		validator = new MercuryIpsSetpointDialogValidator();
		OkCommand = new DelegateCommand(delegate
		{
			DialogResult = true;
		}, () => !HasErrors);
		CancelCommand = new DelegateCommand(delegate
		{
			DialogResult = false;
		});
	}

	protected override ValidationResult Validate()
	{
		return validator.Validate(this);
	}
}
