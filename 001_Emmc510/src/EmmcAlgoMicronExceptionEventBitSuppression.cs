/*
 * Controls bit 0 of eCSD byte 124, the exception event suppression setting, according to the job
 * type. The load path switches the bit with CMD6 only when the run is enabled and the cached value
 * differs, then re-reads the eCSD and checks it. The verify path always re-reads before comparing.
 * The read-only path copies the device bit into the properties. ReadExtCsd fills EcsdTempData,
 * which VerifySettings then inspects, so the two always run in that order.
 */
using AlgoEmmc;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoEmmc500;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using eMMC;
using SdPhy;

namespace eMMC510
{
    [Serializable]
    public class EmmcAlgoMicronExceptionEventBitSuppression : IRun
    {
        #region Declarations

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only bit 0 is compared, and the enum values 0 and 1 match that bit directly.
        /// </summary>
        private const byte E_CSD124_MASK = 0x1; // E_CSD_124 & EXCEPTION_EVENT_SUPPRESSION Mask

        private const byte E_CSD124_INDEX = 124; // eCSD byte index of the suppression setting
        private const byte CMD6_ACCESS_SET_BITS = 0x1; // CMD6 access mode: set bits
        private const byte CMD6_ACCESS_CLEAR_BITS = 0x2; // CMD6 access mode: clear bits

        public enum SfValueExceptionEventBitSuppression
        {
            [Description("0x00: Disabled (default) ")]
            Disabled = 0, // 0X00 Exception Event Bit Supression Disabled (Default)

            [Description("0x01: Enabled ")]
            Enabled = 1, // 0x01: Exception Event Bit Supression Enabled
        }
        #endregion

        private ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        public EmmcAlgoMicronExceptionEventBitSuppression(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Enabled starts false, so load and verify jobs do nothing until it is set through
            // configuration or the read-only path.
            Enabled = false;
            ExceptionEventBitSuppressionConfig = 
                SfValueExceptionEventBitSuppression.Disabled; // Disabled - default setting
        }

        #region Common Properties
        public bool Optional => false;

        [Configurable("eCSD[124] - Exception Event Suppression - Enable:", ConfigurationAccess.Enable,
            "To enable or disable the device Exception Event Suppression Setup")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[124] - Exception Event Suppression";


        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        #endregion

        #region Configurable Properties

        [Configurable("eCSD[124] Bit7-0 (R/W)", ConfigurationAccess.ReadOnly,
          " Exception Event Bit Supression Setu")]
        [DependentConfigurable("eCSD[124] - Exception Event Suppression - Enable:", Condition.DependentEquals, true)]
        public SfValueExceptionEventBitSuppression ExceptionEventBitSuppressionConfig { get; set; } 

        #endregion

        #region IDriver Members

        /// <summary>
        /// Run algorithm
        /// </summary>
        public void Run()
        {
            // This value comes from the cached EcsdData image and drives only the load and
            // read-only decisions.
            byte eCsdValue = (byte)(_emmcEcsd.EcsdData[E_CSD124_INDEX] & E_CSD124_MASK);

            switch (_parms.JobType)
            {
                case EcsdJobOperation.LoadAndConfigure:
                    // No command and no re-read happen when the run is disabled or the cached bit
                    // already matches the configuration.
                    if (Enabled && eCsdValue != (byte)ExceptionEventBitSuppressionConfig)
                    {
                        uint cmdArguments;
                        // Disabled uses clear-bits access with mask 0x01, giving argument
                        // 0x027C0100; Enabled uses set-bits access, giving 0x017C0100.
                        if (ExceptionEventBitSuppressionConfig == 0)
                            cmdArguments = SwitchArgument(CMD6_ACCESS_CLEAR_BITS, E_CSD124_INDEX, E_CSD124_MASK);
                        else
                        {
                            cmdArguments = SwitchArgument(CMD6_ACCESS_SET_BITS, E_CSD124_INDEX, E_CSD124_MASK);
                        }

                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc,
                            cmdArguments,
                            SdResponseType.R1b);

                        // A true result from WaitForCardNotBusy throws, so the eCSD is not re-read
                        // after a failed wait.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            throw new ViperException(ErrorCodes.Timeout,$@"DUT{_parms.DutId}: CMD6 - Set Refresh Setting - Time out error.");
                      
                        // The result is confirmed from a fresh device read rather than from the
                        // cached image checked above.
                        ReadExtCsd();
                        VerifySettings();
                    }
                    break;
                case EcsdJobOperation.VerifyOnly:
                    // This path reads the device's current eCSD and compares it.
                    if (Enabled)
                    {
                        // Unlike the load path, verification always reads the device first and
                        // does not look at the cached value.
                        ReadExtCsd();
                        VerifySettings();
                    }
                    break;
                case EcsdJobOperation.LoadConfigNotRequired:  
                    break;
                case EcsdJobOperation.ReadOnly:
                    // Both the property and Enabled follow the device bit, so a device reading 0
                    // leaves the run disabled for any later load or verify job.
                    if (_parms.LoadType == LoadOperationFlag.LoadEcsdAndCoFromExtCsd)
                    {
                        if (eCsdValue == 0)
                        {
                            ExceptionEventBitSuppressionConfig = SfValueExceptionEventBitSuppression.Disabled;
                            Enabled = false;
                        }
                        else
                        {
                            ExceptionEventBitSuppressionConfig = SfValueExceptionEventBitSuppression.Enabled;
                            Enabled = true;
                        }
                        Logger.Info($"   DUT{_parms.DutId} - ExceptionEventBitSuppression Configuration = 0x{eCsdValue:X2}");
                    }
                    break;
            }
        }

        #region Private Methods

        /// <summary>
        /// Packs access into bits 31-24, index into 23-16 and value into 15-8, with the low byte
        /// zero.
        /// </summary>
        private static uint SwitchArgument(byte access, byte index, byte value)
        {
            return ((uint)access << 24) | ((uint)index << 16) | ((uint)value << 8);
        }

        /// <summary>
        /// Reads the extended CSD.
        /// </summary>
        private void ReadExtCsd()
        {
            // Reads one 512-byte block into EcsdTempData and throws a timeout if the read reports
            // failure.
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
                throw new ViperException(ErrorCodes.Timeout,
                    $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
        }

        /// <summary>
        /// Reads EcsdTempData, so it is only meaningful right after ReadExtCsd. For example, if the
        /// configuration is Enabled and the bit reads 0, it throws ViolationOfTest.
        /// </summary>
        private void VerifySettings()
        {
            byte eCsdValue = (byte)(_emmcEcsd.EcsdTempData[E_CSD124_INDEX] & E_CSD124_MASK);
            if (eCsdValue != (byte)ExceptionEventBitSuppressionConfig)
            {
                throw new ViperException(ErrorCodes.ViolationOfTest,
                    $"eCSD[124] Exception Event Bit Suppression (R/W/E) Expected: {ExceptionEventBitSuppressionConfig} - " +
                    $"from eMMC {eCsdValue}");
            }
        }
        #endregion


        /// <summary>
        /// Adds no validation entries and always returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false; // not loop back run.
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
        /// This interface method can be used to send information to this driver
        /// from other drivers. This driver accepts no commands.
        /// </summary>
        public string Put(string cmd)
        {
            // Returns null for every input, so Enabled can only change through its setter or the
            // read-only path.
            return null;
        }
        #endregion

    }
}
