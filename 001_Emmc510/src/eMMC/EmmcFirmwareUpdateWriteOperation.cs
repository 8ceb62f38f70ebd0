/*
 * Wraps the inherited write operation so that one data range performs a field firmware update.
 * BeginRange rereads the eCSD, refuses devices without FFU support or with FW updates disabled,
 * switches MODE_CONFIG to FFU and offsets the range start by the FFU_ARG address. EndRange
 * finishes the write, waits for the device, returns MODE_CONFIG to normal and cycles power through
 * the three injected IRun steps. It then checks FFU_STATUS and FIRMWARE_VERSION. In simulation,
 * both methods only call the base.
 */
using System;
using System.Linq;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Field firmware update (FFU): the image is written in FFU mode (MODE_CONFIG, eCSD[30] = 1) to the
    /// address in FFU_ARG (eCSD[490:487]); the device installs it at the power cycle that follows.
    /// Then FFU_STATUS (eCSD[26]) must be 0, and FIRMWARE_VERSION (eCSD[261:254]) must be the image's
    /// version where the driver read one from the image header.
    /// </summary>
    [Serializable]
    public class EmmcFirmwareUpdateWriteOperation : EmmcWriteOperation, IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private const byte ECsd30ModeConfigIndex = 30;
        private const byte ECsd26FfuStatusIndex = 26;
        private const int ECsd169FwConfigIndex = 169;
        private const int ECsd487FfuArgIndex = 487;
        private const int ECsd493SupportedModesIndex = 493;
        private const int ECsd254FirmwareVersionIndex = 254;

        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// The caller supplies the power and init steps; EndRange runs them in the order down, up,
        /// init.
        /// </summary>
        private readonly IRun _powerDown;
        private readonly IRun _powerUp;
        private readonly IRun _initCard;

        public EmmcFirmwareUpdateWriteOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;
        }

        public new string Name => "Firmware Update (FFU)";

        /// <summary>
        /// This method hides the base one with new instead of overriding it. A call through an
        /// EmmcWriteOperation-typed reference runs the base method and skips all FFU handling.
        /// </summary>
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (_parms.Simulate)
            {
                base.BeginRange(region, startSliceIndex);
                return;
            }
            // The eCSD is read into EcsdTempData, so the cached EcsdData stays unchanged; the
            // checks and FFU_ARG below use this fresh copy.
            EmmcSwitch.ReadExtCsd(_api, _parms, _emmcEcsd.EcsdTempData);
            var ecsd = _emmcEcsd.EcsdTempData;
            if ((ecsd[ECsd493SupportedModesIndex] & 0x01) == 0)
            {
                throw new ViperException(ErrorCodes.NotSupported, $"DUT{_parms.DutId}: eCSD[493] - device does not support FFU");
            }
            if ((ecsd[ECsd169FwConfigIndex] & 0x01) != 0)
            {
                throw new ViperException(ErrorCodes.NotSupported, $"DUT{_parms.DutId}: eCSD[169] - FW updates are disabled on this device");
            }

            Logger.Info($"DUT{_parms.DutId}: FFU - enter FFU mode");
            EmmcSwitch.Switch(_api, _parms, EmmcEcsdOperation.Cmd6AccessWriteByte, ECsd30ModeConfigIndex, 0x01, 0, "MODE_CONFIG = FFU");
            // BitConverter reads eCSD[487..490] in the host's byte order. On a little-endian host,
            // bytes 00 10 00 00 give 0x1000, so a range starting at slice 2 is begun at index
            // 0x1002. The sum is a long, so it cannot overflow.
            uint ffuArg = BitConverter.ToUInt32(ecsd, ECsd487FfuArgIndex);
            base.BeginRange(region, ffuArg + startSliceIndex);
        }

        public new void EndRange(int[] rangeCrc)
        {
            // The base write completes first, so all image data is sent while the device is still
            // in FFU mode.
            base.EndRange(rangeCrc);
            if (_parms.Simulate)
            {
                return;
            }
            // A true result is treated as a timeout, so the switch back to normal mode runs only
            // once the device is no longer busy.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.Timeout, $"DUT{_parms.DutId}: FFU - CMD12 - Time out error.");
            }
            EmmcSwitch.Switch(_api, _parms, EmmcEcsdOperation.Cmd6AccessWriteByte, ECsd30ModeConfigIndex, 0x00, 0, "MODE_CONFIG = Normal");

            // The device installs the new firmware at the power cycle; the init refreshes EcsdData.
            Logger.Info($"DUT{_parms.DutId}: FFU - install - Cycle Power ");
            _powerDown.Run();
            _powerUp.Run();
            // If any of the three steps throws, EndRange stops without the status and version
            // checks.
            _initCard.Run();

            var ecsd = _emmcEcsd.EcsdData;
            // Any nonzero FFU_STATUS fails the update, whatever its value.
            if (ecsd[ECsd26FfuStatusIndex] != 0)
            {
                throw new ViperException(ErrorCodes.ProgrammingError,
                    $"DUT{_parms.DutId}: eCSD[26] FFU_STATUS = 0x{ecsd[ECsd26FfuStatusIndex]:X2} - firmware update failed");
            }
            // Takes eight bytes starting at index 254, that is eCSD[254..261], in array order.
            var version = ecsd.Skip(ECsd254FirmwareVersionIndex).Take(8).ToArray();
            Logger.Info($"DUT{_parms.DutId}: FFU - firmware version eCSD[254-261]: {_parms.ByteArrayToString(version)}");
            var expected = _parms.BaseAlgoRef?.FfuFileVersion;
            // The comparison is skipped when there is no expected version or the expected version
            // is all zero. Otherwise SequenceEqual requires the same length and every byte to
            // match.
            if (expected != null && expected.Any(b => b != 0) && !expected.SequenceEqual(version))
            {
                throw new ViperException(ErrorCodes.VerifyFailed,
                    $"DUT{_parms.DutId}: eCSD[254-261] firmware version {_parms.ByteArrayToString(version)} - Expected: {_parms.ByteArrayToString(expected)}");
            }
        }
    }
}
