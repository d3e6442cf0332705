/*
 * Simulates a temperature sensor, and a control loop when a heater simulator is supplied.
 * StartGoToTemperature sets a target in device units and a ramp rate capped at 20 per minute. Each
 * RefreshDeviceSimulation call then moves ActualTemperature one timer interval's worth of ramp
 * toward the target, snaps to the target when within one step, keeps it at or above the 30 K base,
 * and adjusts the shared heater's percent. Each read of Temperature adds small random noise to
 * ActualTemperature. Units are read once from the description in the constructor.
 */
using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.Shared;

namespace PrisaDex.MercuryItc
{
    public class MercuryItcSensorSimulator : MercuryItcDeviceSimulator
    {
        private Temperature setPoint;
        public const double MaxTemperatureInKelvin = 675;
        public const double MaxRampRateInDegreesPerMinute = 20;
        public const double BaseTemperatureInKelvin = 30;
        public const double BaseHeaterOutput = 0.08;
        public const double HeaterIncrement= 0.023;

        public MercuryItcSensorSimulator(string device, string description, MercuryItcSettings settings, int timerIntervalInMilliseconds, MercuryHeaterSimulator associatedHeater = null)
            : base(device, description, settings, timerIntervalInMilliseconds)
        {
            AssociatedHeater = associatedHeater;
            PopulateValues();
        }

        public MercuryHeaterSimulator AssociatedHeater { get; }

        /// <summary>
        /// Only sensors built with a heater count as loops. For sensors without one, reading
        /// HeaterPercent throws and writing it does nothing.
        /// </summary>
        public bool IsLoop => AssociatedHeater != null;

        public PrisaDex.MLInfrastructure.Enums.TemperatureUnits Units { get; set; }
        public bool IsActivelyControlling { get; set; }

        public Temperature SetPoint
        {
            get => setPoint;
            // The setpoint is always stored in the sensor's own units. For example, a Kelvin value
            // is converted when the device reports Centigrade.
            set => setPoint = ConvertToDeviceUnits(value);
        }

        public double RampRateInDegreesPerMinute { get; set; }

        /// <summary>
        /// The noise is new on every read, so two reads in a row can differ even while
        /// ActualTemperature stays the same.
        /// </summary>
        public Temperature Temperature => AddRandomTemperatureNoise(ActualTemperature); 

        public double ActualTemperature { get; set; }

        public double HeaterPercent
        {
            get => AssociatedHeater.HeaterPercent;
            set
            {
                if (IsLoop)
                {
                    AssociatedHeater.HeaterPercent = value;
                }
            }
        }

        public void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute = MaxRampRateInDegreesPerMinute)
        {
            IsActivelyControlling = true;
            SetPoint = temperature;
            // Rates above the maximum are clamped, so asking for 50 gives 20, while 5 stays 5.
            RampRateInDegreesPerMinute = Math.Min(rampRateInDegreesPerMinute, MaxRampRateInDegreesPerMinute);
        }

        public override void InitializeSimulatorValues()
        {
            IsActivelyControlling = false;
            SetPoint = new Temperature(0, Units);
            RampRateInDegreesPerMinute = MaxRampRateInDegreesPerMinute;
            // The starting temperature comes from the settings and is used as a value in device
            // units.
            ActualTemperature = Settings.SimulatorInitialTemperature;
            HeaterPercent = 0;
        }

        public override void RefreshDeviceSimulation()
        {
            // This relies on SetPoint having a value. InitializeSimulatorValues sets it to 0 in
            // device units.
            var targetTemperature = SetPoint.Value!.Value;
            // A 20 per minute ramp with a 1000 ms timer gives 20 × 1000 / 60000, about 0.333 per
            // iteration.
            var rampDegreesPerIteration = RampRateInDegreesPerMinute * ( TimerIntervalInMilliseconds / 60000.0 );
            var currentTemperature = ActualTemperature;

            if (IsActivelyControlling)
            {
                // Check if current temperature is close to target temperature, and constrain it.
                if (Math.Abs(currentTemperature - targetTemperature) <= rampDegreesPerIteration)
                {
                    // Returning here skips the heater adjustment below, so the heater percent
                    // keeps its last value while the temperature sits on the target.
                    ActualTemperature = targetTemperature;
                    return;
                }

                //Find out which direction the temperature needs to go
                var needsHeating = currentTemperature < targetTemperature;

                var temperaturePerIteration = needsHeating ? rampDegreesPerIteration : -rampDegreesPerIteration;

                var nextPossibleTemperature = currentTemperature + temperaturePerIteration;

                // Automatically stop at base temperature, if at the minimum. Otherwise set to the calculated next step value.
                var basetemperature = Temperature.Kelvin(BaseTemperatureInKelvin).ConvertTo(Units);
                // The floor is 30 K converted to device units, which is about -243.15 in
                // Centigrade. Any step that would go below the floor lands exactly on it.
                ActualTemperature = nextPossibleTemperature >= basetemperature.Value!.Value
                    ? nextPossibleTemperature
                    : basetemperature.Value!.Value;

                // Adjust the heater percent up or down if the heater is not within allowed range
                var directionMultiplier = needsHeating ? 1 : -1;
                // Only the size of the drive is adjusted below; directionMultiplier then applies
                // the sign of travel.
                var currentHeaterPercent = Math.Abs(HeaterPercent);

                // This uses the temperature from before the step. It can only be reached when the
                // step is smaller than 0.1, because any closer temperature already snapped to the
                // target above.
                if ( Math.Abs(currentTemperature - targetTemperature) < 0.1)
                {
                    // A target below 20 gives a holding output of -0.08 plus noise; for example,
                    // 10 gives about -0.08 and 300 gives about +0.08.
                    directionMultiplier = targetTemperature < MaxRampRateInDegreesPerMinute ? -1 : 1;
                    HeaterPercent = directionMultiplier * BaseHeaterOutput + (RandomNumber - 0.5) * 0.006;
                }
                else if (currentHeaterPercent > 0.16 && Math.Abs(currentTemperature - targetTemperature) < MaxRampRateInDegreesPerMinute * rampDegreesPerIteration &&
                         currentHeaterPercent > HeaterIncrement)
                {
                    // When the temperature is within 20 steps of the target and the drive is above
                    // 0.16, the drive backs off by 0.023. For example, 0.30 while heating becomes
                    // 0.277.
                    HeaterPercent = (currentHeaterPercent - HeaterIncrement) * directionMultiplier;
                }
                else
                {
                    // Otherwise the drive grows by 0.023 each iteration in the direction of
                    // travel. For example, 0.10 while cooling becomes -0.123.
                    HeaterPercent = (currentHeaterPercent + HeaterIncrement) * directionMultiplier;
                }

                // Avoid issues if adjustment calculation went out of range.
                if (HeaterPercent is > 1 or < -1)
                {
                    // An out-of-range drive is clamped to full output in the direction of travel.
                    // For example, 0.99 + 0.023 = 1.013 becomes 1.
                    HeaterPercent = 1 * directionMultiplier;
                }
            }
            else
            {
                // While the sensor is not controlling, the heater is held at zero and the
                // temperature does not change.
                HeaterPercent = 0;
            }
        }

        private Temperature AddRandomTemperatureNoise(double temperatureValue, double factor = 12)
        {
            lock (RandomLock)
            {
                //Random value is between -.006 and +0.006 in the device units.
                var randomValue = (RandomGenerator.NextDouble() - 0.5) * factor / 1000;
                // With the default factor of 12, the noise falls between -0.006 and +0.006.
                return new Temperature(temperatureValue + randomValue, Units);
            }
        }

        private Temperature ConvertToDeviceUnits( Temperature temperature )
        {
            switch (Units)
            {
                case PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Kelvin:
                    return temperature.ConvertTo(PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Kelvin);
                case PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Centigrade:
                    return temperature.ConvertTo(PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Centigrade);
                default:
                    // Units other than Kelvin or Centigrade cannot be stored and throw here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void PopulateValues()
        {
            // The 'TEMP[1]' command will always return Kelvin.
            // So, we must use the 'TEMP[2]' command to find out what units the system is actually using.
            var unitString = MercuryScpiHelper.GetPropertyValue(Description, "TEMP", 2);
            // The units are resolved from the second TEMP value in the description.
            Units = MercuryScpiHelper.ResolveTemperature(unitString).Units;
        }
    }
}
