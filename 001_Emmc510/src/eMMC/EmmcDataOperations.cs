using System;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Programs the user area: CMD25 at the sector address, the data from the host's cache, CMD12.
    /// The busy timeout is the parameters' BusyTimeoutMs, which every caller passes or leaves at 0.
    /// </summary>
    [Serializable]
    public class EmmcWriteOperation : SdWriteOperation
    {
        public EmmcWriteOperation(ISdApi api, EmmcParameters parms, int timeoutMs = 0) : base(api, parms)
        {
        }
    }

    /// <summary>Reads the user area back: CMD18, the data, CMD12.</summary>
    [Serializable]
    public class EmmcReadOperation : SdReadOperation
    {
        public EmmcReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }

    /// <summary>Verifies the user area: CMD18 and the PHY's compare with the host's cache, CMD12.</summary>
    [Serializable]
    public class EmmcVerifyOperation : SdVerifyOperation
    {
        public EmmcVerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }
}

namespace eMMC
{
    /// <summary>Reads the user area back, for the Toshiba-style drivers.</summary>
    [Serializable]
    public class EmmcReadOperationTos : EmmcReadOperation
    {
        public EmmcReadOperationTos(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }

    /// <summary>Verifies the user area, for the Toshiba-style drivers.</summary>
    [Serializable]
    public class EmmcVerifyOperationTos : EmmcVerifyOperation
    {
        public EmmcVerifyOperationTos(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }
}
