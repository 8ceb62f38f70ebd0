using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>RST_n_FUNCTION, eCSD[162] bits 1:0; one-time programmable.</summary>
    [Serializable]
    public class EmmcEcsd162ResetPinConfig : EmmcEcsdOperation
    {
        private const byte ECsd162Index = 162;
        private const byte ECsd162Mask = 0x03;

        public enum SfValueResetPin
        {
            [Description("0x0: RST_n signal is temporarily disabled (default)")]
            TemporarilyDisabled = 0,
            [Description("0x1: RST_n signal is permanently enabled")]
            PermanentlyEnabled = 1,
            [Description("0x2: RST_n signal is permanently disabled")]
            PermanentlyDisabled = 2,
        }

        public EmmcEcsd162ResetPinConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            ResetPinFunction = SfValueResetPin.TemporarilyDisabled;
        }

        public override string Name => "eCSD[162] - Reset Pin Configuration";

        [Configurable("eCSD[162] - Reset Pin Configuration - Enable", ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[162]")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[162] - Bit 0-1: RST_n_ENABLE (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Selection for RST_n_FUNCTION - one time programmable")]
        public SfValueResetPin ResetPinFunction { get; set; }

        protected override void Program()
        {
            byte current = (byte)(_emmcEcsd.EcsdData[ECsd162Index] & ECsd162Mask);
            // Once set to 1 or 2 the register can not be changed any more.
            if (current != 0 && current != (byte)ResetPinFunction)
            {
                throw new ViperException(ErrorCodes.ViolationOfTest,
                    $"DUT{_parms.DutId}: eCSD[162] RST_n_FUNCTION is one time programmable and already 0x{current:X} - Expected: 0x{(byte)ResetPinFunction:X}");
            }
            ProgramByte(ECsd162Index, (byte)ResetPinFunction, ECsd162Mask);
        }

        protected override void Verify()
        {
            ExpectByte(_emmcEcsd.EcsdData, ECsd162Index, (byte)ResetPinFunction, ECsd162Mask);
        }

        protected override void LoadFromDevice()
        {
            ResetPinFunction = (SfValueResetPin)(_emmcEcsd.EcsdData[ECsd162Index] & ECsd162Mask);
            Enabled = true;
            Logger.Info($"   DUT{_parms.DutId} - Reset pin function = {ResetPinFunction}");
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            if (!Enabled && ResetPinFunction != SfValueResetPin.TemporarilyDisabled)
            {
                errors.Add(new DriverValidationError(ECsd162Index,
                    "FYI: eCSD[162] feature is set, but operation is not enabled. This configuration will not be touched."));
            }
            return false;
        }
    }
}
