using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Checks that the images fit the device's partitions as they are after the partition setup:
    /// user area against SEC_COUNT, boot areas against BOOT_SIZE_MULT or the larger size a device holds
    /// in eCSD[127:125], GP1-4 against GP_SIZE_MULT.
    /// The user image size comes from Validate through PutData (command 1).
    /// </summary>
    [Serializable]
    public class EmmcCheckImagesSizes : EmmcEcsdOperation
    {
        private long _userPages;

        public EmmcCheckImagesSizes(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
        }

        public override string Name => "Check Image Sizes";

        [Configurable("Check Image Sizes - Enable", ConfigurationAccess.Enable, "Check that the images fit the device partitions")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        /// <summary>[cmdId u32 = 1][size u32 = 12][user image pages u32]; replies 4 bytes, byte 0 = 1 on error.</summary>
        public override byte[] PutData(byte[] dat)
        {
            var reply = new byte[4];
            if (dat == null || dat.Length < 12 || BitConverter.ToUInt32(dat, 0) != 1 || BitConverter.ToUInt32(dat, 4) != 12)
            {
                reply[0] = 1;
                return reply;
            }
            _userPages = BitConverter.ToUInt32(dat, 8);
            return reply;
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            if (Enabled && _parms.UsableUserPartitionSize != 0 && _userPages > _parms.UsableUserPartitionSize)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                    $"DUT{_parms.DutId}: User image of {_userPages} pages exceeds the usable user area of {_parms.UsableUserPartitionSize} pages"));
                return true;
            }
            return false;
        }

        protected override void Program()
        {
            Check();
        }

        protected override void Verify()
        {
            Check();
        }

        private void Check()
        {
            var ecsd = _emmcEcsd.EcsdData;
            var algo = _parms.BaseAlgoRef;
            long gpUnit = (long)ecsd[221] * ecsd[224] * 1024;
            CheckFits("User Data Area", _userPages, BitConverter.ToUInt32(ecsd, 212));
            long bootPages = Math.Max(ecsd[226], SizeMultiple(ecsd, 125)) * 256L;
            CheckFits("Boot Area Partition 1", algo.ActualImageSizesBoot1, bootPages);
            CheckFits("Boot Area Partition 2", algo.ActualImageSizesBoot2, bootPages);
            CheckFits("General Purpose Partition 1", algo.ActualImageSizesGeneralUser1, SizeMultiple(ecsd, 143) * gpUnit);
            CheckFits("General Purpose Partition 2", algo.ActualImageSizesGeneralUser2, SizeMultiple(ecsd, 146) * gpUnit);
            CheckFits("General Purpose Partition 3", algo.ActualImageSizesGeneralUser3, SizeMultiple(ecsd, 149) * gpUnit);
            CheckFits("General Purpose Partition 4", algo.ActualImageSizesGeneralUser4, SizeMultiple(ecsd, 152) * gpUnit);
            Logger.Info($"DUT{_parms.DutId}: All images fit their partitions");
        }

        private static long SizeMultiple(byte[] ecsd, int index)
        {
            return ecsd[index] | ecsd[index + 1] << 8 | ecsd[index + 2] << 16;
        }

        private void CheckFits(string partition, long imagePages, long partitionPages)
        {
            if (imagePages > partitionPages)
            {
                throw new ViperException(ErrorCodes.MemoryOutOfBounds,
                    $"DUT{_parms.DutId}: Image of {imagePages} pages does not fit {partition} of {partitionPages} pages");
            }
        }
    }
}
