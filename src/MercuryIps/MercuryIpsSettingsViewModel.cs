/*
 * Edits a MercuryIpsSettings instance on the iPS settings tab. Its properties read and write the
 * model directly and revalidate it after each change. The finish field is stored in tesla but
 * shown in the user's preferred field units, and preference changes refresh the affected bindings.
 */
using System.ComponentModel;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.MercuryIps;

public class MercuryIpsSettingsViewModel : DeviceSettingsTabViewModelBase
{
	private readonly IUserPreferences userPreferences;

	public MercuryIpsSettings IpsSettings => (MercuryIpsSettings)base.Model;

	public bool ApplyGoToFieldAtFinish
	{
		get
		{
			return MercuryIpsSettings.ApplyGoToFieldAtFinish;
		}
		set
		{
			// The model changes only when the flag differs; both this property and the checkbox
			// toggle are raised because the toggle reads the same flag.
			if (MercuryIpsSettings.ApplyGoToFieldAtFinish != value)
			{
				MercuryIpsSettings.ApplyGoToFieldAtFinish = value;
				((ModelBase)MercuryIpsSettings).ValidateModel();
				RaisePropertyChanged("ApplyGoToFieldAtFinish");
				RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
			}
		}
	}

	public Field FieldAtFinishInTesla
	{
		get
		{
			// A stored tesla value is returned converted to the preferred unit, and writes convert
			// back to tesla before storing.
			return Field.Tesla(MercuryIpsSettings.FieldAtFinishInTesla).ConvertTo(userPreferences.PreferredFieldUnits);
		}
		set
		{
			// The setter has no change check, so every write revalidates the model and raises a
			// notification.
			MercuryIpsSettings.FieldAtFinishInTesla = value.ConvertTo(FieldUnits.Tesla).Value;
			((ModelBase)MercuryIpsSettings).ValidateModel();
			RaisePropertyChanged("FieldAtFinishInTesla");
		}
	}

	public bool? ToggleFinishOperationsApplyIsChecked
	{
		get
		{
			if (ApplyGoToFieldAtFinish)
			{
				return true;
			}
			if (!ApplyGoToFieldAtFinish)
			{
				return false;
			}
			return null;
		}
		set
		{
			// A null or false check state both turn the step off.
			bool applyGoToFieldAtFinish = value == true;
			ApplyGoToFieldAtFinish = applyGoToFieldAtFinish;
			RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
		}
	}

	public int PreferredFieldDigits => userPreferences.PreferredFieldDigits;

	private MercuryIpsSettings MercuryIpsSettings => (MercuryIpsSettings)base.Model;

	public MercuryIpsSettingsViewModel(IUserPreferences userPreferences, IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
		: base(eventAggregator, globalExecutionService)
	{
		this.userPreferences = userPreferences;
		// Registered through a weak handler so the view model responds to unit and digit
		// preference changes.
		this.userPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);
		base.Title = "iPS Settings";
		// Starts with a default settings instance as its model.
		base.Model = new MercuryIpsSettings();
	}

	public override void OnNavigatedTo(NavigationContext navigationContext)
	{
		ILoggerFacade loggerFacade = ContainerLocator.Container.Resolve<ILoggerFacade>();
		loggerFacade.Log("MercuryITCSettingsViewModel.OnNavigatedTo()", Category.Debug);
		base.OnNavigatedTo(navigationContext);
		loggerFacade.Log("Finished navigating to MercuryITCSettingsViewModel", Category.Debug);
	}

	private void UserPreferences_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName.Equals("PreferredFieldUnits"))
		{
			RaisePropertyChanged("FieldAtFinishInTesla");
		}
		if (e.PropertyName.Equals("PreferredFieldDigits"))
		{
			RaisePropertyChanged("PreferredFieldDigits");
		}
	}
}
