using System;
using DataIO.Viper.DriverInterface.Driver;
using eMMC510.Nornetra;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Erases every partition of the device with the erase method's commands (CMD35/36/38, optionally
    /// sanitize), after the PSA state is reset to normal. The Micron erase without its multiple-PSA
    /// and PSA reset modes.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500EraseOperationFull : EmmcAlgoMti500EraseOperationFull
    {
        public EmmcAlgo500EraseOperationFull(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd,
            EmmcEraseMethod eraseMethod, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parameters, emmcEcsd, eraseMethod, powerDown, powerUp, initCard, false, false)
        {
        }
    }
}
