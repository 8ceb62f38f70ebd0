/*
 * Applies Product State Awareness (PSA) settings on an eMMC device through ExtCSD bytes 17, 22–25
 * and 133, checks the result, and records the chosen mode for later stages. Run branches on the
 * job type. The program-and-verify path checks the device's supported modes and current state from
 * the cached EcsdData snapshot, writes each byte with CMD6, and confirms each write with CMD13. It
 * then re-reads the ExtCSD into EcsdTempData and compares every byte it wrote. The other paths
 * only set PsaModeFlags or load the settings from a master device's snapshot. Validate checks that
 * the configured properties agree with each other, and PutData sets the pre-loading size.
 */
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using Sd;
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using ViperExceptions;
using AlgoFoundation;
using System.ComponentModel;

namespace MMC510
{
    /// <summary>
    /// Holds its settings in configurable properties and private fields, so the same instance
    /// carries one setup through Validate and Run. Run sends real device commands unless simulation
    /// is on.
    /// </summary>
    [Serializable]
    public class EmmcAlgo510MicronPsaOperation : IRun, IOperation
    {
        /// <summary>
        /// A single logger shared by every instance; each message carries the DUT id so output from
        /// several devices can be told apart.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every CMD6, CMD8 and CMD13 goes through this interface. When the arguments are built,
        /// the ExtCSD index goes in bits 23:16 and the value byte in bits 15:8.
        /// </summary>
        private ISdApi _api = null;
        private EmmcParameters _parms = null;
        /// <summary>
        /// EcsdData is the ExtCSD snapshot read before Run and drives the support and state checks.
        /// EcsdTempData is refilled by ReadExtCsd and is what the post-write verification reads.
        /// </summary>
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Stays 0 unless the PsaDataSize setter or PutData command 1 assigns it. A zero size makes
        /// Run's setup throw and Validate fail when the operation is enabled.
        /// </summary>
        private UInt32 _psaDatasize;
        /// <summary>
        /// A value of 0 makes the final eCSD[133] wait fall back to five times BusyTimeoutMs.
        /// </summary>
        private Int32 _timeout;
        /// <summary>
        /// When true, the eCSD[17] write also sets bit 6, which the log names hybrid PSA.
        /// </summary>
        private bool _hybridPsa;
        /// <summary>
        /// Only Validate reads this, and it can add an informational entry but never turns the
        /// result into an error.
        /// </summary>
        private bool _enforcePsa;

        // Define Micron constants
        private const byte Ecsd17ManualUserModeSupportedMask = 0x01;
        /// <summary>
        /// Bits 0 and 1 of the device's own eCSD[17] report manual and automatic support. Run
        /// refuses a mode whose bit is clear.
        /// </summary>
        private const byte Ecsd17AutomaticUserModeSupportedMask = 0x02;

        // Constructor
        public EmmcAlgo510MicronPsaOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, int timeout, bool hybridPsa, bool enforcePsa)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Starts disabled and in manual mode, so Validate passes on a fresh instance with
            // Enabled false.
            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
            PsaModeFlag = PsaMode.PsaModeManual;
            _timeout = timeout;
            _hybridPsa = hybridPsa;
            _enforcePsa = enforcePsa;
        }

        /// <summary>
        /// The operation is optional and changes device registers, so it must run serially with
        /// other operations.
        /// </summary>
        public bool Optional => true;

        [Configurable("eCSD[17] - Product State Awareness Setup - Enable", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Enabled | DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadData, "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[17] - Product State Awareness Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        /// <summary>
        /// The values are bit positions inside eCSD[17]: 0x10 is bit 4. Run's setup path always
        /// sets bit 4 and never reads this property. Only Validate and the master read consult it.
        /// </summary>
        public enum PsaEnablement
        {
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0x00,
            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = 0x10,
        }

        [DataIO.Viper.DriverInterface.Driver.Configurable("eCSD[17] - Bit 4: PSA enable (E/R/W)", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Write | DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadData, "Enablement for PSA - Product State Awareness")]
        public PsaEnablement PsaEnablementFlag { get; set; }

        /// <summary>
        /// 0x20 is bit 5 of eCSD[17]. Manual mode leaves it clear, and automatic mode sets it both
        /// in the eCSD[17] write and in the expected read-back.
        /// </summary>
        public enum PsaMode
        {
            [Description("'0': Manual Mode is selected (default) ")]
            PsaModeManual = 0x00,
            [Description("0x1: Auto mode is enabled ")]
            PsaModeAutomatic = 0x20,
        }

        [DataIO.Viper.DriverInterface.Driver.Configurable("eCSD[17] - Bit 5: PSA Mode (E/R/W)", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Write | DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadData, "Mode selection for PSA - Manual or Automatic mode")]
        public PsaMode PsaModeFlag { get; set; }

        /// <summary>
        /// Run splits the value into four little-endian bytes for eCSD[22..25]. For example,
        /// 0x00001234 becomes eCSD[22]=0x34 and eCSD[23]=0x12, with 0x00 written to eCSD[24] and
        /// eCSD[25].
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.Configurable("eCSD[25:22]: PreLoading Data Size (E/R/W_P)", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Write | DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadData, "PSA PRE LOADING DATA SIZE", 6)]
        // eCSD[25-22]: PRE_LOADING_DATA_SIZE - This field defines the Size of the data to be pre-loaded
        public UInt32 PsaDataSize
        {
            get { return _psaDatasize; }
            set { _psaDatasize = value; }
        }

        // Implement the Run method
        public void Run()
        {
            // Returning here skips the reset below, so in simulation PsaModeFlags keeps whatever
            // value it already had.
            if (_parms.Simulate)
                return;

            UInt32 arg;
            // Cleared first, so a job type that sets nothing, or a setup that throws partway,
            // leaves the flags at 0.
            _parms.PsaModeFlags = 0;
            // get the data of 'PsaDatasize' in a byte array
            Byte[] arg_byte = new byte[4]
            {
                (byte)(_psaDatasize >> 0 * 8),
                (byte)(_psaDatasize >> 1 * 8),
                (byte)(_psaDatasize >> 2 * 8),
                (byte)(_psaDatasize >> 3 * 8)
            };

            // Only the three job types below do anything. Any other type just leaves PsaModeFlags
            // at 0.
            switch (_parms.JobType)
            {
                case EcsdJobOperation.EmmcEcsdSetProgVerify:
                    {
                        // The bytes are logged most significant first, so 0x00001234 prints as
                        // 00-00-12-34.
                        Logger.Info("DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X2}-{2:X2}-{3:X2}-{4:X2}", _parms.DutId, arg_byte[3], arg_byte[2], arg_byte[1], arg_byte[0]);

                        // Step 1: Validate PSA data size
                        if (_psaDatasize == 0)
                            throw new ViperException(ErrorCodes.AlorithmFailed, string.Format("DUT{0}: Invalid PSA data size - Size = 0x{1:X}", _parms.DutId, _psaDatasize));
                        // Step 2, check if the selected device supports Manual Mode.
                        if ((PsaModeFlag == PsaMode.PsaModeManual) && ((_emmcEcsd.EcsdData[17] & Ecsd17ManualUserModeSupportedMask) == 0))
                            throw new ViperException(ErrorCodes.AlorithmFailed, string.Format("DUT{0} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Manual Mode' - from eMMC: eCSD[17]:{1}", _parms.DutId, _emmcEcsd.EcsdData[17]));

                        // The two support checks are exclusive because PsaModeFlag has only these
                        // two values, so exactly one of the masks is tested.
                        if ((PsaModeFlag == PsaMode.PsaModeAutomatic) && ((_emmcEcsd.EcsdData[17] & Ecsd17AutomaticUserModeSupportedMask) == 0))
                            throw new ViperException(ErrorCodes.AlorithmFailed, string.Format("DUT{0} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Automatic Mode' - from eMMC: eCSD[17]:{1}", _parms.DutId, _emmcEcsd.EcsdData[17]));

                        // Step 3: Make sure to start PSA from NORMAL(Field) state
                        if ((_emmcEcsd.EcsdData[133] != 0x00) && (_emmcEcsd.EcsdData[133] != 0x03))
                            throw new ViperException(ErrorCodes.AlorithmFailed, string.Format("DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{1} ", _parms.DutId, _emmcEcsd.EcsdData[133]));

                        // Step 4. 'CMD6 - Set PSA Enable - eCSD[17] Bit 4 = '1' 
                        UInt32 switchValue = 0x1000;
                        // The value byte is assembled in bits 15:8. 0x1000 puts 0x10 (bit 4, PSA
                        // enable) there, and the hybrid flag adds bit 6.
                        if (_hybridPsa)
                        {
                            Logger.Info("DUT{0}: CMD6: Enable HYBRID PSA - eCSD[17] - Bit 6 = '1'", _parms.DutId);
                            switchValue |= 0x4000;
                        }

                        // Set PSA Mode
                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[17] - Bit 5 = '0'", _parms.DutId);
                        }
                        else
                        {
                            // Adds bit 5 to the value byte only for automatic mode; manual mode
                            // leaves bit 5 at 0.
                            switchValue |= 0x2000;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Automatic - eCSD[17] - Bit 5 = '1'", _parms.DutId);
                        }

                        // keep the lower nibble of eCSD[17] as read from the device
                        arg = 0x03110000u + switchValue + ((_emmcEcsd.EcsdData[17] & 0x0Fu) << 8);
                        // Access mode 0x03 writes the whole byte at index 0x11 (17). For example,
                        // a device eCSD[17] of 0x03 in automatic mode without hybrid gives
                        // 0x03110000 + 0x3000 + 0x0300 = 0x03113300, so the byte becomes 0x33 and
                        // the support bits are kept. The parts never overlap, so the additions act
                        // like ORs.
                        Logger.Info("DUT{0}: PSA: set eCSD[17] = 0x{1:X8} ", _parms.DutId, arg);
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, true);

                        // Step 6, wait for eMMC to be ready. (post SWITCH command to enable PSA)
                        // perform the wait operation (to monitor busy complete / CRC operation)
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                        {
                            // A true result from WaitForCardNotBusy is treated as a timeout. Card
                            // status is checked first so that a failed switch reported by the
                            // device is thrown as that error instead of the timeout.
                            CheckSwitchResponse();
                            throw new ViperException(ErrorCodes.TestTimeOut, string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                        }

                        // Step 7, check for any command errors
                        // a blank response automatic 6
                        CheckSwitchResponse();

                        // Step 8, set the pre-loading data size
                        Logger.Info("DUT{0}: PSA - set pre-LoadSize ", _parms.DutId);
                        // Writes one byte per CMD6 because each SWITCH carries a single value
                        // byte. Each write must finish and pass the status check before the next
                        // index is written.
                        for (byte i = 0; i < 4; i++)
                        {
                            // For i = 1 and size 0x00001234, this gives 0x03000000 + (23 << 16) +
                            // (0x12 << 8) = 0x03171200.
                            arg = 0x03000000u + ((22u + i) << 16) + ((uint)arg_byte[i] << 8);
                            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, true);

                            // perform the wait operation (to monitor busy complete / CRC operation)
                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                                throw new ViperException(ErrorCodes.TestTimeOut, string.Format("DUT{0}: CMD6 - Set PSA mode Size - Time out error.", _parms.DutId));

                            // Step 9, check for command errors processing the SWITCH command
                            CheckSwitchResponse();
                        }

                        // Index 0x85 is 133. Manual mode writes 0x01 and automatic mode writes
                        // 0x03, the same values the read-back check and PsaModeFlags expect.
                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            // eCSD[133] = 0x01
                            arg = 0x03850100;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x01", _parms.DutId);
                        }
                        else
                        {
                            // eCSD[133] = 0x03
                            arg = 0x03850300;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x03", _parms.DutId);
                        }

                        // This wait alone can use the caller's timeout, since it is the step that
                        // changes the device's state.
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, true);

                        // perform the wait operation (to monitor busy complete / CRC operation)
                        if (_api.WaitForCardNotBusy(_timeout == 0 ? _parms.BusyTimeoutMs * 5 : _timeout))
                        {
                            // As with the enable write, status is checked before the timeout is
                            // reported.
                            CheckSwitchResponse();
                            throw new ViperException(ErrorCodes.TestTimeOut, string.Format("DUT{0}: CMD6 - Set PSA state - Time out error.", _parms.DutId));
                        }

                        // Step 9, check for command errors processing the SWITCH command
                        CheckSwitchResponse();

                        // Step 10, read all PreLoading data
                        ReadExtCsd();

                        // step 11a, verify PSA mode was enabled
                        if ((_emmcEcsd.EcsdTempData[17] & 0x10) != 0x10)
                            throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[17] - Bit4: PSA enable bit is not set - from eMMC {0}", _emmcEcsd.EcsdTempData[17]));

                        // All checks compare EcsdTempData, which the ReadExtCsd call just above
                        // has refilled from the device, not the snapshot used before the writes.
                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            // step 11b, verify PSA mode was select
                            if ((_emmcEcsd.EcsdTempData[17] & 0x20) != 0)
                                throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[17] - Bit5: PSA mode bit is not set to '0' - from eMMC {0}", _emmcEcsd.EcsdTempData[17]));

                            // step 11c, verify PSA status was used with Manual Mode
                            if (_emmcEcsd.EcsdTempData[133] != 0x01)
                                throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[133]: PSA status is not set to '0x01' - from eMMC {0}", _emmcEcsd.EcsdTempData[0x85]));
                            
                        }
                        else
                        {
                            // step 11b, verify PSA mode was select
                            if ((_emmcEcsd.EcsdTempData[17] & 0x20) == 0)
                                throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[17] - Bit5: PSA mode bit is not set to '1' - from eMMC {0}", _emmcEcsd.EcsdTempData[17]));

                            // step 11c, verify PSA status was used with Automatic Mode
                            if (_emmcEcsd.EcsdTempData[133] != 0x03)
                                throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[133]: PSA status is not set to '0x03' - from eMMC {0}", _emmcEcsd.EcsdTempData[0x85]));
                        }

                        // step 11d, verify of PSA Pre Load value
                        for (byte i = 0; i < 4; i++)
                        {
                            // Checks byte by byte in the same little-endian order used for the
                            // writes, so a device that stored the size with its bytes reversed
                            // fails here.
                            if (_emmcEcsd.EcsdTempData[22 + i] != arg_byte[i])
                                throw new ViperException(ErrorCodes.Md200RegContentMisMatch, string.Format("eCSD[25-22]: PRE_LOADING_DATA_SIZE error (R/W/E) Expected:{0}-{1}-{2}-{3} - from eMMC {4}-{5}-{6}-{7} - from eMMC {0}", arg_byte[3], arg_byte[2], arg_byte[1], arg_byte[0], _emmcEcsd.EcsdTempData[25], _emmcEcsd.EcsdTempData[24], _emmcEcsd.EcsdTempData[23], _emmcEcsd.EcsdTempData[22]));
                        }

                        // Reached only when every check passed. Later stages get 1 for manual or 3
                        // for automatic, matching the value written to eCSD[133].
                        _parms.PsaModeFlags = (PsaModeFlag == PsaMode.PsaModeManual) ? 1 : 3;

                        Logger.Info("DUT{0}: Set PSA Mode Flags set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                        break;
                    }
                case EcsdJobOperation.EmmcEcsdSetVerify:
                    {
                        // Sends no commands and trusts the configured mode, so a verify-only job
                        // sees the same flag value a full setup would have set.
                        _parms.PsaModeFlags = (PsaModeFlag == PsaMode.PsaModeManual) ? 1 : 3;
                        Logger.Info("DUT{0}: Verify Only - Set PSA Mode Flags set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                        break;
                    }
                case EcsdJobOperation.EmmcEcsdAccessRead:
                    {
                        // Loads settings only on a master run. Other load types leave the
                        // properties as configured.
                        if (_parms.LoadType == LoadOperationFlag.LoadOperationMasterRun)
                        {
                            Logger.Info("   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ", _parms.DutId, _emmcEcsd.EcsdData[17], _emmcEcsd.EcsdData[133]);

                            // Resets to disabled and manual first, so any eCSD[133] value other
                            // than 0x02 or 0x03 leaves the operation off.
                            Enabled = false;
                            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
                            PsaModeFlag = PsaMode.PsaModeManual;

                            // This reads the pre-run snapshot. In it, 0x02 is taken as manual mode
                            // and 0x03 as automatic, and either one enables the operation with bit
                            // 4 on.
                            if (_emmcEcsd.EcsdData[133] == 0x02)
                            {
                                Logger.Info("   DUT{0} - PSA Manual Mode enabled ", _parms.DutId);
                                Enabled = true;
                                PsaEnablementFlag = PsaEnablement.PsaEnableOn;
                                PsaModeFlag = PsaMode.PsaModeManual;
                            }
                            else if (_emmcEcsd.EcsdData[133] == 0x03)
                            {
                                Logger.Info("   DUT{0} - PSA Automatic Mode enabled ", _parms.DutId);
                                Enabled = true;
                                PsaEnablementFlag = PsaEnablement.PsaEnableOn;
                                PsaModeFlag = PsaMode.PsaModeAutomatic;
                            }
                            else
                            {
                                Logger.Info("   DUT{0} - PSA Mode NOT enabled ", _parms.DutId);
                            }
                        }
                        break;
                    }
            }
        }

        // validate the values for Enablement, data search eg
        // [Enablement] = 16, but no data added to eCSD[22-18]
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true if at least one blocking entry was added. Several entries can be
            // collected in one call.
            bool hasError = false;
            if (Enabled == false)
            {
                // if the device requires Product State Awareness and data has been added,
                // but the eCSD[17] - Product State Awareness Setup is not enabled - issue an info
                if ((_enforcePsa == true) && (_psaDatasize != 0) && (Convert.ToInt32(_parms.BaseAlgoRef.JobProcessEnum) == 0))
                {
                    // Informational only: it is added when PSA is enforced, a size is present and
                    // the job process enum converts to 0, and hasError stays unchanged.
                    errors.Add(new DriverValidationError(0, "INFO: eCSD[17] - This device requires Product State Awareness to be enabled."));
                }
                // 5.3.1.0 - add error if user tries to add data, and not enable the algo
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    // Enablement on or automatic mode while the operation itself is disabled
                    // counts as an error, since Run would never apply those settings.
                    errors.Add(new DriverValidationError(0, "Info: eCSD[17] - Bit4 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    hasError = true;
                }
                if (PsaModeFlag == PsaMode.PsaModeAutomatic)
                {
                    errors.Add(new DriverValidationError(0, "Info: eCSD[17] - Bit5 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    hasError = true;
                }

            }
            else // Enabled == True
            {
                // check to make sure PSA operation was selected for eCSD[17]
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOff)
                {
                    // With the operation enabled, the bit-4 setting, a non-zero size, and a size
                    // no larger than MaxPreLoadSize are checked independently, so one call can
                    // report all three problems.
                    errors.Add(new DriverValidationError(17, "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    hasError = true;
                }
                // if PSA is enabled, but No data is added to eCSD[22-18] - issue an error
                if (_psaDatasize == 0)
                {
                    string strErrMsg = string.Format("ERROR: eCSD[22-18] PSA error - no data has been added. ");
                    errors.Add(new DriverValidationError(17, strErrMsg));
                    hasError = true;
                }
                // if the data being added in eCSD[18-22] > MAX_PRE_LOADING_DATA_SIZE - then add an error
                if (_psaDatasize > _parms.MaxPreLoadSize)
                {
                    // The limit comes from the parameters and is not re-read from the device here.
                    string strErrMsg = string.Format("ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{0:X} sectors) is greater than the MAX_PRE_LOADING_DATA_SIZE (0x{1:X} sectors) ", _psaDatasize, _parms.MaxPreLoadSize);
                    errors.Add(new DriverValidationError(17, strErrMsg));
                    hasError = true;
                }
            }
            // Informational entries can be present while the result is still false.
            return hasError;
        }

        /// <summary>
        /// Always reports no failure and adds nothing to the collection.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Always returns null whatever the input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// The input is read as little-endian 32-bit fields: bytes 0–3 are a command id, 4–7 a data
        /// size, and 8–11 a payload. Input shorter than 8 bytes throws an index error, as does a
        /// command-1 input of size 12 that is shorter than 12 bytes.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            // The four-byte reply starts all zero. Only byte 0 is ever changed, and only to 1 when
            // command 1 has the wrong size.
            byte[] rt = new byte[4];
            Int64 cmdId = 0;
            Int64 dataSize = 0;
            Int64 arg = 0;
            for (uint i = 0; i < 4; i++)
            {
                cmdId |= ((Int64)dat[i] << (int)(i * 8));
            }
            for (uint i = 0; i < 4; i++)
            {
                dataSize |= ((Int64)dat[4 + i] << (int)(i * 8));
            }
            // command 1: set input data
            if (cmdId == 1)
            {
                // The size must be exactly 12. For example, 01 00 00 00 0C 00 00 00 00 10 00 00
                // sets the pre-loading size to 0x1000.
                if (dataSize == 12)
                {
                    for (uint i = 0; i < 4; i++)
                    {
                        arg |= ((Int64)dat[8 + i] << (int)(i * 8));
                    }
                    // The value replaces any size set through the PsaDataSize property.
                    _psaDatasize = (UInt32)arg;
                }
                else
                {
                    // Operation completed with ERROR
                    rt[0] = 1;
                }
            }
            // Any command id other than 1 is ignored and gets the all-zero reply.
            return rt;
        }

        /// <summary>
        /// Always returns null whatever the message.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Either recognised command only turns the operation on. No command here turns it off, and
        /// any other string is answered with "unknown command".
        /// </summary>
        public string Put(string cmd)
        {
            string rt = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                rt = "ok";
            }
            return rt;
        }



        /// <summary>
        /// Called after each CMD6. It asks for the card status with CMD13 at the parameters' RCA.
        /// </summary>
        private void CheckSwitchResponse()
        {
            SdResponse rsp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            // ResponseData[0] holds status bits 7:0. Bit 7 is SWITCH_ERROR in eMMC card status, so
            // a set bit means the previous SWITCH was rejected.
            if ((rsp.ResponseData[0] & 0x80) == 0x80)
            {
                // Re-reads and logs the register before throwing, so the logs show the device's
                // values at the time of failure. A read timeout here throws instead of the switch
                // error.
                ReadExtCsd();
                throw new ViperException(ErrorCodes.ChecksumBad, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed - ResponseData[31-0]: {1:X2}-{2:X2}-{3:X2}-{4:X2}", _parms.DutId, rsp.ResponseData[3], rsp.ResponseData[2], rsp.ResponseData[1], rsp.ResponseData[0]));
            }
        }

        /// <summary>
        /// Fills EcsdTempData with a fresh ExtCSD and leaves the EcsdData snapshot untouched. Its
        /// callers rely on this to compare before and after the writes.
        /// </summary>
        private void ReadExtCsd()
        {
            // CMD8 - Send EXT CSD
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);
            // The arguments 1 and 512 match the single 512-byte ExtCSD block. A failed status is
            // reported as a timeout.
            var status = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.TestTimeOut, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
            // Logs the PSA fields right after the read so both successful and failed runs record
            // the register contents.
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[17]);
            Logger.Info("DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[21], _emmcEcsd.EcsdTempData[20], _emmcEcsd.EcsdTempData[19], _emmcEcsd.EcsdTempData[18]);
            Logger.Info("DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[25], _emmcEcsd.EcsdTempData[24], _emmcEcsd.EcsdTempData[23], _emmcEcsd.EcsdTempData[22]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[133]);
        }

    }
}
