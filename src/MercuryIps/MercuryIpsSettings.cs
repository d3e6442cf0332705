/*
 * Holds the iPS driver settings: the persistent-switch flag, the optional go-to-field-at-finish
 * step, and the communication interfaces offered for the instrument. The constructor registers
 * four interfaces and applies defaults, while Copy, Equals and Validate extend the base behavior
 * with the three extra values. ShowProperties hands a settings instance to the settings view
 * through Prism navigation.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Common;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.MercuryIps;

/// <summary>
/// Encapsulates device-specific settings.
/// </summary>
[DataContract(Namespace = "")]
public sealed class MercuryIpsSettings : DeviceSettings
{
	private const string MercuryIpsHelpContext = "MercuryIps.html";

	/// <summary>
	/// Created on the first Validate call and kept for later calls.
	/// </summary>
	private MercuryIpsSettingsValidator? validator;

	public override string HelpTarget => "CaldeTiaDriverModule";

	public override string HelpContext => "MercuryIps.html";

	[DataMember]
	public bool UsePersistentSwitch { get; set; }

	[DataMember]
	public bool ApplyGoToFieldAtFinish { get; set; }

	[DataMember]
	public double? FieldAtFinishInTesla { get; set; }

	public MercuryIpsSettings()
	{
		base.Name = "MercuryIps";
		base.CommunicationLoggerName = "MercuryIpsCommunicationLogger";
		base.InstrumentSignature = "IDN:CALDETIA:MERCURY IPS:";
		// Both local functions run from the constructor, so every new instance, including ones
		// from CreateNewSettings, starts with the same interfaces and defaults.
		InitializeCommunicationsInterfaces();
		InitializeDefaultSettings();
		void InitializeCommunicationsInterfaces()
		{
			// Network access uses port 7020 with a 15 second timeout, and the termination settings
			// are locked against changes.
			TcpipSocketSettings item = new TcpipSocketSettings
			{
				Port = 7020,
				CommunicationLoggerName = base.CommunicationLoggerName,
				DisableTerminationSettingsChanges = true,
				TimeoutInMilliseconds = 15000,
				MaximumQueryStringLength = 1024,
				TerminationCharacter = 16
			};
			SerialSettings serialSettings = new SerialSettings
			{
				Port = "ASRL3",
				BaudRate = 115200,
				TimeoutInMilliseconds = 15000,
				CommunicationLoggerName = base.CommunicationLoggerName,
				DisableSerialSettingsChanges = true,
				RecoveryTimeInMilliseconds = 5,
				MaximumQueryStringLength = 1024,
				TerminationCharacter = 16
			};
			// The native variants are built from the serial and TCP/IP settings objects above.
			NativeSerialSettings item2 = new NativeSerialSettings(serialSettings);
			NativeTcpipSocketSettings item3 = new NativeTcpipSocketSettings(item);
			base.SupportedInterfaces.Add(item2);
			base.SupportedInterfaces.Add(item3);
			base.SupportedInterfaces.Add(serialSettings);
			base.SupportedInterfaces.Add(item);
			// The native serial entry is added first, so it becomes the default current interface.
			base.CurrentInterface = base.SupportedInterfaces.First().Name;
		}
		void InitializeDefaultSettings()
		{
			UsePersistentSwitch = true;
			ApplyGoToFieldAtFinish = false;
			// The finish field defaults to 0 T, but it is only applied when ApplyGoToFieldAtFinish
			// is turned on.
			FieldAtFinishInTesla = 0.0;
		}
	}

	public override DeviceSettings Copy()
	{
		// The cast requires base.Copy to return a MercuryIpsSettings; the three driver values are
		// then copied onto it.
		MercuryIpsSettings obj = (MercuryIpsSettings)base.Copy();
		obj.UsePersistentSwitch = UsePersistentSwitch;
		obj.ApplyGoToFieldAtFinish = ApplyGoToFieldAtFinish;
		obj.FieldAtFinishInTesla = FieldAtFinishInTesla;
		return obj;
	}

	public override bool Equals(object? other)
	{
		// Anything that is not a MercuryIpsSettings, or that differs in its base settings, is
		// unequal; the finish field is compared last through MathHelper.AreEqual.
		if (!((other as MercuryIpsSettings) != null && base.Equals(other)))
		{
			return false;
		}
		if (UsePersistentSwitch == ((MercuryIpsSettings)other).UsePersistentSwitch && ApplyGoToFieldAtFinish == ((MercuryIpsSettings)other).ApplyGoToFieldAtFinish)
		{
			return MathHelper.AreEqual(FieldAtFinishInTesla, ((MercuryIpsSettings)other).FieldAtFinishInTesla);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode() & Name.GetHashCode();
	}

	/// <summary>
	/// Navigates to the device-specific settings view.
	/// </summary>
	/// <param name="regionManager">To manage Prism regions.</param>
	/// <param name="deviceSettings">Settings to pass into the view's view model.</param>
	public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
	{
		ILoggerFacade loggerFacade = ContainerLocator.Container.Resolve<ILoggerFacade>();
		loggerFacade.Log("Show settings for MercuryIps driver", Category.Debug, Priority.None);
		NavigationParameters navigationParameters = new NavigationParameters();
		((ParametersBase)navigationParameters).Add("DeviceSettings", (object?)deviceSettings);
		NavigationParameters parameters = navigationParameters;
		regionManager.RequestNavigate("DeviceSettingsTabRegion", "MercuryIpsSettingsView", NavigationUtility.Callback, parameters);
	}

	protected override DeviceSettings CreateNewSettings()
	{
		return new MercuryIpsSettings();
	}

	protected override ValidationResult Validate()
	{
		if (validator == null)
		{
			validator = new MercuryIpsSettingsValidator();
		}
		return validator.Validate(this);
	}
}
