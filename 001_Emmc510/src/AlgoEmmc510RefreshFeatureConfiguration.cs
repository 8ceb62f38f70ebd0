/*
 * Programs and checks the self-refresh settings kept in eMMC extended CSD bytes 71, 72 and 73
 * through two operation classes. One writes all three bytes to a device whose bytes are still
 * zero, and the other rewrites only the delay bytes 72 and 73. Each Run reads the current bytes
 * from the shared eCSD buffer and builds the target bytes from its configurable properties. It
 * then acts on the job type in the parameters: SetupDevice writes with CMD6 and verifies,
 * VerifyDevice rereads and compares, and LoadSetupSettings copies the device bytes back into the
 * properties. Readback goes into a separate temporary buffer through CMD8, so the eCSD buffer read
 * at the start of Run is not changed by these classes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;

using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using eMMC;
using ViperExceptions;


namespace Emmc510
{
    /// <summary>
    /// A single setup step for bytes 71 to 73. The bus API, the job parameters and the eCSD holder
    /// are stored as the references passed in, so Run works on whatever eCSD bytes the caller
    /// loaded into EcsdData before the call.
    /// </summary>
    [Serializable]
    public class EmmcAlgoMicronRefreshSetup : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the low nibble of byte 71 is compared, reported and loaded back, so a device value
        /// of 0x1D reads as 0x0D here. Bytes 72 and 73 use 0xFF, so every bit of them counts.
        /// </summary>
        private const byte ECsd71FwMask = 0x0F;
        private const byte ECsd72FwMask = 0xFF;
        private const byte ECsd73FwMask = 0xFF;

        private SdPhy.ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// Values written as they are to eCSD byte 71, with Description text attached to each
        /// member. The two enabled settings differ only in bit 3 (0x05 against 0x0D).
        /// </summary>
        public enum SfValueRefreshSetup : int
        {
            [Description("0x00: Self refresh is not enabled (default) ")]
            RefreshDisabled = 0x00,
            [Description("0x05: Self refresh is enabled - ECC THRESHOLD = 2 - RTC is NOT used")]
            RefreshEnabledNoRtc = 0x05,
            [Description("0x0D: Self refresh is enabled - ECC THRESHOLD = 2 - RTC is used")]
            RefreshEnabledInclRtc = 0x0D,


        }

        /// <summary>
        /// High-nibble part of a delay byte. Each member is its number times 0x10, so adding a
        /// SfValueBaseUnit member never carries into these bits.
        /// </summary>
        public enum SfValueBaseValue : int
        {
            [Description(" 1 ")]
            BaseUnit1 =   0x10,
            [Description(" 2 ")]
            BaseUnit2 =   0x20,
            [Description(" 3 ")]
            BaseUnit3 =   0x30,
            [Description(" 4 ")]
            BaseUnit4 =   0x40,
            [Description(" 5 ")]
            BaseUnit5 =   0x50,
            [Description(" 6 ")]
            BaseUnit6 =   0x60,
            [Description(" 7 ")]
            BaseUnit7 =   0x70,
            [Description(" 8 ")]
            BaseUnit8 =   0x80,
            [Description(" 9 ")]
            BaseUnit9 =   0x90,
            [Description(" 10 ")]
            BaseUnitA =   0xA0,
            [Description(" 11 ")]
            BaseUnitB =   0xB0,
            [Description(" 12 ")]
            BaseUnitC =   0xC0,
            [Description(" 13 ")]
            BaseUnitD =   0xD0,
            [Description(" 14")]
            BaseUnitE =   0xE0,
            [Description(" 15 ")]
            BaseUnitF =   0xF0,
        }

        /// <summary>
        /// Low-nibble part of a delay byte, from 0x00 to 0x04. It is combined with a base value by
        /// addition, for example BaseUnit3 (0x30) plus BaseUnit10S (0x04) gives 0x34.
        /// </summary>
        public enum SfValueBaseUnit : int
        {
            [Description("x 1ms ")]
            BaseUnit1Ms   =   0x00,
            [Description("x 10ms ")]
            BaseUnit10Ms  =   0x01,
            [Description("x 100ms ")]
            BaseUnit100Ms =   0x02,
            [Description("x 1s ")]
            BaseUnit1S    =   0x03,
            [Description("x 10s ")]
            BaseUnit10S   =   0x04,
        }

        /// <summary>
        /// Keeps the given references and sets the defaults: operation off, refresh disabled, Delay
        /// 1 = 3 x 10 s (byte 0x34) and Delay 2 = 1 x 100 ms (byte 0x12). These are the bytes Run
        /// targets unless a load or script changes the properties first.
        /// </summary>
        public EmmcAlgoMicronRefreshSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;


            Enabled = false;

            RefreshConfig = SfValueRefreshSetup.RefreshDisabled;
            Delay1BaseValue = SfValueBaseValue.BaseUnit3;
            Delay1BaseUnit = SfValueBaseUnit.BaseUnit10S;
            Delay2BaseValue = SfValueBaseValue.BaseUnit1;
            Delay2BaseUnit = SfValueBaseUnit.BaseUnit100Ms;

        }

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Gates both the write in SetupDevice and the check in VerifyDevice. LoadSetupSettings
        /// sets it from byte 71 when that byte matches one of the three known settings.
        /// </summary>
        [Configurable("eCSD[71], eCSD[72] & eCSD[73] - Refresh Feature - Enable", ConfigurationAccess.Read | ConfigurationAccess.ScriptWrite, "To enable or disable the device Refresh Feature Setup")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "eCSD[71], eCSD[72] & eCSD[73] - Refresh Feature"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        [Configurable("eCSD[71] Bit7-0 (R/W)", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Self refresh configuration setup")]
        public SfValueRefreshSetup RefreshConfig { get; set; }

        [Configurable("eCSD[72] Bit7-4 (R/W) - Delay1 Base Value", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 1 Base Value Selection")]
        public SfValueBaseValue Delay1BaseValue { get; set; }

        [Configurable("eCSD[72] Bit3-0 (R/W) - Delay1 Base Unit", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 1 Base Unit Selection")]
        public SfValueBaseUnit Delay1BaseUnit { get; set; }

        [Configurable("eCSD[73] Bit7-4 (R/W) - Delay2 Base Value", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 2 Base Value Selection")]
        public SfValueBaseValue Delay2BaseValue { get; set; }

        [Configurable("eCSD[73] Bit3-0 (R/W) - Delay2 Base Unit", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 2 Base Unit Selection")]
        public SfValueBaseUnit Delay2BaseUnit { get; set; }

        /// <summary>
        /// Acts only on the four job types in the switch; any other job type returns without device
        /// access. The device bytes come from EcsdData as it was before the call, and the target
        /// bytes from the current property values.
        /// </summary>
        public void Run()
        {
            var fromChip71 =  (byte)(_emmcEcsd.EcsdData[71]
                                                              & ECsd71FwMask);

            var fromChip72 =  (byte)(_emmcEcsd.EcsdData[72]
                                                              & ECsd72FwMask);

            var fromChip73 =  (byte)(_emmcEcsd.EcsdData[73]
                                                              & ECsd73FwMask);

            var newValue71 = (byte)RefreshConfig;
            // Value and unit sit in separate nibbles, so the sum equals a bitwise OR: 0x30 + 0x04
            // = 0x34, and the largest result, 0xF0 + 0x04 = 0xF4, still fits in a byte.
            var newValue72 = (byte)((byte)Delay1BaseValue + (byte)Delay1BaseUnit);
            var newValue73 = (byte)((byte)Delay2BaseValue + (byte)Delay2BaseUnit);

            switch (_parms.JobType)
            {
                // Logs only; no command is sent for this job type.
                case EcsdJobOperation.LoadSetupDevice:
                    Logger.Info("   DUT{0} - IGNORE Refresh Setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.SetupDevice:
                    // Nothing is written when all three device bytes already equal the targets, so
                    // running the step again on a device programmed with the same values passes
                    // without touching it.
                    if (Enabled && (!(fromChip71 == newValue71)||
                        !(fromChip72 == newValue72)||
                        !(fromChip73 == newValue73) ))
                    {
                        // check all values are default. If so, program it
                        if (fromChip71 != 0 || fromChip72 != 0|| fromChip73 != 0)
                        {
                            // Any nonzero byte among the three stops the step with an error
                            // instead of overwriting it. For example, a device reading 0x05, 0x34,
                            // 0x12 while 0x0D is wanted fails here before any CMD6 is sent.
                            throw new ViperException(ErrorCodes.AlgoTestReferenceNotSet, string.Format("eCSD[71-73] Refresh Setup already contains values - from eMMC 0x{0:X2}, 0x{1:X2}, 0x{2:X2} ", fromChip71, fromChip72, fromChip73));
                        }

                        // CMD6 argument layout: access mode in bits 31-24, eCSD index in bits
                        // 23-16, new byte in bits 15-8. For index 71 (0x47) and value 0x0D, the
                        // lower three bytes are 0x470D00.
                        var cmd6Arg = (uint)SwitchModeFlag.WriteEcsdByte << 24 | (uint)71 << 16 | (uint)newValue71 << 8;
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6Arg, SdResponseType.R1B);

                        // Each CMD6 is followed by a busy wait before the next one is sent. A true
                        // result from WaitForCardNotBusy is treated as a timeout and aborts the
                        // sequence, and any bytes written before that point stay written.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Refresh Setting - Time out error.", _parms.DutId));
                        }

                        cmd6Arg = (uint)SwitchModeFlag.WriteEcsdByte << 24 | (uint)72 << 16 | (uint)newValue72 << 8;
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6Arg, SdResponseType.R1B);

                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Delay 1 - Time out error.", _parms.DutId));
                        }

                        cmd6Arg = (uint)SwitchModeFlag.WriteEcsdByte << 24 | (uint)73 << 16 | (uint)newValue73 << 8;
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6Arg, SdResponseType.R1B);

                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Delay 2 - Time out error.", _parms.DutId));
                        }
                        // Reads back into EcsdTempData, so VerifySettings compares the device
                        // state after the writes and not the snapshot used for the decision above.
                        ReadExtCsd();

                        VerifySettings(newValue71, newValue72, newValue73);

                        Logger.Info("DUT{0}: Configuration of Refresh with values: {1:X2}-{2:X2}-{3:X2} passed", _parms.DutId, newValue71, newValue72, newValue73);
                    }

                    break;

                // VerifyDevice reads the device's current eCSD and checks it.
                case EcsdJobOperation.VerifyDevice: // case added to be compliant with SetUp-file but could also be combined with LoadSetupDevice
                    // Compares the targets with a fresh read rather than with EcsdData. When
                    // Enabled is false, nothing is read or checked.
                    if (Enabled)
                    {
                        ReadExtCsd();
                        VerifySettings(newValue71, newValue72, newValue73);

                        Logger.Info("DUT{0}: Verify of Refresh with values: {1:X2}-{2:X2}-{3:X2} passed", _parms.DutId, newValue71, newValue72, newValue73);
                    }

                    break;

                case EcsdJobOperation.LoadSetupSettings:
                    // Loads only for the EmmcCommit load type. The device bytes become the
                    // property values, so later setup or verify runs target what the device held.
                    if (_parms.LoadType == LoadOperationFlag.EmmcCommit)
                    {
                        // Read back RefreshConfiguration for GUI
                        if (fromChip71 == 0x00)
                        {
                            // A low nibble other than 0x00, 0x05 or 0x0D matches no branch, so
                            // RefreshConfig and Enabled keep their earlier values.
                            RefreshConfig = SfValueRefreshSetup.RefreshDisabled;
                            Enabled = false;
                        }
                        else if (fromChip71 == 0x05)
                        {
                            RefreshConfig = SfValueRefreshSetup.RefreshEnabledNoRtc;
                            Enabled = true;
                        }
                        else if (fromChip71 == 0x0D)
                        {
                            RefreshConfig = SfValueRefreshSetup.RefreshEnabledInclRtc;
                            Enabled = true;
                        }


                        // Splits each delay byte back into its nibbles, for example 0x34 gives
                        // 0x30 and 0x04. A low nibble above 0x04 is still cast and stored, even
                        // though no SfValueBaseUnit member is named for it.
                        Delay1BaseValue = (SfValueBaseValue)(byte)(fromChip72 & 0xF0);
                        Delay1BaseUnit = (SfValueBaseUnit)(byte)(fromChip72 & 0x0F);
                        Delay2BaseValue = (SfValueBaseValue)(byte)(fromChip73 & 0xF0);
                        Delay2BaseUnit = (SfValueBaseUnit)(byte)(fromChip73 & 0x0F);

                        // Logs the masked chip byte next to the stored setting. The two differ
                        // when byte 71 held a value that matched no branch.
                        Logger.Info("   DUT{0} - Refresh Configuration = 0x{1:X2} - 0x{2:X2}", _parms.DutId, fromChip71, (byte)RefreshConfig);
                        Logger.Info("   DUT{0} - Delay 1 form chip = 0x{1:X2}, Stored as: 0x{2:X2}, 0x{3:X2}", _parms.DutId, fromChip72, (byte)Delay1BaseValue, (byte)Delay1BaseUnit);
                        Logger.Info("   DUT{0} - Delay 1 form chip = 0x{1:X2}, Stored as: 0x{2:X2}, 0x{3:X2}", _parms.DutId, fromChip73, (byte)Delay2BaseValue, (byte)Delay2BaseUnit);
                        Logger.Info("   DUT{0} - Refresh Configuration enable flag = {1}", _parms.DutId, Enabled);

                    }
                    break;
            }
        }

        /// <summary>
        /// Sends CMD8 and reads one 512-byte block into EcsdTempData, and a failed read is reported
        /// as a timeout. Both verify paths call this before VerifySettings so that the comparison
        /// uses current device data.
        /// </summary>
        private void ReadExtCsd()
        {
            // Read eCSD for verification of setting
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Compares the readback bytes with the targets in the order 71, 72, 73 and throws on the
        /// first mismatch. It uses the same masks as Run, so byte 71 is checked on its low nibble
        /// only.
        /// </summary>
        private void VerifySettings(byte newValue71, byte newValue72, byte newValue73)
        {
            var readBackValue = (byte)(_emmcEcsd.EcsdTempData[71] & ECsd71FwMask);

            if (readBackValue != newValue71)
            {
                throw new ViperException(ErrorCodes.EmmcSpecError, string.Format("eCSD[71] Refresh Config (R/W) Expected: 0x{0:X2} - from eMMC 0x{1:X2}", newValue71, readBackValue));
            }

            readBackValue = (byte)(_emmcEcsd.EcsdTempData[72] & ECsd72FwMask);

            if (readBackValue != newValue72)
            {
                throw new ViperException(ErrorCodes.EmmcSpecError, string.Format("eCSD[72] Delay 1 (R/W) Expected: 0x{0:X2} - from eMMC 0x{1:X2}", newValue72, readBackValue));
            }

            readBackValue = (byte)(_emmcEcsd.EcsdTempData[73] & ECsd73FwMask);

            if (readBackValue != newValue73)
            {
                throw new ViperException(ErrorCodes.EmmcSpecError, string.Format("eCSD[73] Delay 2 (R/W) Expected: 0x{0:X2} - from eMMC 0x{1:X2}", newValue73, readBackValue));
            }


        }

        /// <summary>
        /// Returns true when an error was added. The one rule it checks is the operation being
        /// enabled while byte 71 is set to RefreshDisabled, which would program the delays and
        /// leave refresh off.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorDetected = false;

            if (Enabled)
            {
                if (RefreshConfig == SfValueRefreshSetup.RefreshDisabled)
                {
                    errors.Add(new DriverValidationError(71,
                                                         "eCSD[71] operation is enabled but feature is still disabled. Remove the operation Enable flag or select a Refresh method."));
                    errorDetected = true;
                }
            }
            return errorDetected;
        }

        /// <summary>
        /// Reports no test errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Data and string exchange is not used by this step, so these return null.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }


    /// <summary>
    /// Rewrites delay bytes 72 and 73 on a device that may already hold values. Unlike the setup
    /// class, it does not require zero bytes first, leaves byte 71 alone, and takes its starting
    /// delays from the caller.
    /// </summary>
    [Serializable]
    public class EmmcAlgoMicronRefreshUpdate : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Full-byte masks, so every bit of bytes 72 and 73 is compared.
        /// </summary>
        private const byte ECsd72FwMask = 0xFF;
        private const byte ECsd73FwMask = 0xFF;

        private SdPhy.ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// Same nibble layout as the setup class's enums, but these are separate nested types, so a
        /// value of one is not assignable to the other without a cast.
        /// </summary>
        public enum SfValueBaseValue : int
        {
            [Description(" 1 ")]
            BaseUnit1 =   0x10,
            [Description(" 2 ")]
            BaseUnit2 =   0x20,
            [Description(" 3 ")]
            BaseUnit3 =   0x30,
            [Description(" 4 ")]
            BaseUnit4 =   0x40,
            [Description(" 5 ")]
            BaseUnit5 =   0x50,
            [Description(" 6 ")]
            BaseUnit6 =   0x60,
            [Description(" 7 ")]
            BaseUnit7 =   0x70,
            [Description(" 8 ")]
            BaseUnit8 =   0x80,
            [Description(" 9 ")]
            BaseUnit9 =   0x90,
            [Description(" 10 ")]
            BaseUnitA =   0xA0,
            [Description(" 11 ")]
            BaseUnitB =   0xB0,
            [Description(" 12 ")]
            BaseUnitC =   0xC0,
            [Description(" 13 ")]
            BaseUnitD =   0xD0,
            [Description(" 14")]
            BaseUnitE =   0xE0,
            [Description(" 15 ")]
            BaseUnitF =   0xF0,
        }

        public enum SfValueBaseUnit : int
        {
            [Description("x 1ms ")]
            BaseUnit1Ms   =   0x00,
            [Description("x 10ms ")]
            BaseUnit10Ms  =   0x01,
            [Description("x 100ms ")]
            BaseUnit100Ms =   0x02,
            [Description("x 1s ")]
            BaseUnit1S    =   0x03,
            [Description("x 10s ")]
            BaseUnit10S   =   0x04,
        }

        /// <summary>
        /// defaultValues must hold at least two bytes: index 0 gives the Delay 1 byte and index 1
        /// the Delay 2 byte, each split into nibbles. For example, 0x12 becomes BaseUnit1 and
        /// BaseUnit100Ms. A shorter array throws here.
        /// </summary>
        public EmmcAlgoMicronRefreshUpdate(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, byte[] defaultValues)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;


            Enabled = false;

            Delay1BaseValue = (SfValueBaseValue)(byte)(defaultValues[0] & 0xF0);
            Delay1BaseUnit = (SfValueBaseUnit)(byte)(defaultValues[0] & 0x0F);
            Delay2BaseValue = (SfValueBaseValue)(byte)(defaultValues[1] & 0xF0);
            Delay2BaseUnit = (SfValueBaseUnit)(byte)(defaultValues[1] & 0x0F);


        }

        public bool Optional
        {
            get { return false; }
        }

        [Configurable("eCSD[72] & eCSD[73] - Update Refresh Feature - Enable", ConfigurationAccess.Read | ConfigurationAccess.ScriptWrite, "To enable or disable the device Refresh Feature Update")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "eCSD[72] & eCSD[73] - Refresh Feature Update"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        [Configurable("eCSD[72] Bit7-4 (R/W) - Delay1 Base Value", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 1 Base Value Selection")]
        public SfValueBaseValue Delay1BaseValue { get; set; }

        [Configurable("eCSD[72] Bit3-0 (R/W) - Delay1 Base Unit", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 1 Base Unit Selection")]
        public SfValueBaseUnit Delay1BaseUnit { get; set; }

        [Configurable("eCSD[73] Bit7-4 (R/W) - Delay2 Base Value", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 2 Base Value Selection")]
        public SfValueBaseValue Delay2BaseValue { get; set; }

        [Configurable("eCSD[73] Bit3-0 (R/W) - Delay2 Base Unit", ConfigurationAccess.Read | ConfigurationAccess.LoadWrite, " Delay 2 Base Unit Selection")]
        public SfValueBaseUnit Delay2BaseUnit { get; set; }

        /// <summary>
        /// Uses the same job-type dispatch as the setup class, limited to bytes 72 and 73, with the
        /// targets built by the same nibble addition.
        /// </summary>
        public void Run()
        {
            var fromChip72 =  (byte)(_emmcEcsd.EcsdData[72]
                                                              & ECsd72FwMask);

            var fromChip73 =  (byte)(_emmcEcsd.EcsdData[73]
                                                              & ECsd73FwMask);

            var newValue72 = (byte)((byte)Delay1BaseValue + (byte)Delay1BaseUnit);
            var newValue73 = (byte)((byte)Delay2BaseValue + (byte)Delay2BaseUnit);

            switch (_parms.JobType)
            {
                case EcsdJobOperation.LoadSetupDevice:
                    Logger.Info("   DUT{0} - IGNORE Refresh Setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.SetupDevice:
                    // Work is done only when the operation is enabled and at least one delay byte
                    // differs from the device.
                    if (Enabled && (!(fromChip72 == newValue72)||
                        !(fromChip73 == newValue73) ))
                    {

                        // Each byte is written only if it differs, so changing just Delay 2 sends
                        // a single CMD6 for index 73. These calls pass an extra true argument to
                        // SendCommand, which the setup class does not pass.
                        if (fromChip72 != newValue72)
                        {
                            var cmd6Arg72 = (uint)SwitchModeFlag.WriteEcsdByte << 24 | (uint)72 << 16 | (uint)newValue72 << 8;
                            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6Arg72, SdResponseType.R1B, true);

                            // As in the setup class, a true result from the busy wait aborts with
                            // a timeout before the next write.
                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            {
                                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Delay 1 - Time out error.", _parms.DutId));
                            }
                        }

                        if (fromChip73 != newValue73)
                        {

                            var cmd6Arg73 = (uint)SwitchModeFlag.WriteEcsdByte << 24 | (uint)73 << 16 | (uint)newValue73 << 8;
                            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6Arg73, SdResponseType.R1B, true);

                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            {
                                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Delay 2 - Time out error.", _parms.DutId));
                            }
                        }

                        // The readback checks both bytes even when one was skipped, which confirms
                        // that the unchanged byte still holds its target.
                        ReadExtCsd();

                        VerifySettings(newValue72, newValue73);

                        Logger.Info("DUT{0}: Configuration of Refresh with values: {1:X2}-{2:X2} passed", _parms.DutId, newValue72, newValue73);
                    }

                    break;

                case EcsdJobOperation.VerifyDevice: // case added to be compliant with SetUp-file but could also be combined with LoadSetupDevice
                    // Checks a fresh read against the current delay properties. When Enabled is
                    // false, nothing is done.
                    if (Enabled)
                    {
                        ReadExtCsd();
                        VerifySettings(newValue72, newValue73);

                        Logger.Info("DUT{0}: Verify of Refresh with values: {1:X2}-{2:X2} passed", _parms.DutId, newValue72, newValue73);
                    }

                    break;

                case EcsdJobOperation.LoadSetupSettings:
                    // Copies the device's delay bytes into the properties. Enabled is left as it
                    // was, unlike the setup class, which derives it from byte 71.
                    if (_parms.LoadType == LoadOperationFlag.EmmcCommit)
                    {
                        Delay1BaseValue = (SfValueBaseValue)(byte)(fromChip72 & 0xF0);
                        Delay1BaseUnit = (SfValueBaseUnit)(byte)(fromChip72 & 0x0F);
                        Delay2BaseValue = (SfValueBaseValue)(byte)(fromChip73 & 0xF0);
                        Delay2BaseUnit = (SfValueBaseUnit)(byte)(fromChip73 & 0x0F);

                        Logger.Info("   DUT{0} - Delay 1 form chip = 0x{1:X2}, Stored as: 0x{2:X2}, 0x{3:X2}", _parms.DutId, fromChip72, (byte)Delay1BaseValue, (byte)Delay1BaseUnit);
                        Logger.Info("   DUT{0} - Delay 1 form chip = 0x{1:X2}, Stored as: 0x{2:X2}, 0x{3:X2}", _parms.DutId, fromChip73, (byte)Delay2BaseValue, (byte)Delay2BaseUnit);
                        Logger.Info("   DUT{0} - Refresh Configuration enable flag = {1}", _parms.DutId, Enabled);

                    }
                    break;
            }
        }

        /// <summary>
        /// Same CMD8 readback as the setup class, into the shared EcsdTempData buffer, with a
        /// failed read raised as a timeout.
        /// </summary>
        private void ReadExtCsd()
        {
            // Read eCSD for verification of setting
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Throws on the first of bytes 72 and 73 whose readback differs from its target. The
        /// full-byte masks make this an exact comparison.
        /// </summary>
        private void VerifySettings(byte newValue72, byte newValue73)
        {

            var readBackValue = (byte)(_emmcEcsd.EcsdTempData[72] & ECsd72FwMask);

            if (readBackValue != newValue72)
            {
                throw new ViperException(ErrorCodes.EmmcSpecError, string.Format("eCSD[72] Delay 1 (R/W) Expected: 0x{0:X2} - from eMMC 0x{1:X2}", newValue72, readBackValue));
            }

            readBackValue = (byte)(_emmcEcsd.EcsdTempData[73] & ECsd73FwMask);

            if (readBackValue != newValue73)
            {
                throw new ViperException(ErrorCodes.EmmcSpecError, string.Format("eCSD[73] Delay 2 (R/W) Expected: 0x{0:X2} - from eMMC 0x{1:X2}", newValue73, readBackValue));
            }


        }

        /// <summary>
        /// Has no rules to check and reports no errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorDetected = false;

            return errorDetected;
        }

        /// <summary>
        /// Reports no test errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Data and string exchange is not used by this step, so these return null.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
