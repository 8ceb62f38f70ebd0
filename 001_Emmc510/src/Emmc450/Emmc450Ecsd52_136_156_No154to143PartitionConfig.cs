/*
 * Rejects any general purpose partition setting on a device that has none, while keeping the
 * checks of the partition setup it derives from. Validate first runs the parent check, which also
 * refuses a boot or RPMB area resize. It then adds one more error when any of the four partition
 * sizes, or any of their enhanced or extended attributes, differs from zero or Default.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc450
{
    /// <summary>
    /// Partition setup of a device without general purpose partitions: only the enhanced user area,
    /// its attribute and PARTITION_SETTING_COMPLETED; GP_SIZE_MULT (eCSD[154:143]) is not offered.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156_No154to143PartitionConfig : Emmc450Ecsd52_136_156PartitionConfig
    {
        public Emmc450Ecsd52_136_156_No154to143PartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
            IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = base.Validate(errors);
            // One error covers all twelve fields. For example, GenPurposePartition2Size = 8 with
            // every other field at its default still adds only the single error with code 143.
            if (GenPurposePartition1Size != 0 || GenPurposePartition2Size != 0 || GenPurposePartition3Size != 0 || GenPurposePartition4Size != 0
                || EnhGpp1Attr != SfValueEnhGpp1.Default || EnhGpp2Attr != SfValueEnhGpp2.Default
                || EnhGpp3Attr != SfValueEnhGpp3.Default || EnhGpp4Attr != SfValueEnhGpp4.Default
                || ExtGpp1Attr != SfValueExtGpp1.Default || ExtGpp2Attr != SfValueExtGpp2.Default
                || ExtGpp3Attr != SfValueExtGpp3.Default || ExtGpp4Attr != SfValueExtGpp4.Default)
            {
                errors.Add(new DriverValidationError(143, "eCSD[154:143], eCSD[52:53], eCSD[156] Bit 1-4: this device has no general purpose partitions."));
                hasError = true;
            }
            return hasError;
        }
    }
}
