using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc450
{
    /// <summary>
    /// Partition setup: enhanced user area, general purpose partitions 1-4 with their attributes and
    /// PARTITION_SETTING_COMPLETED. The smart partition setup without the vendor boot/RPMB resize.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfig : Emmc510.Emmc450Ecsd52_136_156_226SmartPartitionConfig, IRun, IOperation
    {
        public Emmc450Ecsd52_136_156PartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
            IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }

        /// <summary>True when an error was added; the boot area size can not be changed here.</summary>
        public new virtual bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = base.Validate(errors);
            if (ModifyBootAreaSize)
            {
                errors.Add(new DriverValidationError(226, "eCSD[226]/[168]: this device does not support changing the boot or RPMB area size."));
                hasError = true;
            }
            return hasError;
        }
    }
}
