/*
 * Reads the device's eCSD into the shared EcsdTempData buffer and logs one CRC-32 for the whole
 * register. Program only calls Verify, so both job kinds read and log alike, and the buffer is
 * overwritten each time. Enabled is not set in the constructor, so the operation stays off until
 * configured.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>Reports a CRC-32 of the device's eCSD after programming, for stand-alone runs.</summary>
    [Serializable]
    public class EmmcStandAloneCrc : EmmcEcsdOperation
    {
        public EmmcStandAloneCrc(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }

        public override string Name => "Stand Alone CRC";

        [Configurable("Stand Alone CRC - Enable", ConfigurationAccess.Enable, "Report a CRC-32 of the device eCSD")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        protected override void Program()
        {
            Verify();
        }

        protected override void Verify()
        {
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            Logger.Info($"DUT{_parms.DutId}: eCSD CRC-32 = 0x{Crc32(_emmcEcsd.EcsdTempData):X8}");
        }

        /// <summary>CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).</summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    // In C# the shift binds tighter than ^, so a set low bit gives (crc >> 1) ^
                    // 0xEDB88320. The ASCII bytes "123456789" give 0xCBF43926, and an empty buffer
                    // gives 0.
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
