/*
 * Settings-tab view model whose bindable properties read and write through to the
 * MercuryItcSettings model held by the base class. Each setter returns early when the value is
 * unchanged and raises change notification after writing. All setters except the two finish-action
 * flags also run the model's validation before notifying. Navigation to the tab is logged before
 * and after the base handler runs.
 */
using Prism.Events;
using Prism.Ioc;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Settings;
using Prism.Regions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;

namespace PrisaDex.MercuryItc;

public class MercuryItcSettingsViewModel : DeviceSettingsTabViewModelBase
{
    #region Construct and Destruct

    /// <summary>
    /// Construct a <see cref="MercuryItcSettingsViewModel"/>
    /// </summary>
    /// <param name="eventAggregator">Reference to <see cref="IEventAggregator"/></param>
    /// <param name="globalExecutionService">Reference to <see cref="IGlobalExecutionService"/></param>
    public MercuryItcSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        : base(eventAggregator, globalExecutionService)
    {
        Title = "CaldeTia Mercury iTC Settings";
        // The base class holds this object as Model, and MercuryItcSettings casts it back, so
        // Model must stay a MercuryItcSettings or every property here throws InvalidCastException.
        Model = new MercuryItcSettings();
    }

    #endregion Construct and Destruct

    #region Properties

    /// <summary>
    /// This flag and TurnOffHeatersAtFinish write through without calling ValidateModel, unlike the
    /// other setters.
    /// </summary>
    public bool ApplyGoToTemperatureAtFinish
    {
        get => MercuryItcSettings.ApplyGoToTemperatureAtFinish;
        set
        {
            if (MercuryItcSettings.ApplyGoToTemperatureAtFinish == value)
            {
                return;
            }

            MercuryItcSettings.ApplyGoToTemperatureAtFinish = value;
            RaisePropertyChanged();
        }
    }

    public bool TurnOffHeatersAtFinish
    {
        get => MercuryItcSettings.TurnOffHeatersAtFinish;
        set
        {
            if (MercuryItcSettings.TurnOffHeatersAtFinish == value)
            {
                return;
            }

            MercuryItcSettings.TurnOffHeatersAtFinish = value;
            RaisePropertyChanged();
        }
    }

    public Temperature TargetTemperatureAtFinish
    {
        get => MercuryItcSettings.TargetTemperatureAtFinish;
        set
        {
            // Uses Temperature.Equals rather than ==, so "unchanged" means equal under that type's
            // Equals.
            if (MercuryItcSettings.TargetTemperatureAtFinish.Equals(value))
            {
                return;
            }

            MercuryItcSettings.TargetTemperatureAtFinish = value;
            // Validation runs before RaisePropertyChanged, so the model's errors are updated
            // before bound controls read the new value.
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    public string DefaultTemperatureSensor
    {
        get => MercuryItcSettings.DefaultTemperatureSensor;
        set
        {
            if (MercuryItcSettings.DefaultTemperatureSensor == value)
            {
                return;
            }

            MercuryItcSettings.DefaultTemperatureSensor = value;
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    public bool ShowHeaterMonitors
    {
        get => MercuryItcSettings.ShowHeaterMonitors;
        set
        {
            if (MercuryItcSettings.ShowHeaterMonitors == value)
            {
                return;
            }

            MercuryItcSettings.ShowHeaterMonitors = value;
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double SettleBandInDegrees
    {
        get => MercuryItcSettings.SettleBandInDegrees;
        set
        {
            // Compares doubles with MathHelper.AreEqual instead of ==, so the update is skipped
            // whenever that helper treats the values as equal.
            if (MathHelper.AreEqual(MercuryItcSettings.SettleBandInDegrees, value))
            {
                return;
            }

            MercuryItcSettings.SettleBandInDegrees = value;
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double MinimumAssertionTimeInSeconds
    {
        get => MercuryItcSettings.MinimumAssertionTimeInSeconds;
        set
        {
            if (MathHelper.AreEqual(MercuryItcSettings.MinimumAssertionTimeInSeconds, value))
            {
                return;
            }

            MercuryItcSettings.MinimumAssertionTimeInSeconds = value;
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double SettleTimeoutInSeconds
    {
        get => MercuryItcSettings.SettleTimeoutInSeconds;
        set
        {
            if (MathHelper.AreEqual(MercuryItcSettings.SettleTimeoutInSeconds, value))
            {
                return;
            }

            MercuryItcSettings.SettleTimeoutInSeconds = value;
            ValidateModel();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Typed view of the base class's Model, used by every property getter and setter above.
    /// </summary>
    private MercuryItcSettings MercuryItcSettings => (MercuryItcSettings)Model;

    #endregion Properties

    #region Public Methods and Operators

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
      // Resolves the logger from the global container on each navigation and logs before and after
      // the base handler, so the log brackets its work.
      var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
      logger.Log("MercuryITCSettingsViewModel.OnNavigatedTo()");
      base.OnNavigatedTo(navigationContext);
      logger.Log("Finished navigating to MercuryITCSettingsViewModel");
    }

    #endregion Public Methods and Operators

    #region Methods

    /// <summary>
    /// Forwards to Model.ValidateModel, the single validation entry point that the setters use.
    /// </summary>
    private void ValidateModel()
    {
        Model.ValidateModel();
    }
    #endregion Private Methods and Operators
}
