/*
 * Writes the five WR_REL_SET bits of eCSD[167] from WriteReliability, whose default comes from
 * EmmcParameters. Program first checks, against the cached EcsdData, that eCSD[166] bit 0 allows a
 * change, then hands the value and mask to ProgramByte. Verify compares the masked byte in
 * EcsdData, and LoadFromDevice copies it back and turns the operation on. Validate rejects any bit
 * above bit 4.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// WR_REL_SET, eCSD[167]: bit 0 user area, bits 1-4 GP1-4. Writable only when HS_CTRL_REL
    /// (WR_REL_PARAM, eCSD[166] bit 0) is set.
    /// </summary>
    [Serializable]
    public class EmmcEcsd167WriteRelSetting : EmmcEcsdOperation
    {
        private const byte ECsd167Index = 167;
        private const byte ECsd166Index = 166;
        /// <summary>
        /// The mask 0x1F covers bit 0 for the user area and bits 1 to 4 for GP1 to GP4.
        /// </summary>
        private const byte ECsd167Mask = 0x1F;

        public EmmcEcsd167WriteRelSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            WriteReliability = parms.WriteReliabilitySettingDefaultValue;
        }

        public override string Name => "eCSD[167] - Write Reliability Setting";

        [Configurable("eCSD[167] - Write Reliability Setting - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[167]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[167] - Bit 0-4: WR_DATA_REL User, GP1-4 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Write reliability of the user area (bit 0) and general purpose partitions 1-4 (bits 1-4)", ConfigurationPresentation.AsHex)]
        public byte WriteReliability { get; set; }

        protected override void Program()
        {
            // The HS_CTRL_REL guard applies only when the masked value would change. If eCSD[167]
            // already holds 0x03 and WriteReliability is 0x03, Program goes on to ProgramByte even
            // with eCSD[166] bit 0 clear.
            if ((_emmcEcsd.EcsdData[ECsd167Index] & ECsd167Mask) != (WriteReliability & ECsd167Mask)
                && (_emmcEcsd.EcsdData[ECsd166Index] & 0x01) == 0)
            {
                throw new ViperException(ErrorCodes.ViolationOfTest,
                    $"DUT{_parms.DutId}: eCSD[166] HS_CTRL_REL is not set - eCSD[167] WR_REL_SET can not be changed");
            }
            ProgramByte(ECsd167Index, WriteReliability, ECsd167Mask);
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd167Index, WriteReliability, ECsd167Mask);
        }

        protected override void LoadFromDevice()
        {
            WriteReliability = (byte)(_emmcEcsd.EcsdData[ECsd167Index] & ECsd167Mask);
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Write reliability setting = 0x{WriteReliability:X2}");
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // ~ECsd167Mask keeps bits 5 to 7, so 0x21 is rejected while 0x1F passes; this is the
            // only path that returns true.
            if ((WriteReliability & ~ECsd167Mask) != 0)
            {
                errors.Add(new DriverValidationError(ECsd167Index, $"eCSD[167] - only bits 0-4 can be set - value 0x{WriteReliability:X2}"));
                return true;
            }
            return false;
        }
    }
}
