/*
 * Settings for the temperature controller driver. The constructor names the device and its logger
 * and sets the expected instrument signature. It then builds four communication interfaces with
 * fixed defaults and locked termination and serial options, and fills in the finish, settling and
 * simulator defaults. Copy and Equals carry and compare every property declared here on top of the
 * base members. ShowProperties opens the settings view that the module registers, passing it a
 * given settings object. Validation goes through a validator held in a field.
 */
using System.Linq;
using System.Runtime.Serialization;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Ioc;
using Prism.Regions;
using FluentValidation.Results;
using PrisaDex.MercuryItc;

namespace PrisaDex
{
    /// <summary />
    public sealed class MercuryItcSettings : DeviceSettings
    {
        private const string MercuryItcHelpContext = "MercuryItc.html";

        /// <summary>
        /// Validate returns null while this field is unset.
        /// </summary>
        private readonly MercuryItcSettingsValidator validator;

        /// <summary />
        public MercuryItcSettings()
        {
            validator = new MercuryItcSettingsValidator();
            Name = "MercuryItc";
            CommunicationLoggerName = "MercuryItcCommunicationLogger";
            InstrumentSignature = "CALDETIA:MERCURY ITC";

            InitializeCommunicationsInterfaces();
            InitializeDefaultSettings();
        }

        /// <summary />
        public override string HelpTarget =>
            "CaldeTiaDriverModule";

        /// <summary />
        public override string HelpContext =>
            MercuryItcHelpContext;

        /// <summary />
        [DataMember]
        public bool ApplyGoToTemperatureAtFinish { get; set; }
        
        /// <summary />
        [DataMember]
        public bool TurnOffHeatersAtFinish { get; set; }

        /// <summary />
        [DataMember]
        public Temperature TargetTemperatureAtFinish { get; set; }

        /// <summary />
        [DataMember]
        public string DefaultTemperatureSensor { get; set; }

        /// <summary />
        [DataMember]
        public double SettleBandInDegrees { get; set; }

        /// <summary />
        [DataMember]
        public double MinimumAssertionTimeInSeconds { get; set; }

        /// <summary />
        [DataMember]
        public double SettleTimeoutInSeconds { get; set; }

        /// <summary />
        [DataMember]
        public double SimulatorInitialTemperature { get; set; }
        
        /// <summary />
        [DataMember]
        public bool ShowHeaterMonitors { get; set; }
        
        /// <summary />
        public override DeviceSettings Copy()
        {
            // The cast throws InvalidCastException unless base.Copy returns a MercuryItcSettings;
            // a property added to this class must also be copied here and compared in Equals.
            MercuryItcSettings copy = (MercuryItcSettings)base.Copy();
            copy.DefaultTemperatureSensor = DefaultTemperatureSensor;
            copy.SettleBandInDegrees = SettleBandInDegrees;
            copy.MinimumAssertionTimeInSeconds = MinimumAssertionTimeInSeconds;
            copy.SettleTimeoutInSeconds = SettleTimeoutInSeconds;
            copy.SimulatorInitialTemperature = SimulatorInitialTemperature;
            copy.ShowHeaterMonitors = ShowHeaterMonitors;
            copy.ApplyGoToTemperatureAtFinish = ApplyGoToTemperatureAtFinish;
            copy.TargetTemperatureAtFinish = TargetTemperatureAtFinish;
            copy.TurnOffHeatersAtFinish = TurnOffHeatersAtFinish;

            return copy;
        }

        /// <summary />
        public override bool Equals(object other)
        {
            // False for null and for any other settings type.
            if (!(other is MercuryItcSettings settings))
            {
                return false;
            }

            // Doubles are compared through MathHelper.AreEqual instead of ==, and the base members
            // must match as well.
            return base.Equals(other) &&
                   DefaultTemperatureSensor == settings.DefaultTemperatureSensor &&
                   ShowHeaterMonitors == settings.ShowHeaterMonitors &&
                   MathHelper.AreEqual(SettleBandInDegrees, settings.SettleBandInDegrees) &&
                   MathHelper.AreEqual(MinimumAssertionTimeInSeconds, settings.MinimumAssertionTimeInSeconds) &&
                   MathHelper.AreEqual(SettleTimeoutInSeconds, settings.SettleTimeoutInSeconds) &&
                   MathHelper.AreEqual(SimulatorInitialTemperature, settings.SimulatorInitialTemperature) &&
                   ApplyGoToTemperatureAtFinish == settings.ApplyGoToTemperatureAtFinish &&
                   TargetTemperatureAtFinish.Equals(settings.TargetTemperatureAtFinish) &&
                   TurnOffHeatersAtFinish == settings.TurnOffHeatersAtFinish;
        }

        /// <summary />
        public override int GetHashCode()
        {
            // Uses only the base hash; settings equal here are also equal under base.Equals, so
            // they hash alike provided the base pair is consistent.
            return base.GetHashCode();
        }

        /// <summary />
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            // Resolved from the global ContainerLocator on each call.
            ILoggerFacade logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("Show settings for MercuryItc driver", Category.Info, Priority.None);
            NavigationParameters parameters = new()
            {
                { "DeviceSettings", deviceSettings }
            };

            // The view name matches the one registered in CaldeTiaModule.RegisterTypes. The view
            // receives the settings passed in, not necessarily this instance, under the key
            // DeviceSettings.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "MercuryItcSettingsView",
                NavigationUtility.Callback, parameters);
        }

        /// <summary />
        protected override DeviceSettings CreateNewSettings()
        {
            // Returns an instance carrying only the constructor defaults.
            return new MercuryItcSettings();
        }

        /// <summary />
        protected override ValidationResult Validate()
        {
            return validator?.Validate(this);
        }

        private void InitializeCommunicationsInterfaces()
        {
            // Port 7777 with a 15 s timeout; the 1024-character query limit matches the longest
            // command MercuryScpiCommunicator accepts.
            TcpipSocketSettings standardTcpipSocketSettings = new()
            {
                Port = 7777,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableTerminationSettingsChanges = true,
                TimeoutInMilliseconds = 15000,
                MaximumQueryStringLength = 1024
            };

            // Serial port ASRL3 at 115200 baud, with a 15 s timeout and 5 ms recovery time.
            SerialSettings standardSerialSettings = new()
            {
                Port = "ASRL3",
                BaudRate = 115200,
                TimeoutInMilliseconds = 15000,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableSerialSettingsChanges = true,
                RecoveryTimeInMilliseconds = 5,
                MaximumQueryStringLength = 1024
            };

            // The native variants are built from the standard settings objects created above.
            NativeSerialSettings nativeSerialSettings = new(standardSerialSettings);
            NativeTcpipSocketSettings nativeTcpipSettings = new(standardTcpipSocketSettings);

            // Insertion order matters: the first entry, the native serial interface, becomes
            // CurrentInterface below.
            SupportedInterfaces.Add(nativeSerialSettings);
            SupportedInterfaces.Add(nativeTcpipSettings);
            SupportedInterfaces.Add(standardSerialSettings);
            SupportedInterfaces.Add(standardTcpipSocketSettings);

            CurrentInterface = SupportedInterfaces.First().Name;
            UpdateInterfaceSettingsPermissions();

            #region Support functions

            // Applies the locks to every supported interface by type, covering the native variants
            // whose flags are not set in the initializers above.
            void UpdateInterfaceSettingsPermissions()
            {
                foreach (InterfaceSettings interfaceSetting in SupportedInterfaces)
                {
                    if (interfaceSetting is RealInterfaceSettings realInterface)
                    {
                        realInterface.DisableTerminationSettingsChanges = true;
                    }

                    if (interfaceSetting is SerialSettings serialSetting)
                    {
                        serialSetting.DisableSerialSettingsChanges = true;
                    }

                    if (interfaceSetting is NativeSerialSettings nativeSerial)
                    {
                        nativeSerial.DisableSerialSettingsChanges = true;
                    }
                }
            }

            #endregion
        }

        private void InitializeDefaultSettings()
        {
            ApplyGoToTemperatureAtFinish = false;
            TurnOffHeatersAtFinish = false;
            // The finish target is 290 K, while the simulator start is stored as a plain number
            // with no unit.
            TargetTemperatureAtFinish = Temperature.Kelvin(290d);
            SimulatorInitialTemperature = 290d;
            // Defaults: a 0.01-degree settle band, a 3 s minimum assertion time and an 1800 s (30
            // minute) settle timeout.
            SettleBandInDegrees = .01d;
            MinimumAssertionTimeInSeconds = 3;
            SettleTimeoutInSeconds = 1800;
            DefaultTemperatureSensor = "MB1.T1";
            ShowHeaterMonitors = false;
        }
    }
}
