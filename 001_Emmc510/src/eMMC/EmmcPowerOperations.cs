using System;
using Sd;
using SdPhy;

namespace eMMC
{
    /// <summary>Powers the device up: VCC at 3.3 V, VCCQ at the device's I/O voltage.</summary>
    [Serializable]
    public class EmmcPowerUpOperation : SdPowerUpOperation
    {
        public EmmcPowerUpOperation(ISdApi api, EmmcParameters parms) : base(api)
        {
            VioVoltage = parms.IoVoltage == SdVoltage.Volt180 ? 1.8f : 3.3f;
        }
    }

    /// <summary>Idles the device with CMD0 and removes the power, as for an SD card.</summary>
    [Serializable]
    public class EmmcPowerDownOperation : SdPowerDownOperation
    {
        public EmmcPowerDownOperation(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }
}
