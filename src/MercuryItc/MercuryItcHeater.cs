/*
 * Describes one heater device. Its resistance and maximum power are kept as raw strings, taken
 * from the first RES and PMAX values in its description. Its two data channels are set from
 * outside and are read by the heater monitor view model.
 */
using PrisaDex.Shared;
using MCSPlatformCommon.DataFeed;

namespace PrisaDex.MercuryItc
{
    public class MercuryItcHeater : MercuryDevice
    {
        public MercuryItcHeater(string device, string description) : base(device, description)
        {
            PopulateValues();
        }

        public string ResistanceInOhms { get; private set; }

        public string MaxPowerInWatts { get; private set; }

        public DataChannel HeaterPowerDataChannel { get; set; }

        public DataChannel HeaterPercentDataChannel { get; set; }

        private void PopulateValues()
        {
            ResistanceInOhms = MercuryScpiHelper.GetPropertyValue(Description, "RES", 1);
            MaxPowerInWatts = MercuryScpiHelper.GetPropertyValue(Description, "PMAX", 1);
        }
    }
}
