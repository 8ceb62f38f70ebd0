/*
 * Moves a device to its post-programming product state and checks the state it reports in
 * eCSD[133]. Program writes the byte only in manual mode, then always calls Verify. Verify rereads
 * the eCSD and expects 0x02 when PsaModeFlags is 1, or 0x03 for any other nonzero PsaModeFlags.
 * When PsaModeFlags is 0, Program writes nothing and Verify returns at once.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// Product state awareness after the data: in manual mode (PsaModeFlags 1) the device is moved to
    /// PRE_SOLDERING_POST_WRITES, eCSD[133] = 0x02; in automatic mode (3) eCSD[133] must stay 0x03.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500PostProductStateAwarenessOperation : EmmcEcsdOperation
    {
        private const byte ECsd133Index = 133;
        private const byte PreSolderingPostWrites = 0x02;
        private const byte AutoPreSoldering = 0x03;
        private readonly int _timeoutMs;

        public EmmcAlgo500PostProductStateAwarenessOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, int timeoutMs = 0)
            : base(api, parms, emmcEcsd)
        {
            _timeoutMs = timeoutMs;
            Enabled = true;
        }

        public override string Name => "eCSD[133] - Product State Awareness Post Programming";

        [Configurable("eCSD[133] - Product State Awareness Post Programming - Enable", ConfigurationAccess.Enable,
            "Move the device to the post-programming PSA state")]
        public override bool Enabled { get; set; }

        protected override void Program()
        {
            if (_parms.PsaModeFlags == 1)
            {
                // A zero timeout from the constructor falls back to five busy timeouts: with
                // BusyTimeoutMs = 200, the switch may take up to 1000 ms.
                Switch(Cmd6AccessWriteByte, ECsd133Index, PreSolderingPostWrites,
                    _timeoutMs == 0 ? _parms.BusyTimeoutMs * 5 : _timeoutMs);
            }
            Verify();
        }

        protected override void Verify()
        {
            if (_parms.PsaModeFlags == 0)
            {
                return;
            }
            // The read goes into EcsdTempData, which leaves the EcsdData register image untouched.
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            ExpectByte(_emmcEcsd.EcsdTempData, ECsd133Index, _parms.PsaModeFlags == 1 ? PreSolderingPostWrites : AutoPreSoldering);
            Logger.Info($"DUT{_parms.DutId}: PSA state eCSD[133] = 0x{_emmcEcsd.EcsdTempData[ECsd133Index]:X2}");
        }
    }
}
