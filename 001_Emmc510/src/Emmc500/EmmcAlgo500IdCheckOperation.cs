using System;
using eMMC;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// Device id check: CID and the geometry in the eCSD must be those of the driver's part. The
    /// same checks as the smart partition id check.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500IdCheckOperation : EmmcAlgo500IdCheckOperationSmartPartition
    {
        public EmmcAlgo500IdCheckOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, byte[] idMask = null)
            : base(api, parms, emmcEcsd, idMask)
        {
        }
    }
}
