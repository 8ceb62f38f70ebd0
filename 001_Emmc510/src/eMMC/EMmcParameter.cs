using System;

namespace eMMC
{
    /// <summary>Sizes and chip id of one device variant a driver supports.</summary>
    [Serializable]
    public class EMmcParameter
    {
        public EMmcParameter(long maxPreLoadSize, long numUserPages, long numBoot1Pages, long numBoot2Pages,
            long enhUserDataAreaMaxSize, long highCapWriteProtGroupeSize, long highCapEraseUnitSize, byte[] chipId)
        {
            MaxPreLoadSize = maxPreLoadSize;
            NumUserPages = numUserPages;
            NumBoot1Pages = numBoot1Pages;
            NumBoot2Pages = numBoot2Pages;
            EnhUserDataAreaMaxSize = enhUserDataAreaMaxSize;
            HighCapWriteProtGroupeSize = highCapWriteProtGroupeSize;
            HighCapEraseUnitSize = highCapEraseUnitSize;
            ChipId = chipId;
        }

        public long MaxPreLoadSize { get; set; }
        public long NumUserPages { get; set; }
        public long NumBoot1Pages { get; set; }
        public long NumBoot2Pages { get; set; }
        public long EnhUserDataAreaMaxSize { get; set; }
        public long HighCapWriteProtGroupeSize { get; set; }
        public long HighCapEraseUnitSize { get; set; }
        public byte[] ChipId { get; set; }
    }
}
