/*
 * Checks the iTC and iPS settings tabs and both setpoint dialogs. Edits made on a view model have
 * to land in the settings model underneath it, range and required-value errors are read through
 * GetErrors and HasErrors, and each OK command may only run when its inputs are valid. Every view
 * model is built directly, with fresh EventAggregator, GlobalExecutionService and UserPreferences
 * instances, so nothing carries over between tests.
 */
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MercuryIps;
using PrisaDex.MercuryItc;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Events;

namespace CaldeTia.Tests;

public class SettingsAndDialogTests
{
    [Fact]
    public void ItcSettingsTabEditsReachTheModelAndShowRangeErrors()
    {
        MercuryItcSettingsViewModel viewModel = new(new EventAggregator(), new GlobalExecutionService());
        // The settings checked here are the view model's own Model, so each assertion on settings
        // shows a view-model edit writing through.
        MercuryItcSettings settings = (MercuryItcSettings)viewModel.Model;

        viewModel.SettleBandInDegrees = 0.5;
        viewModel.TurnOffHeatersAtFinish = true;
        viewModel.TargetTemperatureAtFinish = Temperature.Kelvin(4);
        Assert.Equal(0.5, settings.SettleBandInDegrees);
        Assert.True(settings.TurnOffHeatersAtFinish);
        Assert.Equal(Temperature.Kelvin(4), settings.TargetTemperatureAtFinish);
        Assert.False(settings.HasErrors);

        // 7201 s is reported as an error but 7200 s is not, so the settle timeout limit is 7200
        // inclusive; an empty sensor name is an error until a name such as DB8.T1 is given.
        viewModel.SettleTimeoutInSeconds = 7201;
        viewModel.DefaultTemperatureSensor = string.Empty;
        Assert.Single(settings.GetErrors(nameof(MercuryItcSettings.SettleTimeoutInSeconds)));
        Assert.Single(settings.GetErrors(nameof(MercuryItcSettings.DefaultTemperatureSensor)));

        viewModel.SettleTimeoutInSeconds = 7200;
        viewModel.DefaultTemperatureSensor = "DB8.T1";
        Assert.False(settings.HasErrors);
    }

    [Fact]
    public void IpsSettingsTabShowsTheFinishFieldInPreferredUnitsAndNeedsItOnlyWhenApplied()
    {
        // With Gauss preferred, a model value of 1 T is shown as 10000 G, since 1 T equals 10000
        // G.
        UserPreferences userPreferences = new() { PreferredFieldUnits = FieldUnits.Gauss };
        MercuryIpsSettingsViewModel viewModel = new(userPreferences, new EventAggregator(), new GlobalExecutionService());
        MercuryIpsSettings settings = viewModel.IpsSettings;
        List<string> changes = new();
        viewModel.PropertyChanged += (_, e) => changes.Add(e.PropertyName!);

        settings.FieldAtFinishInTesla = 1;
        Assert.Equal(10000, viewModel.FieldAtFinishInTesla.Value);
        Assert.Equal(FieldUnits.Gauss, viewModel.FieldAtFinishInTesla.Units);

        // Entering 5000 G through the view model stores 0.5 T in the model.
        viewModel.FieldAtFinishInTesla = new Field(5000, FieldUnits.Gauss);
        Assert.Equal(0.5, settings.FieldAtFinishInTesla);

        // Changing the preferred units raises PropertyChanged for the finish field, so the display
        // can be redrawn in the new units.
        userPreferences.PreferredFieldUnits = FieldUnits.Tesla;
        Assert.Contains(nameof(viewModel.FieldAtFinishInTesla), changes);

        // A missing finish field is not an error on its own; ticking the apply box sets
        // ApplyGoToFieldAtFinish, and only then is the missing field reported.
        viewModel.FieldAtFinishInTesla = Field.Tesla(null);
        Assert.False(settings.HasErrors);
        viewModel.ToggleFinishOperationsApplyIsChecked = true;
        Assert.True(settings.ApplyGoToFieldAtFinish);
        Assert.Single(settings.GetErrors(nameof(MercuryIpsSettings.FieldAtFinishInTesla)));
    }

    [Fact]
    public void ItcSetpointDialogWaitsForASetpointAndSetsTheResult()
    {
        // The dialog opens with a 10 K setpoint, so OK can run straight away.
        ChangeSetpointDialogViewModel viewModel = new(new ChangeSetpointDialogParameters(Temperature.Kelvin(10)),
            TemperatureUnits.Kelvin, new UserPreferences());
        Assert.True(viewModel.OkCommand.CanExecute());
        int canExecuteChanges = 0;
        // The handler counts CanExecuteChanged raises; clearing the setpoint must raise it exactly
        // once.
        viewModel.OkCommand.CanExecuteChanged += (_, _) => canExecuteChanges++;

        viewModel.SetPointTemperature = null;
        Assert.False(viewModel.OkCommand.CanExecute());
        Assert.Equal(1, canExecuteChanges);

        viewModel.SetPointTemperature = Temperature.Kelvin(20);
        Assert.True(viewModel.OkCommand.CanExecute());
        // OK sets DialogResult to true, and Cancel sets it to false.
        viewModel.OkCommand.Execute();
        Assert.True(viewModel.DialogResult);

        viewModel.CancelCommand.Execute();
        Assert.False(viewModel.DialogResult);
    }

    [Fact]
    public void IpsSetpointDialogRefusesFieldsAboveTheMaximumInAnyUnitsAndAMissingRampRate()
    {
        // The maximum is 5 T, so 60000 G (6 T) fails even when entered in Gauss, and 40000 G (4 T)
        // passes.
        MercuryIpsSetpointDialogViewModel viewModel = new(Field.Tesla(5));

        viewModel.Setpoint = new Field(60000, FieldUnits.Gauss);
        Assert.Single(viewModel.GetErrors(nameof(viewModel.Setpoint)));
        Assert.False(viewModel.OkCommand.CanExecute());

        viewModel.Setpoint = new Field(40000, FieldUnits.Gauss);
        Assert.Empty(viewModel.GetErrors(nameof(viewModel.Setpoint)));
        // A valid setpoint is not enough: the missing ramp rate has its own error, which keeps OK
        // disabled.
        Assert.Single(viewModel.GetErrors(nameof(viewModel.RampRate)));

        viewModel.RampRate = Field.Tesla(0.01);
        Assert.True(viewModel.OkCommand.CanExecute());
        // 5.1 T is just over the 5 T maximum, so OK is disabled again even with a ramp rate set.
        viewModel.Setpoint = Field.Tesla(5.1);
        Assert.False(viewModel.OkCommand.CanExecute());

        viewModel.CancelCommand.Execute();
        Assert.False(viewModel.DialogResult);
    }
}
