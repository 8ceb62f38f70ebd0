/*
 * Programs Update_Disable, bit 0 of eCSD[169], from UpdateDisable through ProgramByte with the
 * mask 0x01, and Verify compares the same bit in the cached EcsdData. LoadFromDevice copies the
 * bit into UpdateDisable and turns the operation on. Validate only notes a disabling value that is
 * left unapplied because the operation is off. EmmcFirmwareUpdateWriteOperation refuses to start
 * when this bit reads 1.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>FW_CONFIG, eCSD[169] bit 0 Update_Disable: one-time, disables firmware updates for good.</summary>
    [Serializable]
    public class EmmcEcsd169FwConfig : EmmcEcsdOperation
    {
        private const byte ECsd169Index = 169;
        private const byte ECsd169Mask = 0x01;

        public enum SfValueFwUpdate
        {
            [Description("0x0: FW updates enabled (default)")]
            FwUpdateEnabled = 0,
            [Description("0x1: FW update disabled permanently")]
            FwUpdateDisabled = 1,
        }

        public EmmcEcsd169FwConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            UpdateDisable = SfValueFwUpdate.FwUpdateEnabled;
        }

        public override string Name => "eCSD[169] - FW Configuration";

        [Configurable("eCSD[169] - FW Configuration - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[169]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[169] - Bit 0: Update_Disable (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Disable FW updates permanently")]
        public SfValueFwUpdate UpdateDisable { get; set; }

        protected override void Program()
        {
            // The enum value is the bit value itself, 0 or 1, and the mask 0x01 limits ProgramByte
            // to bit 0.
            ProgramByte(ECsd169Index, (byte)UpdateDisable, ECsd169Mask);
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd169Index, (byte)UpdateDisable, ECsd169Mask);
        }

        protected override void LoadFromDevice()
        {
            // The mask drops every other bit of eCSD[169], so the cast always yields one of the
            // two named values.
            UpdateDisable = (SfValueFwUpdate)(_emmcEcsd.EcsdData[ECsd169Index] & ECsd169Mask);
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - FW configuration = {UpdateDisable}");
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // Only a notice is added; false is returned whatever the settings.
            if (!Enabled && UpdateDisable == SfValueFwUpdate.FwUpdateDisabled)
            {
                errors.Add(new DriverValidationError(ECsd169Index,
                    "FYI: eCSD[169] feature is set, but operation is not enabled. This configuration will not be touched."));
            }
            return false;
        }
    }
}
