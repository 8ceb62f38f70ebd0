using System;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// POWER_OFF_NOTIFICATION, eCSD[34] = POWERED_ON before the data is written, so that the
    /// notification at the end of the job is accepted.
    /// </summary>
    [Serializable]
    public class EmmcPowerDownNotificationSetup : EmmcEcsdOperation
    {
        private const byte ECsd34Index = 34;
        private const byte PoweredOn = 0x01;

        public EmmcPowerDownNotificationSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
        }

        public override string Name => "eCSD[34] - Power Off Notification Setup";

        [Configurable("eCSD[34] - Power Off Notification Setup - Enable", ConfigurationAccess.Enable,
            "To enable or disable the power off notification setup")]
        public override bool Enabled { get; set; }

        protected override void Program()
        {
            Switch(Cmd6AccessWriteByte, ECsd34Index, PoweredOn);
        }

        protected override void Verify()
        {
            Program();
        }
    }
}
