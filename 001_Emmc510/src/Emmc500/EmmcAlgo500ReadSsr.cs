using System;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Sd;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// Reads the device's status report (SSR, a 512-byte health report) with the general command
    /// CMD56 in read mode, and keeps it for the device report. Report only: a device that does not
    /// answer is logged, not failed.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500ReadSsr : EmmcEcsdOperation
    {
        private const uint Cmd56ReadMode = 0x01;

        public EmmcAlgo500ReadSsr(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }

        public override string Name => "Read Device Status Report (SSR)";

        [Configurable("Read Device Status Report (SSR) - Enable", ConfigurationAccess.Enable, "Read the device's status report for the device report")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            var response = _api.SendCommand(SdCommand.CMD56, Cmd56ReadMode, SdResponseType.R1);
            if (response.Status != SdResponseStatus.Ok || _api.ReadPageWithFifo(out byte[] ssr, false).Fail)
            {
                Logger.Info($"DUT{_parms.DutId}: CMD56 - the device sent no status report");
                return;
            }
            _emmcEcsd.SsrData = ssr;
            _parms.WriteBufferToLogFile($"DUT{_parms.DutId} - SSR:", ssr, 64);
        }
    }
}
