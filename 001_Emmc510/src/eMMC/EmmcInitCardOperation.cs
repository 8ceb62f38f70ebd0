/*
 * Brings the device from idle to a selected, configured state in one fixed sequence. Run starts at
 * 400 kHz on a 1-bit bus, sends CMD0 and waits for power-up in SendOpCond. It then stores CID, RCA
 * and CSD in EmmcParameters, selects the device and reads the eCSD into the shared EcsdData.
 * Finally it switches HS_TIMING and BUS_WIDTH and moves the host clock, width and mode to the
 * configured values. The firmware update runs it again to refresh EcsdData.
 */
using System;
using System.Threading;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using Sd;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Identifies and selects the eMMC device: CMD1 until power-up is done, CID, a host assigned RCA,
    /// the eCSD into EcsdData, then HS_TIMING and BUS_WIDTH, and the host bus set to match.
    /// </summary>
    [Serializable]
    public class EmmcInitCardOperation : EmmcEcsdOperation
    {
        /// <summary>
        /// The RCA sits in the upper 16 bits of the command argument, so this value assigns address
        /// 1.
        /// </summary>
        private const uint HostRca = 0x00010000;
        private const byte ECsd183BusWidthIndex = 183;
        private const byte ECsd185HsTimingIndex = 185;

        public EmmcInitCardOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            Enabled = true;
        }

        public override string Name => "Initialize eMMC";

        [Configurable("Initialize eMMC - Enable", ConfigurationAccess.Enable, "Identify and select the device")]
        public override bool Enabled { get; set; }

        public override bool Optional => false;

        public override void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }

            // Identification runs at the slow clock on one data line; the configured host settings
            // are applied only at the end, after the device has been switched.
            _api.ClockSpeed = SdClock.Speed400k;
            _api.DataMode = SdDataMode.GenericSerial;
            _api.DataWidth = SdDataWidth.Bits001;
            _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.None);

            SendOpCond();

            var cid = _api.SendCommand(SdCommand.CMD2SendCid, 0, SdResponseType.R2_136);
            if (cid.Status != SdResponseStatus.Ok)
            {
                throw new ViperException(ErrorCodes.InitializeCard, $"DUT{_parms.DutId}: CMD2 - no CID from device.");
            }
            // The raw CID bytes are kept; the log at the end reads index 15 from them.
            _parms.Cid = cid.ResponseData;

            _parms.Rca = HostRca;
            _api.SendCommand(SdCommand.SendRca, HostRca, SdResponseType.R1_48);
            _parms.Csd = _api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2_136).ResponseData;
            var select = _api.SendCommand(SdCommand.SelectCard, _parms.Rca, SdResponseType.R1b_48);
            // CMD7 uses an R1b response and can leave the device busy. A true result from
            // WaitForCardNotBusy counts as a failure, just like a bad response.
            if (select.Status != SdResponseStatus.Ok || _api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.InitializeCard, $"DUT{_parms.DutId}: CMD7 - device not selected.");
            }

            ReadExtCsd(_emmcEcsd.EcsdData);

            // HS_TIMING 1 (high speed) with the driver strength in the upper nibble.
            Switch(Cmd6AccessWriteByte, ECsd185HsTimingIndex, (byte)((_parms.InterfaceDriveStrength & 0x0F) << 4 | 0x01));
            // 8-bit gives 2, 4-bit gives 1 and any other width gives 0. DDR adds 4 only in the 4-
            // and 8-bit cases: 8-bit DDR writes 6, while 1-bit DDR stays 0.
            byte width = (byte)(_parms.DataWidth == SdDataWidth.Byte8 ? 2 : _parms.DataWidth == SdDataWidth.Bits004 ? 1 : 0);
            if (width != 0 && _parms.DataMode == SdDataMode.DdrMode)
            {
                width += 4;
            }
            Switch(Cmd6AccessWriteByte, ECsd183BusWidthIndex, width);

            // The host changes only after both switches succeed; if one throws, the host stays at
            // 400 kHz on one bit.
            _api.ClockSpeed = _parms.ClockSpeed;
            _api.DataWidth = _parms.DataWidth;
            _api.DataMode = _parms.DataMode;
            // This line is reached only when Simulate is false, because Run returns at the start
            // otherwise.
            _api.SimulateData = _parms.Simulate;
            Logger.Info($"   DUT{_parms.DutId} - eMMC initialized - CID[15] (MID) = 0x{_parms.Cid[15]:X2}, RCA = 0x{_parms.Rca:X8}");
        }

        /// <summary>CMD1 with sector mode and the voltage window of IoVoltage until the device is ready.</summary>
        private void SendOpCond()
        {
            // Bit 30 requests sector mode. At 1.8 V only bit 7 (0x80) is set; otherwise bits 15 to
            // 23 (0x00FF8000) are set.
            uint argument = 0x40000000u | (_parms.IoVoltage == SdVoltage.Volt180 ? 0x00000080u : 0x00FF8000u);
            var timeOut = DateTime.Now + TimeSpan.FromMilliseconds(_parms.InitTimeoutMs);
            while (true)
            {
                var response = _api.SendCommand(SdCommand.CMD1SendOpCond, argument, SdResponseType.R3_48, true);
                // In this indexing, ResponseData[3] holds the top OCR byte. Its bit 7 means
                // power-up is complete, and until it is set the loop repeats.
                if (response.Status == SdResponseStatus.Ok && (response.ResponseData[3] & 0x80) != 0)
                {
                    // _parms.Ocr must already exist with room for 4 bytes, because Array.Copy
                    // writes into it rather than creating it.
                    Array.Copy(response.ResponseData, _parms.Ocr, 4);
                    // OCR bit 30: sector addressing; a device of 2 GB or less is byte addressed.
                    _parms.SdHc = (response.ResponseData[3] & 0x40) != 0;
                    return;
                }
                // The deadline is checked only after a failed try, so at least one CMD1 is always
                // sent; each retry waits about 1 ms.
                if (DateTime.Now > timeOut)
                {
                    throw new ViperException(ErrorCodes.CardTimedOut, $"DUT{_parms.DutId}: CMD1 - device timed out during initialize.");
                }
                Thread.Sleep(1);
            }
        }
    }
}
