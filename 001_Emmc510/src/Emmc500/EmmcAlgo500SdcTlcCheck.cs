using System;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc500
{
    /// <summary>
    /// SmartSLC guard of the SanDisk TLC parts: the device reports in its vendor eCSD byte 100 whether
    /// it left the SmartSLC mode for the irreversible TLC mode (1). Before programming a TLC device is
    /// refused; after programming the job fails when the data pushed the device into TLC mode.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500SdcTlcCheck : EmmcEcsdOperation
    {
        private const byte ECsdTlcModeIndex = 100;
        private readonly bool _tlcStatusCheck;

        public EmmcAlgo500SdcTlcCheck(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool tlcStatusCheck)
            : base(api, parms, emmcEcsd)
        {
            _tlcStatusCheck = tlcStatusCheck;
            Enabled = true;
        }

        public override string Name => "SmartSLC vs TLC mode check - before programming";

        [Configurable("SmartSLC vs TLC mode check - Enable", ConfigurationAccess.Enable, "Refuse a device in TLC mode")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            // A read or load-from-master job (the read role) programs nothing, so it is let through.
            if (_parms.Simulate || !_tlcStatusCheck || _parms.JobType == EcsdJobOperation.Read)
            {
                return;
            }
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            if (_emmcEcsd.EcsdTempData[ECsdTlcModeIndex] != 0)
            {
                throw new ViperException(ErrorCodes.IncorrectDeviceType, $"DUT{_parms.DutId}: {TlcMessage}");
            }
            Logger.Info($"DUT{_parms.DutId}: device is in SmartSLC mode");
        }

        protected virtual string TlcMessage => "device is in TLC mode - TLC mode is not supported for pre-programming";
    }

    /// <summary>The SmartSLC guard after programming: the data must not have moved the device into TLC mode.</summary>
    [Serializable]
    public class EmmcAlgo500SdcTlcCheckPost : EmmcAlgo500SdcTlcCheck
    {
        public EmmcAlgo500SdcTlcCheckPost(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool tlcStatusCheck)
            : base(api, parms, emmcEcsd, tlcStatusCheck)
        {
        }

        public override string Name => "SmartSLC vs TLC mode check - after programming";

        protected override string TlcMessage => "device entered TLC mode while programming - the data exceeds the SmartSLC capacity";
    }
}
