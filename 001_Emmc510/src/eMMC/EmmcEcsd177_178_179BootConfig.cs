/*
 * Writes three boot registers from four settings and checks them with the same masks. Program
 * writes BOOT_BUS_CONDITIONS, then the boot fields of PARTITION_CONFIG built by PartitionConfig,
 * then BOOT_CONFIG_PROT, each through ProgramByte. Verify compares the cached EcsdData with the
 * same values, and LoadFromDevice splits the cached registers back into the settings. Validate
 * rejects reserved bits in the eCSD[177] and eCSD[178] values.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Boot configuration: BOOT_BUS_CONDITIONS eCSD[177], PARTITION_CONFIG eCSD[179] (BOOT_ACK and
    /// BOOT_PARTITION_ENABLE) and BOOT_CONFIG_PROT eCSD[178], written last because it locks the others.
    /// </summary>
    [Serializable]
    public class EmmcEcsd177_178_179BootConfig : EmmcEcsdOperation
    {
        private const byte ECsd177Index = 177;
        private const byte ECsd178Index = 178;
        private const byte ECsd179Index = 179;
        /// <summary>
        /// The mask 0x1F keeps bits 0 to 4: bus width, reset after boot and boot mode.
        /// </summary>
        private const byte ECsd177Mask = 0x1F;
        /// <summary>
        /// The mask 0x11 keeps only bit 0, the power-on lock, and bit 4, the permanent lock.
        /// </summary>
        private const byte ECsd178Mask = 0x11;
        // PARTITION_ACCESS (bits 2:0) belongs to the data operations and is not compared.
        private const byte ECsd179Mask = 0x78;

        public enum SfValueBootPartition
        {
            [Description("0x0: Device not boot enabled (default)")]
            NotEnabled = 0,
            [Description("0x1: Boot partition 1 enabled for boot")]
            Boot1 = 1,
            [Description("0x2: Boot partition 2 enabled for boot")]
            Boot2 = 2,
            /// <summary>
            /// Values 3 to 6 have no name here, but LoadFromDevice can still produce them, because
            /// it casts any 3-bit field read from the device.
            /// </summary>
            [Description("0x7: User area enabled for boot")]
            UserArea = 7,
        }

        public EmmcEcsd177_178_179BootConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            BootPartitionEnable = SfValueBootPartition.NotEnabled;
        }

        public override string Name => "eCSD[177-179] - Boot Configuration";

        [Configurable("eCSD[177-179] - Boot Configuration - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[177], eCSD[178] and eCSD[179]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[177] - Bit 0-4: BOOT_BUS_CONDITIONS (R/W/E)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Bus width (bits 1:0), reset after boot (bit 2) and boot mode (bits 4:3)", ConfigurationPresentation.AsHex)]
        public byte BootBusConditions { get; set; }

        [Configurable("eCSD[179] - Bit 6: BOOT_ACK (R/W/E)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Boot acknowledge sent during the boot operation")]
        public bool BootAck { get; set; }

        [Configurable("eCSD[179] - Bit 3-5: BOOT_PARTITION_ENABLE (R/W/E)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Partition the device boots from")]
        public SfValueBootPartition BootPartitionEnable { get; set; }

        [Configurable("eCSD[178] - Bit 0, 4: BOOT_CONFIG_PROT (R/W & R/W/C_P)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Power-on (bit 0) or permanent (bit 4) lock of the boot configuration", ConfigurationPresentation.AsHex)]
        public byte BootConfigProt { get; set; }

        /// <summary>
        /// Bit 6 holds BOOT_ACK and bits 5:3 hold the partition number. For example, BootAck with
        /// Boot2 gives 0x40 | 0x10 = 0x50, and UserArea without ack gives 0x38. Bits 2:0 are always
        /// 0, and ECsd179Mask excludes them anyway.
        /// </summary>
        private byte PartitionConfig => (byte)((BootAck ? 0x40 : 0) | ((byte)BootPartitionEnable << 3));

        protected override void Program()
        {
            ProgramByte(ECsd177Index, BootBusConditions, ECsd177Mask);
            ProgramByte(ECsd179Index, PartitionConfig, ECsd179Mask);
            // This call must remain the last of the three writes.
            ProgramByte(ECsd178Index, BootConfigProt, ECsd178Mask);
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd177Index, BootBusConditions, ECsd177Mask);
            ExpectByte(_emmcEcsd.EcsdData, ECsd179Index, PartitionConfig, ECsd179Mask);
            ExpectByte(_emmcEcsd.EcsdData, ECsd178Index, BootConfigProt, ECsd178Mask);
        }

        protected override void LoadFromDevice()
        {
            BootBusConditions = (byte)(_emmcEcsd.EcsdData[ECsd177Index] & ECsd177Mask);
            BootAck = (_emmcEcsd.EcsdData[ECsd179Index] & 0x40) != 0;
            // Shifting and then masking takes bits 5:3. For example, a register of 0x49 gives
            // (0x49 >> 3) & 7 = 1, which is Boot1; the PARTITION_ACCESS value 1 in bits 2:0 is
            // ignored.
            BootPartitionEnable = (SfValueBootPartition)((_emmcEcsd.EcsdData[ECsd179Index] >> 3) & 0x07);
            BootConfigProt = (byte)(_emmcEcsd.EcsdData[ECsd178Index] & ECsd178Mask);
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Boot configuration: [177] = 0x{BootBusConditions:X2}, ack = {BootAck}, " +
                        $"boot partition = {BootPartitionEnable}, [178] = 0x{BootConfigProt:X2}");
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // ~mask exposes the reserved bits, so 0x20 in BootBusConditions or 0x02 in
            // BootConfigProt fails. A single error is filed under index 177 for both registers.
            if ((BootBusConditions & ~ECsd177Mask) != 0 || (BootConfigProt & ~ECsd178Mask) != 0)
            {
                errors.Add(new DriverValidationError(ECsd177Index,
                    $"eCSD[177]/[178] - reserved bits set - 0x{BootBusConditions:X2} / 0x{BootConfigProt:X2}"));
                return true;
            }
            return false;
        }
    }
}
