namespace eMMC510.Nornetra
{
    using System;
    using DataIO.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;

    /// <summary>The Micron (Nornetra) partition and boot size setup under the name the Micron drivers use.</summary>
    [Serializable]
    public class EmmcAlgoMicronPartitionBootConfigSkipPreCheck : EmmcAlgoNornetraPartitionBootConfigSkipPreCheck
    {
        public EmmcAlgoMicronPartitionBootConfigSkipPreCheck(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }
    }
}
