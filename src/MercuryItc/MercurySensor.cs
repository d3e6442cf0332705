/*
 * Describes one temperature sensor built from its description string. Type, heater nickname, sweep
 * mode, ramp enable and units are parsed once in the constructor, and the control-loop flag is
 * derived from those values. The initial control state is Controlling for a loop and NotConnected
 * otherwise. The data channels are set from outside.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Shared;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MercuryItc
{
    public class MercurySensor : MercuryDevice
    {
        public MercurySensor(string device, string description) : base(device, description)
        {
            PopulateValues();

            // IsControlLoop must be set by PopulateValues before this line runs, so this call
            // order in the constructor is required.
            ControlState = IsControlLoop ? TemperatureControlState.Controlling : TemperatureControlState.NotConnected;
        }

        public string Type { get; private set; }
        public string HeaterNickname { get; private set; }
        public string SweepMode { get; private set; }
        public bool RampModeEnabled { get; private set; }
        public bool IsControlLoop { get; private set; }
        /// <summary>
        /// This casts the channel's current value directly. A value that is not a Temperature
        /// throws an InvalidCastException, and a null value returns null.
        /// </summary>
        public PrisaDex.MLInfrastructure.Temperature LastTemperature => (Temperature)TemperatureDataChannel.Value;
        public PrisaDex.MLInfrastructure.Temperature LastSetpoint => (Temperature)SetPointDataChannel.Value;
        public TemperatureControlState ControlState { get; set; }
        public TemperatureUnits Units { get; private set; }
        public int SettleTimeoutIterationCount { get; set; }
        public int MinimumAssertionTimeIterationCount { get; set; }


        public DataChannel TemperatureDataChannel { get; set; }
        public DataChannel SetPointDataChannel { get; set; }
        public DataChannel ControlStateDataChannel { get; set; }
        public DataChannel HeaterPercentDataChannel { get; set; }

        private void PopulateValues()
        {
            Type = MercuryScpiHelper.GetPropertyValue(Description, "TYPE", 2);
            HeaterNickname = MercuryScpiHelper.GetPropertyValue(Description, "HTR", 1);
            SweepMode = MercuryScpiHelper.GetPropertyValue(Description, "SWMD", 1);
            RampModeEnabled = MercuryScpiHelper.GetPropertyValue(Description, "RENA", 1) == "ON";
            // A loop needs a named heater other than "None" together with sweep mode "FIX". For
            // example, HTR "None", or any SWMD other than "FIX", gives false.
            IsControlLoop = !string.IsNullOrEmpty(HeaterNickname) && HeaterNickname != "None" && SweepMode == "FIX";

            var unitString = MercuryScpiHelper.GetPropertyValue(Description, "TEMP", 1);
            // An empty or missing first TEMP value defaults the units to Kelvin; otherwise the
            // units are resolved from that value.
            Units = string.IsNullOrEmpty(unitString) ? TemperatureUnits.Kelvin : MercuryScpiHelper.ResolveTemperature(unitString).Units;
        }
    }
}
