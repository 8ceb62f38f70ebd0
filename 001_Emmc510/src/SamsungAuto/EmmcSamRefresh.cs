/*
 * Reads the refresh setting held in the low two bits of eCSD byte 126 and, depending on the job
 * type, writes it, verifies it, or copies it back into the configuration. For
 * InitializationScreenUpdateData, a differing value is written with CMD6, the card is waited on,
 * the eCSD is read again into EcsdTempData with CMD8, and the new bits are verified.
 * TestScreenUpdateData only compares. UnknownOrDoNothing under a WriteScreen load sets
 * RefreshValue and Enabled from the chip. Failures are raised as a ViperException with an error
 * code for timeout, verify failure or unsupported value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ViperExceptions;
using SdPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System.Collections.ObjectModel;
using AlgoFoundation;
using eMMC;


namespace eMMC510.SamsungAuto
{
    // Samsung specific eCSD[126] for refrsh
    [Serializable]
    public class EmmcSamRefresh : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        SdPhy.ISdApi _api;
        eMMC.EmmcParameters _parms;
        eMMC.EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// Keeps bits 1-0 only, so a raw byte of 0x06 reads as 2 and bits 7-2 never affect the
        /// comparisons.
        /// </summary>
        const byte ECsd126RefreshMask = 0x00000003;

        /// <summary>
        /// RefreshValue defaults to patrol read. Validate treats that default as unconfigured when
        /// the operation is disabled.
        /// </summary>
        public EmmcSamRefresh(SdPhy.ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            Enabled = false;

            RefreshValue = SfValueRefresh.RefreshPatrolRead_0X1;
        }

        public bool Optional => true;

        [Configurable("eCSD[126] - Refresh Settings - Enable", ConfigurationAccess.Test, "To enable or disable the operation on eCSD[126]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[126] - Refresh Register";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        [Configurable("eCSD[126] - Bit 1-0: Refresh Settings (R/W/E)", ConfigurationAccess.Release, "Refresh settings")]
        public SfValueRefresh RefreshValue { get; set; }

        /// <summary>
        /// Member order gives RefreshOff = 0, patrol read = 1 and data refresh = 2. The (byte)
        /// casts in Run compare these values against the masked eCSD bits, so reordering the
        /// members would break every comparison.
        /// </summary>
        public enum SfValueRefresh
        {
            [Description("0x0: Refresh OFF ")] RefreshOff,
            [Description("0x1: Refesh: Patrol Read")] RefreshPatrolRead_0X1,
            [Description("0x2: Refresh: Data Refresh")] RefreshDataRefresh_0X2,
        }

        public void Run()
        {
            // Taken from EcsdData, the eCSD copy present before Run starts. The write path reads
            // its after-write copy into EcsdTempData instead, so this value is never updated
            // during Run.
            byte fromChip126 = (byte)(_emmcEcsd.EcsdData[126] & ECsd126RefreshMask);

            switch (_parms.JobType)
            {
                case EcsdJobOperation.InitializationScreenInitialData:
                    Logger.Info("   DUT{0} - IGNORE Refresh Settings - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.InitializationScreenUpdateData:
                    Logger.Info("DUT{0}   Ecsd126 - Refresh Register ", _parms.DutId);
                    // Writes only when the chip differs, so a second run on a device that already
                    // holds the value sends no CMD6.
                    if (fromChip126 != (byte)RefreshValue)
                    {
                        Logger.Info("DUT{0}: CMD6: Refresh Settings with value: {1}", _parms.DutId, (byte)RefreshValue);

                        // Access: write byte (bits 25-24), index 126 (bits 23-16), value (bits 15-8)
                        uint ecsd126SwitchRefreshFuncRef;
                        // Each enum member has its own fixed CMD6 argument, laid out as the
                        // comment above describes. A RefreshValue outside the three members
                        // reaches the else branch and throws before anything is sent.
                        if (RefreshValue ==  SfValueRefresh.RefreshOff)
                            ecsd126SwitchRefreshFuncRef = 58589184;
                        else if (SfValueRefresh.RefreshPatrolRead_0X1 ==  RefreshValue)
                            ecsd126SwitchRefreshFuncRef = 58589440;
                        else if (SfValueRefresh.RefreshDataRefresh_0X2 ==  RefreshValue)
                            ecsd126SwitchRefreshFuncRef = 58589696;
                        else
                            throw new ViperException(ErrorCodes.InvalidParameterValue, string.Format("eCSD[126] - Unsupported Refresh Value: {0}", RefreshValue));

                        // Uses a type 1b response, under which the card can signal busy, hence the
                        // wait directly after.
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, ecsd126SwitchRefreshFuncRef, SdResponseType.Type1b);

                        // A true result from WaitForCardNotBusy is treated as a timeout and stops
                        // the write before any read-back.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            throw new ViperException(ErrorCodes.OperationTimedOut, string.Format("DUT{0}: CMD6 - Set Refresh Settings - Time out error.", _parms.DutId));

                        // Re-reads the whole eCSD into EcsdTempData so the check below sees what
                        // the card now reports, not the cached EcsdData.
                        ReadExtCSD();

                        byte verStusNew = (byte)(_emmcEcsd.EcsdTempData[126] & ECsd126RefreshMask);

                        // Compares the masked read-back bits with the requested enum value; a
                        // mismatch throws VerifyFailed and skips the success log.
                        if (verStusNew != (byte)RefreshValue)
                            throw new ViperException(ErrorCodes.VerifyFailed, string.Format("eCSD[126] Refresh Settings (R/W/E) Expected: {0} - from eMMC {1}", RefreshValue, verStusNew));

                        Logger.Info("DUT{0}: CMD6: Configuration of Refresh Settings with value: {1} passed", _parms.DutId, (byte)RefreshValue);
                    }
                    break;

                case EcsdJobOperation.TestScreenUpdateData:
                    Logger.Info("DUT{0}   eCSD[126] - Verify only - Refresh Settings = {1}  ", _parms.DutId, RefreshValue);
                    // Verify-only path: sends no command and compares the pre-run EcsdData bits
                    // directly.
                    if (fromChip126 != (byte)RefreshValue)
                    {
                        throw new ViperException(ErrorCodes.VerifyFailed, string.Format("eCSD[126] Refresh Settings (R/W/E) Expected: {0} - from eMMC {1}", RefreshValue, fromChip126));
                    }
                    Logger.Info("DUT{0}: CMD6: Verify of Refresh Settings with value: {1} passed", _parms.DutId, (byte)RefreshValue);

                    break;

                case EcsdJobOperation.UnknownOrDoNothing:
                    // Only a WriteScreen load copies the chip's setting into the configuration;
                    // other load types leave RefreshValue and Enabled untouched.
                    if (_parms.LoadType == LoadOperationFlag.WriteScreen)
                    {
                        // Maps 0, 1 and 2 to the matching member, turning Enabled off only for
                        // refresh off. A masked value of 3 matches no branch and keeps the
                        // previous RefreshValue and Enabled, which the two log lines then report.
                        if (fromChip126 == 0)
                        {
                            RefreshValue = SfValueRefresh.RefreshOff;
                            Enabled = false;
                        }
                        else if (fromChip126 == 1)
                        {
                            RefreshValue = SfValueRefresh.RefreshPatrolRead_0X1;
                            Enabled = true;
                        }
                        else if (fromChip126 == 2)
                        {
                            RefreshValue = SfValueRefresh.RefreshDataRefresh_0X2;
                            Enabled = true;
                        }

                        Logger.Info("   DUT{0} - Refresh Settings = {1} - {2}", _parms.DutId, fromChip126, RefreshValue);
                        Logger.Info("   DUT{0} - Refresh Settings enable flag = {1}", _parms.DutId, Enabled);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends CMD8 and reads one 0x200-byte block into EcsdTempData, leaving EcsdData as it was.
        /// A failed read is reported as a timeout.
        /// </summary>
        private void ReadExtCSD()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.Type1);
            var result = _api.ReadDataEcsd(0x001, 0x200, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            if (result.Fail)
            {
                throw new ViperException(ErrorCodes.OperationTimedOut, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds an informational entry, code 0x7E (126), when a non-default value is set while
            // the operation is disabled. It still returns false either way.
            if (!Enabled && RefreshValue != SfValueRefresh.RefreshPatrolRead_0X1)
            {
                errors.Add(new DriverValidationError(0x7E,
                "FYI: eCSD[126] feature is set, but operation is not enabled. This configuration will not be touched."));
            }
            return false;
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

        public string Put(string cmd)
        {
            string result = "unknown command";
            // Either command enables the operation and answers "ok"; any other text returns
            // "unknown command".
            if ((cmd == "algo_lfm") || (cmd == "algo_read"))
            {
                Enabled = true;
                result = "ok";
            }
            return result;
        }
    }

}
