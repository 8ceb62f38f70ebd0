/*
 * Fills the shared EcsdData image from the device and logs a summary of its key fields. Other
 * steps read their settings from that buffer; SecureRemovalType, for one, decodes eCSD[16] from
 * it.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc500
{
    /// <summary>Reads the device's eCSD into EcsdData, the register image the setting operations use.</summary>
    [Serializable]
    public class EmmcAlgo500ReadEcsd : EmmcEcsdOperation
    {
        public EmmcAlgo500ReadEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
        }

        public override string Name => "Read eCSD";

        [Configurable("Read eCSD - Enable", ConfigurationAccess.Enable, "Read the eCSD of the device")]
        public override bool Enabled { get; set; }

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            // In simulation nothing is read, so EcsdData keeps whatever it held before.
            if (_parms.Simulate)
            {
                return;
            }
            ReadExtCsd(_emmcEcsd.EcsdData);
            var ecsd = _emmcEcsd.EcsdData;
            // BitConverter takes bytes 212 to 215 in host byte order, so on a little-endian host
            // byte 212 is the lowest byte of SEC_COUNT.
            Logger.Info($"   DUT{_parms.DutId} - eCSD: REV[192] = {ecsd[192]}, SEC_COUNT[215:212] = 0x{BitConverter.ToUInt32(ecsd, 212):X8}, " +
                        $"BOOT_SIZE_MULT[226] = {ecsd[226]}, HC_WP_GRP[221] = {ecsd[221]}, HC_ERASE_GRP[224] = {ecsd[224]}, " +
                        $"PSA[17] = 0x{ecsd[17]:X2}, PSA state[133] = {ecsd[133]}, PARTITION_CONFIG[179] = 0x{ecsd[179]:X2}");
        }
    }
}
