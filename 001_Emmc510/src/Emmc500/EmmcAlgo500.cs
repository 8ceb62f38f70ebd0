using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Newtonsoft.Json.Linq;
using Sd;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// eMMC 5.0 algorithm base of the eMMC drivers: the device traits, the eMMC regions and the size
    /// checks that every driver's Validate uses.
    /// </summary>
    [Serializable]
    public abstract class EmmcAlgo500 : BasicSdDriver
    {
        #region Constructors

        /// <summary>Constructor; the driver constructors then set the device traits.</summary>
        protected EmmcAlgo500()
        {
            IsSdCard = false;
            SdHc = true;
            DataWidth = SdDataWidth.Byte8;
            DataMode = SdDataMode.GenericSerial;
            IoVoltage = SdVoltage.Volt180;
            EmmcEcsd = new EmmcEcsdAndCo();
            EcsdJobOperation = EcsdJobOperation.UnknownOrDoNothing;
            EmmcVersion = eMMCVersionType.v510;
            EmmcNandMemType = EmmcNandMemoryType.NotSet;
            EraseMethod = EmmcEraseMethod.Full;
            HighCapWriteProtGroupeSize = 1L;
            HighCapEraseUnitSize = 1L;
            BootMinimumProgrammingPageSizeDivider = 1L;
            FfuFileVersion = new byte[8];
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>The job parameters, captured when Init runs.</summary>
        [XmlIgnore]
        public new EmmcParameters Parameters
        {
            get { return (EmmcParameters)base.Parameters; }
            set { base.Parameters = value; }
        }

        [XmlIgnore]
        public EmmcEcsdAndCo EmmcEcsd { get; }

        [XmlIgnore]
        public EmmcBoot1MemoryRegion Boot1 { get; set; }
        [XmlIgnore]
        public EmmcBoot2MemoryRegion Boot2 { get; set; }
        [XmlIgnore]
        public EmmcGeneralUser1MemoryRegion GeneralUser1 { get; set; }
        [XmlIgnore]
        public EmmcGeneralUser2MemoryRegion GeneralUser2 { get; set; }
        [XmlIgnore]
        public EmmcGeneralUser3MemoryRegion GeneralUser3 { get; set; }
        [XmlIgnore]
        public EmmcGeneralUser4MemoryRegion GeneralUser4 { get; set; }
        /// <summary>The firmware update region (index 7) of the drivers that offer one.</summary>
        [XmlIgnore]
        public MemoryRegionV4 FirmwareUpdate { get; set; }

        /// <summary>eCSD job role chosen by the user: ignore, program and verify, verify only.</summary>
        [ProcessAttributes("eCSD Job", "How to process eCSD", typeof(EcsdJobOperation))]
        public EcsdJobOperation EcsdJobOperation { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public EmmcNandMemoryType EmmcNandMemType { get; set; }
        public EmmcEraseMethod EraseMethod { get; set; }

        public long NumBoot1Pages { get; set; }
        public long NumBoot2Pages { get; set; }
        public long NumRpmbPages { get; set; }
        /// <summary>MAX_ENH_SIZE_MULT, eCSD[159:157].</summary>
        public long EnhanceUserAreaMaxSize { get; set; }
        /// <summary>HC_WP_GRP_SIZE, eCSD[221].</summary>
        public long HighCapWriteProtGroupeSize { get; set; }
        /// <summary>HC_ERASE_GRP_SIZE, eCSD[224].</summary>
        public long HighCapEraseUnitSize { get; set; }
        /// <summary>Pre-loading limit in pages; 0 = no limit.</summary>
        public long MaxPreLoadingDataSize { get; set; }
        public long BootMinimumProgrammingPageSizeDivider { get; set; }
        /// <summary>User area pages of the images, set by Validate.</summary>
        public long DataSizeInImages { get; set; }

        public byte[] ChipId2Nd { get; set; }
        public byte[] ChipIdMask { get; set; }
        public byte WriteReliabilitySettingDefaultValue { get; set; }
        public byte BkOpsDefaultValue { get; set; }
        public byte InterfaceDriveStrength { get; set; }
        public bool SupportsGeneralUserPartition { get; set; }
        public bool FullEnhancedFromFactory { get; set; }
        public bool ForceHighSpeedMode { get; set; }

        public bool PsaSupportEnabled { get; set; }
        public bool PsaManualOnly { get; set; }
        public bool PsaAutoOnly { get; set; }
        public bool EnforcedPsaFeature { get; set; }
        public bool IncludeAllPartitionsInPsaSize { get; set; }
        public bool IncludeGeneralUserPartitionInPsaSize { get; set; }

        public byte[] FfuFileVersion { get; set; }

        /// <summary>Pages of the images per partition, set by StoreCurrentImageSizes.</summary>
        public long ActualImageSizesBoot1 { get; set; }
        public long ActualImageSizesBoot2 { get; set; }
        public long ActualImageSizesGeneralUser1 { get; set; }
        public long ActualImageSizesGeneralUser2 { get; set; }
        public long ActualImageSizesGeneralUser3 { get; set; }
        public long ActualImageSizesGeneralUser4 { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Stores the number of pages that are configured for writing per partition: the extent of
        /// the highest range of each region, rounded up to whole pages.
        /// </summary>
        public void StoreCurrentImageSizes(IEnumerable<MemoryRange> ranges, long pageSize)
        {
            ActualImageSizesBoot1 = ActualImageSizesBoot2 = 0;
            ActualImageSizesGeneralUser1 = ActualImageSizesGeneralUser2 = 0;
            ActualImageSizesGeneralUser3 = ActualImageSizesGeneralUser4 = 0;
            foreach (var range in ranges.Where(r => r.MemoryRegionIndex >= 0 && r.MemoryRegionIndex < MemoryRegions.Count))
            {
                long pages = (range.StartByteOffset + range.ByteLength + pageSize - 1) / pageSize;
                switch (MemoryRegions[range.MemoryRegionIndex])
                {
                    case EmmcBoot1MemoryRegion _:
                        ActualImageSizesBoot1 = Math.Max(ActualImageSizesBoot1, pages);
                        break;
                    case EmmcBoot2MemoryRegion _:
                        ActualImageSizesBoot2 = Math.Max(ActualImageSizesBoot2, pages);
                        break;
                    case EmmcGeneralUser1MemoryRegion _:
                        ActualImageSizesGeneralUser1 = Math.Max(ActualImageSizesGeneralUser1, pages);
                        break;
                    case EmmcGeneralUser2MemoryRegion _:
                        ActualImageSizesGeneralUser2 = Math.Max(ActualImageSizesGeneralUser2, pages);
                        break;
                    case EmmcGeneralUser3MemoryRegion _:
                        ActualImageSizesGeneralUser3 = Math.Max(ActualImageSizesGeneralUser3, pages);
                        break;
                    case EmmcGeneralUser4MemoryRegion _:
                        ActualImageSizesGeneralUser4 = Math.Max(ActualImageSizesGeneralUser4, pages);
                        break;
                }
            }
        }

        /// <summary>
        /// Checks the user image against the pre-loading limit of the parameters (MaxPreLoadSize, pages).
        /// imageBytes are the bytes holding data, rawRangeBytes the bytes of the whole ranges. True
        /// when an error was added.
        /// </summary>
        public bool MaxPreLoadDataSizeCheck(ref Collection<DriverValidationError> errors, long imageBytes, long rawRangeBytes,
            EmmcParameters parms)
        {
            const int preLoadError = 1000018;
            long limit = parms.MaxPreLoadSize;
            if (limit == 0 || limit == parms.NumUserPages)
            {
                return false;
            }
            if (limit > parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(preLoadError,
                    $"DUT{parms.DutId}: Max. pre-load data size of {limit} pages can not exceed the User Area Size of {parms.NumUserPages} pages."));
                return true;
            }

            long imagePages = imageBytes / parms.PageSize;
            if (imagePages == limit)
            {
                errors.Add(new DriverValidationError(0,
                    $"FYI: DUT{parms.DutId}: the user image fills the max. pre-load data size of {limit} pages."));
                return false;
            }
            if (imagePages > limit)
            {
                string sizes = imageBytes == rawRangeBytes
                    ? $"{imagePages} pages"
                    : $"{imagePages} pages optimized data size, {rawRangeBytes / parms.PageSize} pages size from file(s)";
                errors.Add(new DriverValidationError(preLoadError,
                    $"DUT{parms.DutId}: User image of {sizes} exceeds the max. pre-load data size of {limit} pages."));
                return true;
            }
            return false;
        }

        /// <summary>True when the job provisions the device (SentriX job processes 4 and 5).</summary>
        public bool IsSecurityProgrammingEnabled()
        {
            return (Convert.ToInt32(JobProcessEnum) & 4) != 0;
        }

        /// <summary>The device's CID and final eCSD as JSON; null before a device was initialised.</summary>
        public override string CollectDeviceInfo()
        {
            if (Parameters?.Cid == null)
            {
                return null;
            }
            var info = new JObject
            {
                ["cmd"] = 2,
                ["content1"] = "CID(127-0):" + string.Concat(Parameters.Cid.Reverse().Select(b => $"{b:X2}-")),
                ["content2"] = "eCSD(0-511):" + string.Concat(EmmcEcsd.EcsdFinalData.Select(b => $"{b:X2}-")),
            };
            if (EmmcEcsd.SsrData != null)
            {
                info["content3"] = "SSR(0-511):" + string.Concat(EmmcEcsd.SsrData.Select(b => $"{b:X2}-"));
            }
            return info.ToString(Newtonsoft.Json.Formatting.None);
        }

        #endregion Public Methods

        #region Logging

        /// <summary>Log of the FPGA design, as the driver files name it.</summary>
        protected static class SdFpgaDesign
        {
            public static class Logger
            {
                public static void Info(string format, params object[] args)
                {
                    SdPhy.SdFpgaDesign.Logger.Info(format, args);
                }
            }
        }

        #endregion Logging
    }
}
