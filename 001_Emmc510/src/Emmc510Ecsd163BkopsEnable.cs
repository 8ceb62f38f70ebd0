/*
 * Checks and sets the two low bits of eCSD byte 163 (MANUAL_EN and AUTO_EN) according to the job
 * type in the shared parameters. It can program them with CMD6 switch commands and re-read to
 * confirm, compare them against the configured values, or copy the device's bits back into the
 * configurable properties. The constructor seeds both bit properties from BkOpsDefaultValue. Run
 * reads the starting value from the shared EcsdData image, and ReadExtCsd overwrites only
 * EcsdTempData, so the post-write check uses a separate buffer. In the load path, MANUAL_EN is
 * handled before AUTO_EN and each CMD6 is followed by a busy wait.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoEmmc;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using AlgoFoundation;
using SdPhy;
using ViperExceptions;

namespace eMMC510
{
    [Serializable]
    public class Emmc510Ecsd163BkopsEnable : IRun
    {
        #region Declarations

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only bits 0 and 1 take part in any comparison, so the other bits of byte 163 never cause
        /// a mismatch.
        /// </summary>
        private const byte ECsd163BkopsMask = 0x3; // The bits mask
        private const byte ECsd163BkopsMaskBit0 = 0x1; // The bits mask Bit0 - 0x0000 0001 (Bit0: MANUAL_EN R/W)
        private const byte ECsd163BkopsMaskBit1 = 0x2; // The bits mask Bit1 - 0x0000 0010 (Bit1: AUTO_EN (R/W/E)

        private const byte ECsd163Index = 163; // eCSD byte index of BKOPS_EN
        private const byte Cmd6AccessSetBits = 0x1; // CMD6 access mode: set bits
        private const byte Cmd6AccessClearBits = 0x2; // CMD6 access mode: clear bits

        /// <summary>
        /// The enum values equal the bit weights in byte 163, so casting to byte gives the register
        /// bit directly.
        /// </summary>
        public enum SfValueBkopsBit0
        {
            [Description("0x0: Host does not support background operations handling(default) ")]
            BkopsEnableOff = 0, // 0X00BkopsEnableOff Host does not support background operations handling.

            [Description("0x1: Host is indicating that it shall periodically write to BKOPS_START field.")]
            BkopsEnableOn = 1, // 0x01: Host is indicating that it shall periodically write to BKOPS_START field.
        }

        public enum SfValueBkopsBit1
        {
            [Description("0x0: Device shall not perform background operations while not servicing the host.")]
            BkopsAutoEnableOff = 0, // 0x00: Device shall not perform background operations while not servicing the host.

            [Description("0x1: Device may perform background operations while not servicing the host.")]
            BkopsAutoEnableOn = 2, // 0x02: Device may perform background operations while not servicing the host.
        }

        #endregion

        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        public Emmc510Ecsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Splits BkOpsDefaultValue into the two bit settings, e.g. 0x3 gives BkopsEnableOn and
            // BkopsAutoEnableOn, while 0x2 gives BkopsEnableOff and BkopsAutoEnableOn.
            BkopsManualEn = (SfValueBkopsBit0)((_parms.BkOpsDefaultValue & ECsd163BkopsMaskBit0) == 0
                ? 0
                : ECsd163BkopsMaskBit0);
            BkopsAutoEn = (SfValueBkopsBit1)((_parms.BkOpsDefaultValue & ECsd163BkopsMaskBit1) == 0
                ? 0
                : ECsd163BkopsMaskBit1);
        }

        public bool Optional => true;

        [Configurable("eCSD[163] - Enable Background Operation Handshake - Enable",
            ConfigurationAccess.Enable,
            "To enable or disable the operation on eCSD[163]")]
        public bool Enabled { get; set; }


        public string Name => "eCSD[163] - Enable Background Operation Handshake";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        [Configurable("eCSD[163] - Bit 0: MANUAL_EN (R/W)", ConfigurationAccess.ReadOnly,
            "Selection for BKOPS_EN - Enable Background Operation Handshake")]
        public SfValueBkopsBit0 BkopsManualEn { get; set; }

        [Configurable("eCSD[163] - Bit 1: AUTO_EN (R/W/E)", ConfigurationAccess.ReadOnly,
            "Selection for BKOPS_EN - Enable Background Operation Handshake")]
        public SfValueBkopsBit1 BkopsAutoEn { get; set; }

        public void Run()
        {
            // The value comes from the already-read EcsdData image, not from a fresh CMD8, e.g. a
            // stored byte 0x05 becomes 0x01.
            byte eCsdValue = (byte)(_emmcEcsd.EcsdData[ECsd163Index] & ECsd163BkopsMask); // Mask Bit0 & bit1
            switch (_parms.JobType)
            {
                case EcsdJobOperation.LoadConfigNotRequired:
                    Logger.Info(
                        $@"   DUT{_parms.DutId} - IGNORE Background Operation Handshake Configuration setup - operation is NOT enabled");
                    break;

                // The Enabled flag is not consulted on this path; programming depends only on the
                // job type and the two bit properties.
                case EcsdJobOperation.LoadAndConfigure:
                {
                    // Because the two enums use disjoint bits, the sum equals a bitwise OR, e.g.
                    // BkopsEnableOn plus BkopsAutoEnableOn gives 3, and BkopsEnableOff plus
                    // BkopsAutoEnableOn gives 2.
                    byte programValue = (byte)((byte)BkopsManualEn + (byte)BkopsAutoEn);
                    Logger.Info($"DUT{_parms.DutId}  Ecsd163 - BKOPS_EN = {programValue} Programming & Verify ");
                    // If the device already holds the wanted bits, no command is sent and the
                    // post-write re-read is skipped too.
                    if (eCsdValue == programValue)
                    {
                        Logger.Info($"DUT{_parms.DutId}  Ecsd163 = 0x{programValue:X2} - already configured ");
                        return;
                    }

                    // Program MANUAL_EN first
                    if ((eCsdValue & ECsd163BkopsMaskBit0) == ECsd163BkopsMaskBit0 &&
                        (byte)BkopsManualEn == 0)
                        throw new ViperException(ErrorCodes.InvalidArgument,
                            $"eCSD[163] BKOPS_EN (R/W) Expected: {BkopsManualEn} - from eMMC {eCsdValue}");
                    // The check above throws when the device has MANUAL_EN set but the
                    // configuration wants it off. This block sends a set command only when the bit
                    // is clear and wanted, so a bit that already matches gets no command.
                    if ((eCsdValue & ECsd163BkopsMaskBit0) == 0x0 &&
                        (byte)BkopsManualEn == ECsd163BkopsMaskBit0)
                    {

                        Logger.Info(
                            $"DUT{_parms.DutId}: CMD6: Config MANUAL_EN - Bit0 with value: '1' ");
                        // With set-bits access, index 163 and value 0x01, the argument is
                        // 0x01A30100.
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc,
                            SwitchArgument(Cmd6AccessSetBits, ECsd163Index, ECsd163BkopsMaskBit0),
                            SdResponseType.R1b);
                        // A true return from WaitForCardNotBusy is treated as a timeout and aborts
                        // the run before AUTO_EN is touched.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            throw new ViperException(ErrorCodes.Timeout,
                                $"DUT{_parms.DutId}: CMD6 - Set BKOPS_EN - Time out error.");
                    }

                    // Program Bit1, AUTO_EN (R/W/E)
                    Logger.Info(
                        $"DUT{_parms.DutId}: CMD6: Config AUTO_EN - Bit1 with value: {(byte)BkopsAutoEn}");
                    // AUTO_EN is always written, either set or cleared. Clear-bits mode with value
                    // 0x02 clears only bit 1, giving argument 0x02A30200, and leaves MANUAL_EN as
                    // programmed above.
                    byte writeValue = Cmd6AccessSetBits;
                    if (((byte)BkopsAutoEn & ECsd163BkopsMaskBit1) == 0x0) writeValue = Cmd6AccessClearBits;

                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc,
                        SwitchArgument(writeValue, ECsd163Index, ECsd163BkopsMaskBit1),
                        SdResponseType.R1b);

                    // The same busy-wait rule applies: a true result throws, so the re-read below
                    // happens only after a non-true wait.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        throw new ViperException(ErrorCodes.Timeout,
                            $"DUT{_parms.DutId}: CMD6 - Set BKOPS_EN - Time out error.");
                    // The re-read fills EcsdTempData only. EcsdData keeps the value from before
                    // programming, so a later job that reads it still sees the old bits.
                    ReadExtCsd();
                    // For example, if programValue is 3 and the re-read byte masks to 0x01, the
                    // run throws ViolationOfTest.
                    byte eCsdAfterValue = (byte)(_emmcEcsd.EcsdTempData[ECsd163Index] & ECsd163BkopsMask);
                    if (eCsdAfterValue != programValue)
                        throw new ViperException(ErrorCodes.ViolationOfTest,
                            $"eCSD[163] BKOPS_EN (R/W) Expected: 0x{programValue:X2} - from eMMC 0x{eCsdAfterValue:X2}");

                    Logger.Info(
                        $"DUT{_parms.DutId}: CMD6: Configuration of BKOPS_EN with value: 0x{programValue:X2} passed");
                }
                    break;

                case EcsdJobOperation.VerifyOnly:
                {
                    // Verification compares against the cached EcsdData image only; no command is
                    // sent and the device is not re-read.
                    byte programValue = (byte)((byte)BkopsManualEn + (byte)BkopsAutoEn);
                    Logger.Info(
                        $"DUT{_parms.DutId}   Ecsd163 - Verify only - Expected = 0x{programValue:X2}  ");
                    if (eCsdValue != programValue)
                        throw new ViperException(ErrorCodes.ViolationOfTest,
                            $"eCSD[163] BKOPS_EN (R/W) Expected: 0x{programValue:X2} - from eMMC 0x{eCsdValue:X2}");

                    Logger.Info(
                        $"DUT{_parms.DutId}: CMD6: Configuration of BKOPS_EN with value: 0x{programValue:X2} passed");
                }
                    break;

                case EcsdJobOperation.ReadOnly:
                    // The properties are refreshed only when the load type says the eCSD came from
                    // the device; for other load types this job does nothing.
                    if (_parms.LoadType == LoadOperationFlag.LoadEcsdAndCoFromExtCsd)
                    {
                        // Enabled becomes true whatever the bit values are, so an all-zero byte
                        // still marks the run as enabled.
                        Enabled = true;
                        if ((eCsdValue & ECsd163BkopsMaskBit0) == 0)
                        {
                            BkopsManualEn = SfValueBkopsBit0.BkopsEnableOff;
                        }
                        else
                        {
                            BkopsManualEn = SfValueBkopsBit0.BkopsEnableOn;
                            Enabled = true;
                        }

                        if ((eCsdValue & ECsd163BkopsMaskBit1) == 0)
                        {
                            BkopsAutoEn = SfValueBkopsBit1.BkopsAutoEnableOff;
                        }
                        else
                        {
                            BkopsAutoEn = SfValueBkopsBit1.BkopsAutoEnableOn;
                        }

                        Logger.Info($"   DUT{_parms.DutId} - Background Operation Handshake value = " +
                                    $"{eCsdValue} --> {BkopsManualEn}, {BkopsAutoEn}");
                        Logger.Info($"   DUT{_parms.DutId} - Background Operation Handshake enable flag = {Enabled}");
                    }

                    break;
            }
        }

        #region IDriver Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds an informational entry when MANUAL_EN is on but the run is disabled. It always
            // returns false, whatever it adds.
            if ((!Enabled) && (BkopsManualEn == SfValueBkopsBit0.BkopsEnableOn))
            {
                errors.Add(new DriverValidationError(
                    ECsd163Index,
                    "FYI: eCSD[163] Bit0 feature is set, but operation is not enabled. This configuration will not be touched."));
            }

            return false;// not loop back run.
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        ///     This interface method can be used to send information to this driver from other
        ///     drivers.
        ///     The valid commands are described below.
        /// </summary>
        /// <param name="cmd">
        ///     Possible commands are algo_lfm flag which enables this
        ///     run and the "algo_read" which reads the eCSD registers.
        /// </param>
        public string Put(string cmd)
        {
            string algoName = "unknown command";
            // Either command enables the run and returns "ok"; any other string, including null,
            // returns "unknown command" and leaves Enabled unchanged.
            if (cmd == "algo_lfm" || cmd == "algo_read")
            {
                Enabled = true;
                algoName = "ok";
            }

            return algoName;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Packs the CMD6 argument with access in bits 31-24, the eCSD index in 23-16 and the value
        /// in 15-8, leaving the low byte zero.
        /// </summary>
        private static uint SwitchArgument(byte access, byte index, byte value)
        {
            return ((uint)access << 24) | ((uint)index << 16) | ((uint)value << 8);
        }

        /// <summary>
        /// Sends CMD8, then reads one 512-byte block into EcsdTempData. A failed read throws a
        /// timeout, so callers that compare EcsdTempData afterwards never see a partial buffer.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
                throw new ViperException(ErrorCodes.Timeout,
                    $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
        }

        #endregion
    }
}
