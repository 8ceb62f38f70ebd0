/*
 * Describes one eMMC 5.10 device: the constructor fixes its identity, geometry and defaults, and
 * Init turns them into one shared EmmcParameters object, seven memory regions and ordered
 * operation lists, all built on the same SdApi and Parameters. Card init, ECSD read and ID check
 * go into the first pre-region list, erase is held apart, and a second list applies configuration
 * after it. Each region gets a write, read and verify block, and the post list computes a CRC,
 * reads the final ECSD and sends power-down notification. Validate measures the loaded images
 * against these settings, and Put switches Parameters into a read or load-from-master mode before
 * passing the command to every operation list.
 */
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using Emmc450;
using Emmc500;
using SdPhy;
using System;
using System.Collections.Generic;
using System.Linq;
using eMMC;
using eMMC510.SuperAlgo;

namespace Emmc510
{
    /// <summary>
    /// Adds to EmmcAlgo500 the geometry of this device, a list of two device parameter sets and its
    /// own Validate and Put handling.
    /// </summary>
    public class EmmcAlgoSuperAlgo : EmmcAlgo500
    {
        /// <summary>
        /// Two parameter sets, each holding user and boot sizes, an enhanced user area value,
        /// write-protect group and erase unit sizes, and an eight-byte id; it stays null until Init
        /// assigns it.
        /// </summary>
        public IList<EMmcParameter> EmmcDeviceParameter { get; set; }
        /// <summary>
        /// Only sets properties here; no operation or region exists until Init runs, and Init reads
        /// these values, so they must be final before it is called.
        /// </summary>
        public EmmcAlgoSuperAlgo()
            : base()
        {
            Name = "TurboBoost 5.10 eMMC support";
            EmmcVersion = eMMCVersionType.v510;
            Keywords = "eMMC 5.10";
            DeviceId = 0x5E52;
            MemorySize = "8GByte";
            Manufacturer = AlgoFoundation.ManufacturerList.Custom;
            DeviceMenuName = "eMMC8G-110008";
            DevicePackage = "FBGA153";
            AdapterListString = "110008,210008,310008";
            // 256 * 1024 = 262144, passed to every memory region in Init as its minimum
            // programming size.
            MinimumProgrammingPageSize = 256 * 1024;
            // Equal to NumUserPages below, so the first FootNotes branch is taken.
            MaxPreLoadingDataSize = 15269888;
            NumUserPages = 15269888;
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;
            EnhanceUserAreaMaxSize = 437;
            HighCapWriteProtGroupeSize = 16;
            HighCapEraseUnitSize = 1;
            ChipId = new byte[] { 0x11, 0x00, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 };
            EraseMethod = EmmcEraseMethod.Sec;
            IoVoltage = SdVoltage.v3_0;
            PartNamesString = "eMMC8G-110008";
            WriteReliabilitySettingDefaultValue = 0x1F;
            // Reads DeviceId, so it must come after DeviceId is assigned; moving it up would hash
            // the base default instead.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";
            // With both sizes at 15269888 the second test is true, so the device-list note is
            // used. Any other nonzero pre-load size takes the percentage note.
            if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                FootNotes = "This Support is designed to work for 2 device types:\r\n"
                            + "SanDisk: SDINBDG4-8G, SDINBDG4-8G-I, SDINBDG4-8G-I1, SDINBDG4-8G-XI1, " +
                              "SDINBDG4-8G-I2, SDINBDG4-8G-XI2, SDINBDG4-8G-ZA and SDINBDG4-8G-XA\r\n"
                            + "SK hynix: H26M41208HPRA, H26M41208HPRI, H26M41208HPRN and H26M41208HPRQ\r\n\r\n"
                            + "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                // Integer math throughout: for example, a pre-load size of 7634944 against
                // 15269888 user pages gives 763494400 / 15269888 = 50 percent. The MByte value
                // divides bytes by 1048576 (2^20) and truncates.
                FootNotes = string.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.",
                                          (MaxPreLoadingDataSize * 100) / NumUserPages, (MaxPreLoadingDataSize * PageSize) / 1048576);
            }
        }

        /// <summary>
        /// Builds everything the driver runs from the constructor's values; calling it again would
        /// add a second copy of each region and operation to the lists.
        /// </summary>
        public override void Init()
        {
            EmmcEcsd.Init();    // <=== MUST call before 'Validate()'...

            EmmcDeviceParameter = new List<EMmcParameter>();
            // The hex sizes are given in decimal in the trailing comments, for example 0xE90000 =
            // 15269888, which equals NumUserPages, while the second set's 0xE90E80 = 15273600 is
            // larger.
            EMmcParameter emmcParameter1 = new EMmcParameter( 0xE90000,    // 15.269.888 = (0xE90000) is Max User Area Parameter for devices H26M41208*
                                                              0xE90000,    // 15.269.888 = User Area Density Parameter
                                                              0x004000,    // 16384 = Boot 1/2 Area Parameter
                                                              0x004000,    // Boot 1/2 Area Density Parameter
                                                              0x1D2,       // Enhanced User Data Area Parameter
                                                              16,          // High Capacity Write Protect Group Size
                                                              1,           // High Capacity Erase Unit Size
                                                              new byte[] { 0x90, 0x00, 0x48, 0x38, 0x47, 0x34, 0x61, 0x32 });
            EMmcParameter emmcParameter2 = new EMmcParameter( 0xE90E80,    // 15.273.600 = (0xE90E80) is Max User Area Parameter for devices SDINBDG4-*
                                                             0xE90E80,    // 15.273.600 = User Area Density Parameter
                                                             0x002000,    // 8192 = Boot 1/2 Area Parameter
                                                             0x002000,    // Boot 1/2 Area Density Parameter
                                                             0x1B5,       // Enhanced User Data Area Parameter
                                                             16,          // High Capacity Write Protect Group Size
                                                             1,           // High Capacity Erase Unit Size
                                                             new byte[] { 0x45, 0x00, 0x44, 0x47, 0x34, 0x30, 0x30, 0x38 });
            EmmcDeviceParameter.Add(emmcParameter1);
            EmmcDeviceParameter.Add(emmcParameter2);

            // Both lists are parsed from strings set in the constructor, so a change to those
            // strings takes effect at the next Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if(DoubleSpeedLicense)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            // Must be set before the Parameters initializer below, which reads ClockSpeed; without
            // the license the slower Safe clock is used.
            ClockSpeed = DoubleSpeedLicense ? SdClock.Normal : SdClock.Safe;
            // Snapshots the algo's current settings into one object that every operation and
            // region op below receives, so they all share the same configuration; later property
            // changes are not seen through these copied values.
            Parameters = new EmmcParameters
            {
                SdHc = SdHc,
                PageSize = PageSize,
                DataWidth = DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = IoVoltage,
                IsHsType = IsHsType,
                ChipId = ChipId,
                BlankState = BlankState,
                NumUserPages = NumUserPages,
                NumBoot1Pages = NumBoot1Pages,
                NumBoot2Pages = NumBoot2Pages,
                EraseTimeoutMs = EraseTimeoutMs,
                DutId = DutId,
                JobType = EcsdJobOperation,
                EmmcVersion = EmmcVersion,
                EmmcMemoryType = EmmcNandMemType,
                WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = MaxPreLoadingDataSize,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this
            };

            // Memory
            User =
               new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // Boot areas use NumBoot1Pages and NumBoot2Pages (8192 each), far smaller than the
            // user area.
            Boot1 =
               new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            Boot2 =
               new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // The general user partitions are declared at NumUserPages, their largest possible
            // size, as the region names say.
            GeneralUser1 =
               new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser2 =
               new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser3 =
               new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser4 =
               new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // Addition order sets each region's position in MemoryRegions; User goes first, at
            // position 0.
            MemoryRegions.Add(User);
            MemoryRegions.Add(Boot1);
            MemoryRegions.Add(Boot2);

            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            // Ops
            // PowerUp/Down operations are separate using special methods calling directly into SD-API:
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            // Power-up and power-down are built before erase and partition configuration because
            // both take them as constructor arguments.
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // The selection of operations and their ordering is done here...
            // New regions (Boot partition 1 and 2) first require configuration
            // and register extractions by basic init and idle operations.

            // 'PreOps' #1
            // What must be initialized before 'PreOps' #2...
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            // Keep the card init operation at index 0: the erase and partition-config operations
            // below receive PreRegionOperations[0] directly, and a different first entry would
            // hand them another operation.
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));   // Alg5710 'PreOps' #1
            PreRegionOperations.Add(new EmmcSuperAlgoIdCheck(SdApi, Parameters, EmmcEcsd));   // Alg5710 'PreOps' ID check #1 (production stuff from emmc450 Algo)

            // PreOps 'Erase', that must be excluded before 'Pre-Load'
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]); // Erases by:
                                                                                                                                                         // CMD35/36
                                                                                                                                                         // Erase
            // PreOps 'Configs', that must follow 'Erase'...
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));   // CMD6 Partition X - Only allowed after 'Erase'!
            // Set2 runs in the order added; the partition config just above is noted as allowed
            // only after erase, so none of these configuration steps may move into the first list.
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));  // CMD6 Set Reset
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));     // CMD6 Set 'BKOPS'
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd)); // CMD6 Write Reliability
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));  // CMD6 FW-Conf
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd)); // CMD6 Boot Config
            // Validate hands the image size in pages to this list through
            // ProvideDataToPreRegionOperation, which gives this check its data.
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));  // CMD6 PowerDown Notification


            // Operations per region (User: erase/write/verify, boot1:...) are added as a 'block' to
            // make region handling easier in 'GUI'...
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));
            // Each region gets its own write, read and verify block, so the interface can handle a
            // region as one unit.
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

            Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));

            Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));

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

            // Post operations follow the region blocks: stand-alone CRC, a final ECSD read, then
            // the power-down notification that the earlier setup step configured.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        }

        /// <summary>
        /// Validate the Algo, its configuration and images
        /// </summary>
        /// <param name="errors">Validation errors are added to this list</param>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // result starts from the overall check, and each later helper that returns true sets
            // it to true, so the value returned is true if any one of them returned true.
            bool result = OverallValidate(ref errors);

            // Needed for validation of DataSizeInImages below...
            StoreCurrentImageSizes(this.MemoryRanges, PageSize);

            // Takes only ranges whose MemoryRegionIndex is 0 and adds up their sub-range byte
            // lengths, the bytes actually covered by images.
            long lastRegionImageByteSize = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // Adds up the full byte length of the same ranges, the space available for
            // MaxPreLoadDataSizeCheck to compare the image bytes against.
            long totalMemoryBytes = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);

            // store the last region image size in pages
            this.DataSizeInImages = lastRegionImageByteSize / PageSize;
            // Page count uses integer division, so a partial page is dropped: 1000000 image bytes
            // with a 512-byte page give 1953 pages. The count must be computed before this call,
            // which gives it to the Set2 operations.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)) { result = true; }

            // Checks every pre and post list but not the per-region operations or EraseOperation,
            // which are held elsewhere.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)) { result = true; }

            // Check max.Pre-Load-Data-Size with all images for enough space...
            if (MaxPreLoadDataSizeCheck(ref errors, lastRegionImageByteSize, totalMemoryBytes, Parameters)) { result = true; }

            // Errors found along the way are added to errors through the ref parameter whatever is
            // returned.
            return result;
        }

        /// <summary>
        /// Recognizes only the exact, case-sensitive strings "algo_read" and "algo_lfm"; any other
        /// command leaves Parameters unchanged and returns "unknown command".
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);

            // Default reply, kept when neither test below matches.
            string data = "unknown command";

            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");

                // Clearing JobType stops ECSD configuration for a read job; the two commands
                // differ only in LoadType.
                Parameters.JobType = EcsdJobOperation.None;
                Parameters.LoadType = LoadOperationFlag.Srd;
                // The reply is whatever the hand-down returns from the four lists; per-region
                // operations and EraseOperation are not passed.
                data = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // Independent of the first test, but the two strings cannot both match, so at most one
            // branch runs.
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");

                Parameters.JobType = EcsdJobOperation.None;
                Parameters.LoadType = LoadOperationFlag.Lfm;
                data = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // Returns the default text, or the hand-down's reply when a command matched.
            return data;
        }
    }
}
