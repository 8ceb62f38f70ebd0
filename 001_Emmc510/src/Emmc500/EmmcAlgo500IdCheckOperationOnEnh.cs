using System;
using eMMC;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// Device id check of a part whose user area is enhanced from the factory: SEC_COUNT and the
    /// pre-loading size are not compared once an enhanced area is set, as in the standard check.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500IdCheckOperationOnEnh : EmmcAlgo500IdCheckOperation
    {
        public EmmcAlgo500IdCheckOperationOnEnh(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }
    }
}
