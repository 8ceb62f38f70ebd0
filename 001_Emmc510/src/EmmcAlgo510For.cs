/*
 * Describes one eMMC part for a programming driver and turns that description into memory regions
 * and operation lists. The constructor fixes the device constants and builds a footnote from the
 * pre-load limit. Init, which has to run before Validate or Put, creates the shared Parameters
 * object, the memory regions and the ordered lists of pre-region, per-region and post-region
 * operations, all built on the same Parameters and EmmcEcsd. Validate adds up the image bytes
 * aimed at the user region and rejects totals above the pre-load limit. Put turns two string
 * commands into a job and load type and passes them down to every operation list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoFoundation;
using Emmc500;

using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

using SdPhy;

using Emmc450;

using eMMC;


namespace Emmc510
{
    public class EmmcAlgo510For : EmmcAlgo510
    {
        public EmmcAlgo510For()
        {
            // Device parameters
            Name = "TurboBoost 5.10 eMMC support";
            EmmcVersion = eMMCVersionType.v51v52;
            Keywords = "eMMC 5.10";
            DeviceId     = 0x01080F;
            MemorySize = "16GByte";

            Manufacturer = ManufacturerList.FORESEE;
            DeviceMenuName = "FEMDNN016G-C9A43";
            DevicePackage = "FBGA153";

            AdapterListString = "110008,111008,210008,310008";

            // 131072 bytes is 128 KiB, the smallest programming unit each memory region created in
            // Init is given.
            MinimumProgrammingPageSize = 131072;      // bytes
            // Stays 0 and is the value copied into Parameters.MaxPreLoadSize; the size check in
            // Validate uses the separate limit on the next lines instead.
            MaxPreLoadingDataSize = 0;                // bytes
            
            // Largest total of user-area image bytes that Validate accepts; 15569256448 /
            // 0x40000000 = 14.5, so the limit reads as 14.5 GByte.
            ForeseeMaxPreLoadingDataSize = 15569256448; // bytes

            PsaSupportEnabled = false;
            // User-area size in pages; the footnote check below counts it in 512-byte units.
            NumUserPages = 0x1d29000;
            NumBoot1Pages = 0x2000;
            NumBoot2Pages = 0x2000;
            // Passed on as EnhUserDataAreaMaxSize in Init.
            EnhanceUserAreaMaxSize = 933;
            HighCapWriteProtGroupeSize = 0x10;
            HighCapEraseUnitSize = 0x1;

            // Copied into Parameters.ChipId in Init, where the ID check operation reads it.
            ChipId      = new byte[] { 0xD6, 0x00, 0x43, 0x39, 0x41, 0x34, 0x33, 0x31 };
            EraseMethod = EmmcEraseMethod.Full;

            IoVoltage = SdVoltage.V180;

            PartNamesString = "FEMDNN016G-C9A43";
            WriteReliabilitySettingDefaultValue = 0x1F;

            // base.Version, AlgoTypeVersion and AlgoFlavor come from the base class, so those
            // values have to be in place by the time this constructor body runs.
            DriverId       = CalculateDriverId(DeviceId, base.Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature  =
                "User Data Area, " +
                "Boot Partition 1 & 2 and General User Partition 1 to 4, " +
                "Boot Configuration, " +
                "Reset Pin Configuration, " +
                "Background Debug Operation, " +
                "FW Config, " +
                "PowerDown Notification";

            // A limit of 0, or one equal to the whole user area in bytes, gives the short
            // footnote. The values set here take the else branch, and the footnote then shows
            // 15569256448 / 1073741824 = 14.5 GByte.
            if (ForeseeMaxPreLoadingDataSize == 0 || ForeseeMaxPreLoadingDataSize == NumUserPages * 512)
            {
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                FootNotes = $"Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{ForeseeMaxPreLoadingDataSize / (float)0x40000000}GByte.";
            }
        }

        #region Device Emmc Driver specific properties
        /// <summary>
        /// Only this class reads it: in the footnote and in the size check in Validate.
        /// </summary>
        public long ForeseeMaxPreLoadingDataSize { get; set; }
        #endregion

        #region Initialize
        public override void Init()
        {
            // The ECSD object is initialised first because many of the operations built below
            // receive it.
            EmmcEcsd.Init();

            AdapterIds    = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames     = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense == true)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }

            // The clock is picked before Parameters is built, because Parameters copies
            // ClockSpeed: CPHY200 with the license, HsType without it.
            ClockSpeed = DoubleSpeedLicense ? SdClock.CPHY200 : SdClock.HsType;

            // Every operation created below receives this same Parameters instance, so its values
            // have to be complete before any operation is constructed.
            Parameters = new EmmcParameters
            {
                SdHc               = SdHc,
                PageSize           = base.PageSize,
                DataWidth          = DataWidth,
                DataMode           = DataMode,
                ClockSpeed         = ClockSpeed,
                InitTimeoutMs      = InitTimeoutMs,
                BusyTimeoutMs      = BusyTimeoutMs,
                Simulate           = SimulateDevice,
                IoVoltage          = IoVoltage,
                IsHsType           = IsHsType,
                ChipId             = ChipId,
                BlankState         = BlankState,
                NumUserPages       = NumUserPages,
                NumBoot1Pages      = NumBoot1Pages,
                NumBoot2Pages      = NumBoot2Pages,
                EraseTimeoutMs     = EraseTimeoutMs,
                DutId              = base.DutId,
                JobType            = EcsdJobOperation,
                EmmcVersion        = base.EmmcVersion,
                EmmcMemoryType     = EmmcNandMemType,
                WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
                EnhUserDataAreaMaxSize = base.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = base.MaxPreLoadingDataSize,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef        = this
            };

            // Each general user partition is sized to the full user page count and labelled as a
            // maximum size. The boot regions are created only when their page count is nonzero, so
            // a zero count leaves Boot1 or Boot2 unset.
            User  = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            if (NumBoot1Pages != 0) Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            if (NumBoot2Pages != 0) Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            // User is added first, and the boot regions are skipped under the same conditions as
            // when they are created.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0) MemoryRegions.Add(Boot1);
            if (NumBoot2Pages != 0) MemoryRegions.Add(Boot2);
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            PowerUp   = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // The order of this list matters: the card-init operation at index 0 is handed to the
            // erase and partition-config operations below, so it must stay first.
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));

            // The erase operation gets PowerDown, PowerUp and the card-init operation, so those
            // have to exist before this line.
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            // Second-stage setup that writes the ECSD fields named in each class, in this order.
            // PSA is disabled in the constructor, so this device skips its entry.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            if (PsaSupportEnabled == true) PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, false));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Each region gets write, read and verify, in that order. Boot operations are added
            // under the same nonzero checks used when the boot regions are created.
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));
            if (NumBoot1Pages != 0)
            {
                Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
            }
            if (NumBoot2Pages != 0)
            {
                Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
            }
            GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

            // Skipped for this device, because PsaSupportEnabled is false.
            if (PsaSupportEnabled == true) PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 0));

            // Final steps: a standalone CRC, a read of the final ECSD, then the power-down
            // notification.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        }
        #endregion

        #region Device specific Validation
        /// <summary>
        /// A true result means at least one check failed. Each failing step sets overallResult to
        /// true and never back to false.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool overallResult = OverallValidate(ref errors);

            //Check if all img sizes are smaller than Max-Pre-Load-Data size
            StoreCurrentImageSizes(MemoryRanges, PageSize);
            // Adds the byte lengths of every sub-range in ranges whose MemoryRegionIndex is 0. For
            // example, two sub-ranges of 131072 bytes give a total of 262144.
            var totalSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // The byte total is turned into a page count and handed to the second-stage setup
            // operations so they can check it.
            DataSizeInImages = totalSize / PageSize;
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)) overallResult = true;

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)) overallResult = true;

            // test if MaxSize is exceded
            if (totalSize > ForeseeMaxPreLoadingDataSize)
            {
                string s = $"This device pre-burn data size limited to {ForeseeMaxPreLoadingDataSize / (float)0x40000000}G!)";
                errors.Add(new DriverValidationError(1000018, s));
                overallResult = true;
            }
            return overallResult;
        }
        #endregion

        #region Put
        /// <summary>
        /// Both commands set JobType to Unknown and set LoadType, then pass the command to all four
        /// operation lists and return their answer. Any other command changes nothing and returns
        /// "unknown command".
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);
            string s = "unknown command";
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = EcsdJobOperation.Unknown;
                // A device read sets LoadType to Read before the command is passed on, so the
                // operations receive the updated Parameters.
                Parameters.LoadType = LoadOperationFlag.Read;
                s = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation.Unknown;
                // Load from Master uses the same path as algo_read and differs only in the
                // LoadType flag.
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                s = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return s;
        }
        #endregion
    }
}
