/*
 * Backs the setpoint dialog by holding the setpoint and an optional ramp rate. After each change
 * it re-validates and refreshes the OK command. It closes the dialog by setting DialogResult to
 * true on OK or false on cancel. The temperature limits it exposes combine fixed numbers with the
 * units given at construction, while the ramp-rate limits are plain numbers. The validator checks
 * that a setpoint is present, and the limits are not part of its rules.
 */
using System.Diagnostics.CodeAnalysis;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.Shared;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Models;
using Prism.Commands;

namespace PrisaDex.MercuryItc;

/// <summary />
public class ChangeSetpointDialogViewModel : ModelBase
{
    private const string TitleText = "Edit Setpoint";
    /// <summary>
    /// These bounds are passed to Temperature.Create with the dialog's units, so the same numbers
    /// apply whatever unit is shown.
    /// </summary>
    private const double MaximumTemperatureInDegrees = 2000;
    private const double MinimumTemperatureInDegrees = 0;
    /// <summary>
    /// Ramp-rate limits, exposed unchanged through MaximumRampRate and MinimumRampRate: 0.1 to 20
    /// per minute.
    /// </summary>
    private const double MaximumRampRateInKelvinPerMinute = 20;
    private const double MinimumRampRateInKelvinPerMinute = 0.1;
    
    private readonly ChangeSetpointDialogViewModelValidator validator;
    private readonly TemperatureUnits units;
    private readonly IUserPreferences userPreferences;
    
    private bool? dialogResult;
    private Temperature setPointTemperature;
    private double? rampRateInKelvinPerMinute;

    /// <summary />
    public ChangeSetpointDialogViewModel(ChangeSetpointDialogParameters parameters,
                                         TemperatureUnits units,
                                         IUserPreferences userPreferences)
    {
        validator = new ChangeSetpointDialogViewModelValidator();
        
        // CanOk follows HasErrors, which validation refreshes whenever a property changes; each
        // change then raises CanExecuteChanged.
        OkCommand = new DelegateCommand(Ok, CanOk);
        CancelCommand = new DelegateCommand(Cancel);

        // Set after the commands are created because both setters call
        // OkCommand.RaiseCanExecuteChanged, which would hit a null command if the properties came
        // first.
        SetPointTemperature = parameters.SetPointTemperature;
        // The parameter's ramp rate is stored as is, with no unit conversion, and may be null.
        RampRateInKelvinPerMinute = parameters.RampRateInDegreesPerMinute;

        this.units = units;
        this.userPreferences = userPreferences;
    }

    /// <summary />
    public static string Title => TitleText;

    /// <summary />
    public DelegateCommand OkCommand { get; }

    /// <summary />
    public DelegateCommand CancelCommand { get; }

    /// <summary />
    public Temperature MaximumTemperature => Temperature.Create(MaximumTemperatureInDegrees, units);

    /// <summary />
    public Temperature MinimumTemperature => Temperature.Create(MinimumTemperatureInDegrees, units);

    /// <summary />
    public double MaximumRampRate => MaximumRampRateInKelvinPerMinute;

    /// <summary />
    public double MinimumRampRate => MinimumRampRateInKelvinPerMinute;

    /// <summary />
    public int PreferredTemperatureDigits => userPreferences.PreferredTemperatureDigits;

    /// <summary />
    public Temperature SetPointTemperature
    {
        get => setPointTemperature;
        set
        {
            // Validation and the command refresh run only when SetProperty reports a change;
            // assigning the same value again does nothing more.
            if (SetProperty(ref setPointTemperature, value))
            {
                ValidateModel();
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary />
    public double? RampRateInKelvinPerMinute
    {
        get => rampRateInKelvinPerMinute;
        set
        {
            if (SetProperty(ref rampRateInKelvinPerMinute, value))
            {
                ValidateModel();
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary />
    public bool? DialogResult
    {
        get => dialogResult;
        set => SetProperty(ref dialogResult, value);
    }

    /// <summary />
    protected override ValidationResult Validate()
    {
        return validator.Validate(this);
    }

    /// <summary>
    /// False while validation reports any error, for example when the setpoint is empty.
    /// </summary>
    private bool CanOk()
    {
        return !HasErrors;
    }

    private void Ok()
    {
        DialogResult = true;
    }

    private void Cancel()
    {
        DialogResult = false;
    }
}

/// <summary />
public class ChangeSetpointDialogViewModelValidator : FluentValidator<ChangeSetpointDialogViewModel>
{
    /// <summary />
    public ChangeSetpointDialogViewModelValidator()
    {
        BuildRules();
    }

    [SuppressMessage("ReSharper", "MultipleSpaces")]
    private void BuildRules()
    {
        // Rule for property SetPointTemperature
        RuleFor(vm => vm.SetPointTemperature)
           .NotEmpty()
           .WithMessage("A Setpoint value must be defined.");
    }
}
