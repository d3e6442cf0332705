/*
 * Registers two drivers with the platform's driver registry and their settings views for
 * navigation. OnInitialized keeps the container provider in a field and resolves the registry. For
 * each driver it builds a prototype through the driver's factory with null settings, then
 * registers the prototype together with that factory. It then finds the new registry entry by
 * driver name and sets its category. The factory methods read the stored container, so they work
 * only after OnInitialized has assigned it.
 */
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MercuryIps;
using PrisaDex.MercuryItc;
using Prism.Ioc;
using Prism.Modularity;

namespace PrisaDex
{
    /// <summary>
    /// CaldeTia Module
    /// </summary>
    public partial class CaldeTiaModule : IModule
    {
        /// <summary>
        /// Help target
        /// </summary>
        public const string HelpTarget = "CaldeTiaDriverModule";

        /// <summary>
        /// Assigned in OnInitialized; until then the factory methods would call Resolve on null.
        /// </summary>
        private IContainerProvider container;

        /// <summary>
        /// Registers the settings views for navigation under the names that the settings ask for.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<MercuryItcSettingsView>("MercuryItcSettingsView");
            containerRegistry.RegisterForNavigation<MercuryIpsSettingsView>("MercuryIpsSettingsView");
        }

        /// <summary />
        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;
            IDriverRegistry registry = containerProvider.Resolve<IDriverRegistry>();

            RegisterMercuryItcDriver();
            RegisterMercuryIpsDriver();

            #region Support functions

            void RegisterMercuryItcDriver()
            {
                MercuryItcDriver controllerDriver = MercuryItcDriverFactory(null);
                registry.Register(controllerDriver, MercuryItcDriverFactory, null);

                // First throws InvalidOperationException if Register added no entry whose name
                // matches the prototype's DriverName.
                DriverInfo driverInfo = registry.Drivers.First(di => di.DriverName == controllerDriver.DriverName);
                driverInfo.DriverCategory = DriverCategory.ProcessControl;
            }

            void RegisterMercuryIpsDriver()
            {
                MercuryIpsDriver ipsDriver = MercuryIpsDriverFactory(null);
                registry.Register(ipsDriver, MercuryIpsDriverFactory, null);

                DriverInfo driverInfo = registry.Drivers.First(di => di.DriverName == ipsDriver.DriverName);
                driverInfo.DriverCategory = DriverCategory.Magnet;
            }

            #endregion
        }

        /// <summary>
        /// Resolves a driver from the container and attaches the given settings, which are null for
        /// the prototype built during registration.
        /// </summary>
        private MercuryItcDriver MercuryItcDriverFactory(DeviceSettings settings)
        {
            MercuryItcDriver driver = container.Resolve<MercuryItcDriver>();
            driver.Settings = settings;

            return driver;
        }

        private MercuryIpsDriver MercuryIpsDriverFactory(DeviceSettings settings)
        {
            MercuryIpsDriver driver = container.Resolve<MercuryIpsDriver>();
            driver.Settings = settings;

            return driver;
        }
    }
}
