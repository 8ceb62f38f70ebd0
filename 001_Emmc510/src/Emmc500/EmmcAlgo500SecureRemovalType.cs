/*
 * Sets how the device removes data on secure erase and secure trim, and reads that setting back.
 * Program compares the configured type in bits 5:4 of the cached EcsdData with the wanted one. It
 * refuses a type whose bit is clear in the supported mask of bits 3:0, writes the byte,
 * power-cycles and reinitialises the card, then calls Verify. Verify and LoadFromDevice both
 * decode bits 5:4 of EcsdData, so they see only what that buffer last held.
 */
using System;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc500
{
    /// <summary>
    /// SECURE_REMOVAL_TYPE, eCSD[16]: bits 3:0 the types the device supports, bits 5:4 the configured
    /// type. A new type takes effect at the next power cycle, which this step runs.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500SecureRemovalType : EmmcEcsdOperation
    {
        private const byte ECsd16Index = 16;
        private readonly IRun _powerDown;
        private readonly IRun _powerUp;
        private readonly IRun _initCard;

        /// <summary>
        /// Values 0 to 3 serve both as the two-bit field of bits 5:4 and as the bit numbers in the
        /// supported mask.
        /// </summary>
        public enum SfValueSecureRemoval
        {
            [Description("0x0: Information removed by an erase of the physical memory")]
            EraseOnly = 0,
            [Description("0x1: Information removed by an overwrite, then an erase")]
            OverwriteThenErase = 1,
            [Description("0x2: Information removed by an overwrite with a character, its complement, then a random character")]
            OverwriteComplementRandom = 2,
            [Description("0x3: Information removed using a vendor defined method")]
            VendorDefined = 3,
        }

        public EmmcAlgo500SecureRemovalType(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd)
        {
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;
            SecureRemovalType = SfValueSecureRemoval.EraseOnly;
        }

        public override string Name => "eCSD[16] - Secure Removal Type";

        [Configurable("eCSD[16] - Secure Removal Type - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[16]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[16] - Bit 4-5: CONFIGURED_SECURE_REMOVAL_TYPE (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "How the device removes data on secure erase and secure trim")]
        public SfValueSecureRemoval SecureRemovalType { get; set; }

        /// <summary>
        /// Example: eCSD[16] = 0x29 gives (0x29 &gt;&gt; 4) &amp; 0x03 = 0x02, which is
        /// OverwriteComplementRandom.
        /// </summary>
        private byte Configured => (byte)((_emmcEcsd.EcsdData[ECsd16Index] >> 4) & 0x03);

        protected override void Program()
        {
            if (Configured == (byte)SecureRemovalType)
            {
                Logger.Info($"DUT{_parms.DutId}  eCSD[16] - secure removal type {SecureRemovalType} - already configured ");
                return;
            }
            byte supported = (byte)(_emmcEcsd.EcsdData[ECsd16Index] & 0x0F);
            // Type n is allowed only when bit n of the mask is set. With mask 0x09, EraseOnly (bit
            // 0) and VendorDefined (bit 3) pass, while OverwriteThenErase fails.
            if ((supported & (1 << (int)SecureRemovalType)) == 0)
            {
                throw new ViperException(ErrorCodes.NotSupported,
                    $"DUT{_parms.DutId}: eCSD[16] - secure removal type {SecureRemovalType} is not supported - supported types 0x{supported:X}");
            }
            // The written byte keeps the supported bits in 3:0 and puts the type in 5:4: mask 0x09
            // with VendorDefined writes 0x09 | 0x30 = 0x39.
            Switch(Cmd6AccessWriteByte, ECsd16Index, (byte)(supported | (byte)SecureRemovalType << 4));

            Logger.Info($"DUT{_parms.DutId} Secure removal type - Cycle Power ");
            // The new type takes effect only after this power cycle, so Verify runs only once the
            // card has been initialised again.
            _powerDown.Run();
            _powerUp.Run();
            _initCard.Run();
            Verify();
        }

        protected override void Verify()
        {
            if (Configured != (byte)SecureRemovalType)
            {
                throw new ViperException(ErrorCodes.ViolationOfTest,
                    $"DUT{_parms.DutId}: eCSD[16] secure removal type Expected: {SecureRemovalType} - from eMMC {(SfValueSecureRemoval)Configured}");
            }
        }

        protected override void LoadFromDevice()
        {
            SecureRemovalType = (SfValueSecureRemoval)Configured;
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Secure removal type = {SecureRemovalType}");
        }
    }
}
