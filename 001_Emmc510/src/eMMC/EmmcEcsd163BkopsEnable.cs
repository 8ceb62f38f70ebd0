/*
 * Sets only the MANUAL_EN bit of eCSD[163]. Program compares the cached EcsdData bit with
 * BkopsEnable and returns when they match. It refuses a request to clear the bit, and otherwise
 * sets it with a CMD6 set-bits switch, rereads the eCSD into EcsdTempData and checks the bit
 * there. Verify checks the same bit in EcsdData, LoadFromDevice copies it into BkopsEnable and
 * turns the operation on, and Validate adds only a notice.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// BKOPS_EN, eCSD[163] bit 0 (MANUAL_EN) only: it can be set, never cleared, and bit 1 (AUTO_EN)
    /// is not touched.
    /// </summary>
    [Serializable]
    public class EmmcEcsd163BkopsEnable : EmmcEcsdOperation
    {
        private const byte ECsd163Index = 163;
        private const byte ECsd163BkopsMaskBit0 = 0x01;

        public enum SfValueBkops
        {
            [Description("0x0: Host does not support background operations handling (default)")]
            BkopsEnableOff = 0,
            [Description("0x1: Host is indicating that it shall periodically write to BKOPS_START field.")]
            BkopsEnableOn = 1,
        }

        public EmmcEcsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            BkopsEnable = SfValueBkops.BkopsEnableOff;
        }

        public override string Name => "eCSD[163] - Enable Background Operation Handshake";

        [Configurable("eCSD[163] - Enable Background Operation Handshake - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[163]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[163] - Bit 0: BKOPS_EN (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Selection for BKOPS_EN - Enable Background Operation Handshake")]
        public SfValueBkops BkopsEnable { get; set; }

        protected override void Program()
        {
            // Only bit 0 is kept, so AUTO_EN in bit 1 never affects the comparison; for example, a
            // cached 0x03 gives 1, which matches BkopsEnableOn.
            byte current = (byte)(_emmcEcsd.EcsdData[ECsd163Index] & ECsd163BkopsMaskBit0);
            if (current == (byte)BkopsEnable)
            {
                Logger.Info($"DUT{_parms.DutId}  Ecsd163 = 0x{current:X2} - already configured ");
                return;
            }
            // This is reached only when the device bit differs from the request, so a nonzero bit
            // here means BkopsEnableOff was asked for while the device holds 1. A set-bits switch
            // cannot turn that bit off.
            if (current != 0)
            {
                throw new ViperException(ErrorCodes.InvalidArgument,
                    $"eCSD[163] BKOPS_EN (R/W) can not be cleared - Expected: {BkopsEnable} - from eMMC {current}");
            }
            // Set-bits access ORs 0x01 into the register and leaves bit 1 as it is. The reread
            // goes to EcsdTempData, so the check sees the device itself; this method does not
            // update the cached EcsdData.
            Switch(Cmd6AccessSetBits, ECsd163Index, ECsd163BkopsMaskBit0);
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            ExpectByte(_emmcEcsd.EcsdTempData, ECsd163Index, ECsd163BkopsMaskBit0, ECsd163BkopsMaskBit0);
            Logger.Info($"DUT{_parms.DutId}: CMD6: Configuration of BKOPS_EN passed");
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd163Index, (byte)BkopsEnable, ECsd163BkopsMaskBit0);
        }

        protected override void LoadFromDevice()
        {
            BkopsEnable = (SfValueBkops)(_emmcEcsd.EcsdData[ECsd163Index] & ECsd163BkopsMaskBit0);
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Background Operation Handshake value = {BkopsEnable}");
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // The entry is only informational and is added when a set bit would be left alone
            // because the operation is disabled; false is returned in every case.
            if (!Enabled && BkopsEnable == SfValueBkops.BkopsEnableOn)
            {
                errors.Add(new DriverValidationError(ECsd163Index,
                    "FYI: eCSD[163] Bit0 feature is set, but operation is not enabled. This configuration will not be touched."));
            }
            return false;
        }
    }
}
