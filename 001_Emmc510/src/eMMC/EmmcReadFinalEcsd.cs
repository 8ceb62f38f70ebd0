/*
 * Reads the whole eCSD again at the end of the job into EcsdFinalData and logs it for the report,
 * without changing the device. Run is overridden directly, so the base Program/Verify split is not
 * used.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>Reads the device's eCSD at the end of the job into EcsdFinalData (report only).</summary>
    [Serializable]
    public class EmmcReadFinalEcsd : EmmcEcsdOperation
    {
        public EmmcReadFinalEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
        }

        public override string Name => "Read final eCSD";

        [Configurable("Read final eCSD - Enable", ConfigurationAccess.Enable, "Read the eCSD at the end of the job for the report")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            // In simulation nothing is read or logged, and EcsdFinalData keeps what it held.
            if (_parms.Simulate)
            {
                return;
            }
            ReadExtCsd(_emmcEcsd.EcsdFinalData);
            _parms.WriteBufferToLogFile($"DUT{_parms.DutId} - final eCSD (0-511):", _emmcEcsd.EcsdFinalData);
        }
    }
}
