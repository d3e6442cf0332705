/*
 * Simulates a heater output in which each write to HeaterPercent recomputes HeaterPower as that
 * fraction of MaximumPower. MaximumPower is parsed once, in the constructor, from the first PMAX
 * value in the device description, and is null when that value does not parse as a double. A null
 * maximum makes every computed power zero.
 */
using PrisaDex.Shared;

namespace PrisaDex.MercuryItc
{
    public class MercuryHeaterSimulator : MercuryItcDeviceSimulator
    {
        private double heaterPercent;

        public MercuryHeaterSimulator(string device, string description, MercuryItcSettings settings, int timerIntervalInMilliseconds) : base(device, description, settings, timerIntervalInMilliseconds)
        {
            SetProperties();
        }

        // Heater percent ranges from -1 to +1.
        public double HeaterPercent
        {
            get => heaterPercent;
            set
            {
                heaterPercent = value;
                UpdateHeaterPower();
            }
        }

        public double HeaterPower { get; private set; }

        public double? MaximumPower { get; private set; }


        public override void InitializeSimulatorValues()
        {
            HeaterPercent = 0;
        }

        private void SetProperties()
        {
            if (double.TryParse(MercuryScpiHelper.GetPropertyValue(Description, "PMAX", 1), out double maximumPower ))
            {
                MaximumPower = maximumPower;
            }
            else
            {
                MaximumPower = null;
            }
        }

        private void UpdateHeaterPower()
        {
            if (MaximumPower != null )
            {
                // The percent is a fraction rather than 0–100. With a maximum of 80, a
                // HeaterPercent of 0.5 gives 40 and -0.25 gives -20.
                HeaterPower = HeaterPercent * (double)MaximumPower;
            }
            else
            {
                HeaterPower = 0;
            }
        }
    }
}
