/*
 * Requests boot-area write protection by setting bits in eCSD[173], then judges the result from
 * BOOT_WP_STATUS in eCSD[174] rather than by rereading eCSD[173]. ExpectedStatus turns the two
 * flags into the status expected for both areas. Program skips the switch when the cached status
 * already matches; otherwise it sets the bits, rereads the eCSD into EcsdTempData and checks the
 * low nibble of eCSD[174]. Verify does the same check on EcsdData, and LoadFromDevice rebuilds the
 * flags from the first area's field.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// BOOT_WP, eCSD[173]: power-on (bit 0) or permanent (bit 2) write protection of both boot areas,
    /// checked through BOOT_WP_STATUS, eCSD[174]. Runs after the boot data is written.
    /// </summary>
    [Serializable]
    public class EmmcEcsd173174WpConfig : EmmcEcsdOperation
    {
        private const byte ECsd173Index = 173;
        private const byte ECsd174Index = 174;
        private const byte ECsd173PowerOnWp = 0x01;
        private const byte ECsd173PermanentWp = 0x04;

        public EmmcEcsd173174WpConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }

        public override string Name => "eCSD[173-174] - Boot Area Write Protection";

        [Configurable("eCSD[173-174] - Boot Area Write Protection - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[173]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[173] - Bit 0: B_PWR_WP_EN (R/W/E_P)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Write protect both boot areas until the next power-on")]
        public bool PowerOnWriteProtect { get; set; }

        [Configurable("eCSD[173] - Bit 2: B_PERM_WP_EN (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Write protect both boot areas permanently")]
        public bool PermanentWriteProtect { get; set; }

        /// <summary>BOOT_WP_STATUS for both areas: 2 bits each, 1 power-on, 2 permanent.</summary>
        private byte ExpectedStatus
        {
            get
            {
                // Permanent protection takes precedence, so both flags true give 2.
                // PowerOnWriteProtect alone gives area 1 and a status of (1 << 2) | 1 = 0x05;
                // PermanentWriteProtect gives 0x0A; neither flag gives 0x00.
                byte area = (byte)(PermanentWriteProtect ? 2 : PowerOnWriteProtect ? 1 : 0);
                return (byte)(area << 2 | area);
            }
        }

        protected override void Program()
        {
            // The mask 0x0F takes both areas' 2-bit fields; bits 4 to 7 of eCSD[174] never affect
            // the comparison.
            if (ExpectedStatus == (_emmcEcsd.EcsdData[ECsd174Index] & 0x0F))
            {
                Logger.Info($"DUT{_parms.DutId}  eCSD[174] = 0x{ExpectedStatus:X2} - already configured ");
                return;
            }
            // Both flags set give 0x05. Set-bits access only ORs these bits into eCSD[173], so
            // bits already set there stay set.
            byte value = (byte)((PowerOnWriteProtect ? ECsd173PowerOnWp : 0) | (PermanentWriteProtect ? ECsd173PermanentWp : 0));
            Switch(Cmd6AccessSetBits, ECsd173Index, value);
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            ExpectByte(_emmcEcsd.EcsdTempData, ECsd174Index, ExpectedStatus, 0x0F);
            Logger.Info($"DUT{_parms.DutId}: Boot area write protection 0x{value:X2} passed");
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd174Index, ExpectedStatus, 0x0F);
        }

        protected override void LoadFromDevice()
        {
            // Only the first area's two bits are read. A value of 3 sets neither flag, and the
            // second area is assumed to match.
            byte status = (byte)(_emmcEcsd.EcsdData[ECsd174Index] & 0x03);
            PermanentWriteProtect = status == 2;
            PowerOnWriteProtect = status == 1;
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Boot area write protection status = 0x{_emmcEcsd.EcsdData[ECsd174Index]:X2}");
        }
    }
}
