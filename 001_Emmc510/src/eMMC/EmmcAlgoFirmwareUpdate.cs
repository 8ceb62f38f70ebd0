using System;
using System.Collections.Generic;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// The firmware update region: room for an FFU image of up to 4 MB in pages of the given size,
    /// programmed by its own FFU write operation.
    /// </summary>
    public class EmmcAlgoFirmwareUpdate : MemoryRegionV4
    {
        private const long FirmwarePages = 8192;

        public EmmcAlgoFirmwareUpdate(string name, long pageSize, IDictionary<string, string> features, ISdApi api,
            EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(name, FirmwarePages, pageSize, 0, parms.BlankState, pageSize * 128, false, 0, features)
        {
            Operations.Add(new EmmcFirmwareUpdateWriteOperation(api, parms, emmcEcsd, powerDown, powerUp, initCard));
        }
    }
}
