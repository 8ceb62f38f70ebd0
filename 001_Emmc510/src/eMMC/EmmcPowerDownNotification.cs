/*
 * Writes eCSD[34] with one CMD6 write byte at the end of the job. The value written is
 * PowerOffNotification, short or long. Program and Verify both call Notify, so the same byte is
 * sent whichever of the two the base operation runs. The busy wait comes from the matching eCSD
 * time byte in the shared EcsdData buffer, and it is never shorter than BusyTimeoutMs.
 */
using System;
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// POWER_OFF_NOTIFICATION, eCSD[34], at the end of the job: POWER_OFF_SHORT or POWER_OFF_LONG, with
    /// the device's GENERIC_CMD6_TIME (eCSD[248]) or POWER_OFF_LONG_TIME (eCSD[247]) to flush.
    /// </summary>
    [Serializable]
    public class EmmcPowerDownNotification : EmmcEcsdOperation
    {
        private const byte ECsd34Index = 34;

        /// <summary>
        /// The enum values are cast straight to the byte written, so 2 and 3 are exactly what the
        /// device receives.
        /// </summary>
        public enum SfValuePowerOff
        {
            [Description("0x2: POWER_OFF_SHORT")]
            PowerOffShort = 2,
            [Description("0x3: POWER_OFF_LONG")]
            PowerOffLong = 3,
        }

        public EmmcPowerDownNotification(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
            // The operation is on by default with the short notification; configuration can pick
            // the long one.
            PowerOffNotification = SfValuePowerOff.PowerOffShort;
        }

        public override string Name => "eCSD[34] - Power Off Notification";

        [Configurable("eCSD[34] - Power Off Notification - Enable", ConfigurationAccess.Enable,
            "To enable or disable the power off notification at the end of the job")]
        public override bool Enabled { get; set; }

        [Configurable("eCSD[34] - POWER_OFF_NOTIFICATION (R/W/E_P)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "Notification sent before the power is removed")]
        public SfValuePowerOff PowerOffNotification { get; set; }

        protected override void Program()
        {
            Notify();
        }

        protected override void Verify()
        {
            Notify();
        }

        private void Notify()
        {
            // eCSD[247] and eCSD[248] count in units of 10 ms.
            byte timeIndex = (byte)(PowerOffNotification == SfValuePowerOff.PowerOffLong ? 247 : 248);
            // Example: eCSD[248] = 5 with BusyTimeoutMs = 1000 gives max(1000, 50) = 1000 ms, and
            // a long notification with eCSD[247] = 200 waits 2000 ms.
            long timeoutMs = Math.Max(_parms.BusyTimeoutMs, _emmcEcsd.EcsdData[timeIndex] * 10L);
            Switch(Cmd6AccessWriteByte, ECsd34Index, (byte)PowerOffNotification, timeoutMs);
            Logger.Info($"DUT{_parms.DutId}: Power off notification {PowerOffNotification} sent");
        }
    }
}
