using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc450
{
    /// <summary>
    /// Partition setup of a SmartSLC part: general purpose partitions 1-4 and their attributes, without
    /// an enhanced user area (eCSD[142:136] and eCSD[156] bit 0 are not offered).
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement : Emmc450Ecsd52_136_156PartitionConfig
    {
        public Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
            IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = base.Validate(errors);
            if (EnhUserDataAreaSize != 0 || EnhUserDataStartAddress != 0 || EnhUSerAttr != SfValueEnhUser.Default)
            {
                errors.Add(new DriverValidationError(136, "eCSD[142:136], eCSD[156] Bit 0: this device has no enhanced user data area."));
                hasError = true;
            }
            return hasError;
        }
    }
}
