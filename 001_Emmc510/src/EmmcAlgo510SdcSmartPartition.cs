/*
 * Describes one 32 GB eMMC 5.1 device with partition support and runs it on top of the EmmcAlgo500
 * base. The constructor fixes device constants, page counts and text, then derives the driver id
 * and footnote from them. Init must run next: it builds a Parameters object, the memory regions
 * and ordered operation lists, and hands Parameters and EmmcEcsd to each operation. Validate sums
 * image byte lengths per memory region index and passes them to the pre-load size checks. Put
 * switches Parameters into a read or load-from-master mode and forwards the command to all four
 * operation lists.
 */
using System;
using System.Linq;

using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

using SdPhy;

using AlgoFoundation;
using Emmc500;
using System.Collections.ObjectModel;

namespace Emmc510
{
    public class EmmcAlgo510SdcSmartPartition : EmmcAlgo500
    {
        public EmmcAlgo510SdcSmartPartition()
        {
            Name = "TurboBoost 5.10 eMMC support";

            EmmcVersion = eMMC.eMMCVersionType.Emmc51;

            Keywords = "eMMC 5.10";
            // DeviceId is read by CalculateDriverId below, so changing it also changes DriverId.
            DeviceId = 0x471B;
            MemorySize = "32GByte";
            Manufacturer = ManufacturerList.SanDisk;
            DeviceMenuName = "SDINBDA6-32G-XA";
            DevicePackage = "TFBGA153";
            AdapterListString = "110008,111008,210008,310008";

            // 32 * 1024 = 32768 bytes, given as the last argument to every memory region that Init
            // creates.
            MinimumProgrammingPageSize = 32 * 1024;

            // Equal to NumUserPages, so the footnote below takes its first branch; a smaller value
            // would switch to the percentage text.
            MaxPreLoadingDataSize = 61071360;
            PsaSupportEnabled = false;
            // Used both as the User region length and as the length of each General User region,
            // which are labelled as max. size.
            NumUserPages = 61071360;
            // Both boot counts only decide whether Init adds boot operations; the boot regions
            // themselves are created with 0xFF00 pages.
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;
            NumRpmbPages = 8192;
            EnhanceUserAreaMaxSize = 0x045B;
            HighCapWriteProtGroupeSize = 16; // 64MB/4MB
            HighCapEraseUnitSize = 1;
            BkOpsDefaultValue = 0x02; // SD_FMC_StandAloneBkopsEnable
            // Copied into Parameters.ChipId in Init.
            ChipId = new byte[] { 0x45, 0x00, 0x44, 0x41, 0x36, 0x30, 0x33, 0x32 };
            EraseMethod = eMMC.EmmcEraseMethod.EraseMethod2;
            IoVoltage = SdVoltage.Voltage170_195;
            PartNamesString = "SDINBDA6-32G,SDINBDA6-32G-H,SDINBDA6-32G-I,SDINBDA6-32G-XI,SDINBDA6-32G-I1,SDINBDA6-32G-XI1,SDINBDA6-32G-XA,SDINBDA6-32G-XA1,SDINBDA6-32G-XA2,SDINBDA6-32G-ZA,SDINBDA6-32G-ZA1,SDINBDA6-32G-ZA2";

            //Ext_CSD_WriteReliability_Parameter_Register
            WriteReliabilitySettingDefaultValue = 0x1F;

            // Must stay after the DeviceId assignment, because it reads DeviceId as it is at this
            // point.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // make sure to update "DriverFeature" when features are changed for the supported device.
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

            // Zero or a value equal to the whole user area gives the resize text without any size
            // limit.
            if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                FootNotes = "Enable Erase for re-programming to get best device performance." +
                            "This algorithm support resize the boot size, need to enable Partition Setup and Increase Boot Area Size." +
                            "The boot area memory region is set to the largest value 31.9MB, once set, the user data area will be decreased.";
            }
            else
            {
                // Both figures use integer division, so they round down. For example, 30535680
                // pages of 61071360 gives 3053568000 / 61071360 = 50%.
                FootNotes = String.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.", ((MaxPreLoadingDataSize * 100) / NumUserPages), ((MaxPreLoadingDataSize * PageSize) / (1024 * 1024)));
            }

            // Allow skip Clock pin for eMMC if a CLK DIV module is in use that accepts 2 diff. sources
            if (SkipClockPin)
            {
                // Only the command and data pins are kept when SkipClockPin is set. The default
                // list is replaced by this one.
                PinResourceFilter = new string[]
                {
                    "CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7"
                }; // NOT INCLUDED: "CLK", "DS", "REN",
            }
        }


        public override void Init()
        {
            // Runs first, before any operation below receives EmmcEcsd.
            EmmcEcsd.Init();

            // Turns the comma-separated strings set in the constructor into the lists used for
            // matching adapters and part names.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }

            // Must come before Parameters is built, because the initializer copies ClockSpeed as
            // it is at that moment.
            ClockSpeed = DoubleSpeedLicense ? SdClock.Clock375kHz : SdClock.Clock187_5kHz;

            // Collects the device settings into the one object that every operation below is
            // constructed with. BaseAlgoRef also gives those operations a reference back to this
            // algorithm.
            Parameters = new eMMC.EmmcParameters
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
                BkOpsDefaultValue = BkOpsDefaultValue,
                BaseAlgoRef = this
            };

            // Regions are added to MemoryRegions in this order: User, Boot1, Boot2, then General
            // User 1 to 4.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot1 = new eMMC.EmmcBoot1MemoryRegion("Boot Area Partition 1", 0xFF00L, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot2 = new eMMC.EmmcBoot2MemoryRegion("Boot Area Partition 2", 0xFF00L, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser1 = new eMMC.EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new eMMC.EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new eMMC.EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new eMMC.EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);

            MemoryRegions.Add(User);
            MemoryRegions.Add(Boot1); ;
            MemoryRegions.Add(Boot2);
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            PowerUp = new eMMC.EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new eMMC.EmmcPowerDownOperation(SdApi, Parameters);

            // The init-card operation must stay first, because PreRegionOperations[0] is passed
            // below to the erase and partition-config operations.
            PreRegionOperations.Add(new eMMC.EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperationSmartPartition(SdApi, Parameters, EmmcEcsd));

            // Gets PowerDown, PowerUp and the init-card operation, so it can power-cycle and
            // re-initialise the card during erase.
            EraseOperation = new eMMC.EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            // The second pre-region set runs the partition configuration first and then the ECSD
            // settings, the image size check, optional PSA and the power-down notification setup,
            // in the order they are added.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156_226SmartPartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC510.Emmc510Ecsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            // PsaSupportEnabled is set false in the constructor, so this is skipped unless the
            // flag changes before Init.
            if (PsaSupportEnabled)
            {
                PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, false));
            }
            PreRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            

            User.Operations.Add(new eMMC.EmmcWriteOperation(SdApi, Parameters));
            User.Operations.Add(new eMMC.EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new eMMC.EmmcVerifyOperation(SdApi, Parameters));

            // Write, read and verify are attached only when the partition has pages; both boot
            // counts are 8192 here.
            if (NumBoot1Pages != 0)
            {
                Boot1.Operations.Add(new eMMC.EmmcBoot1WriteOperation(SdApi, Parameters));
                Boot1.Operations.Add(new eMMC.EmmcBoot1ReadOperation(SdApi, Parameters));
                Boot1.Operations.Add(new eMMC.EmmcBoot1VerifyOperation(SdApi, Parameters));
            }

            if (NumBoot2Pages != 0)
            {
                Boot2.Operations.Add(new eMMC.EmmcBoot2WriteOperation(SdApi, Parameters));
                Boot2.Operations.Add(new eMMC.EmmcBoot2ReadOperation(SdApi, Parameters));
                Boot2.Operations.Add(new eMMC.EmmcBoot2VerifyOperation(SdApi, Parameters));
            }

            // The General User partitions always get operations, with no page-count guard.
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1WriteOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1ReadOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1VerifyOperation(SdApi, Parameters));

            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2WriteOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2ReadOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2VerifyOperation(SdApi, Parameters));

            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3WriteOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3ReadOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4WriteOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4ReadOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

            // Pairs with the PSA pre-region operation and is added under the same flag.
            if (PsaSupportEnabled)
            {
                PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd));
            }
            // Post-region operations run CRC, the final ECSD read and the power-down notification
            // in the order they are added.
            PostRegionOperationsSet2.Add(new eMMC.EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new eMMC.EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Only starts from the overall check. Each later check that returns true sets valid to
            // true, while a false result leaves it unchanged.
            bool valid = OverallValidate(ref errors);

            // v2.0.0 This is for calculating each eMMC partition within the total
            // EMMC memory region (and rotate into "SD Blocks" and any extra bytes).
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Sums the sub-range byte lengths of region index 0, while userRegionSize sums the
            // whole range lengths. For example, one range with sub-ranges of 4096 and 8192 bytes
            // gives preRegionSize 12288.
            long preRegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long userRegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
            long boot1RegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long boot2RegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long rpmbRegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 3).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gup1RegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 4).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gup2RegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 5).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gup3RegionSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 6).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            // When set, the sub-range totals of region indexes 1 to 6 are added to the pre-load
            // size; index 0 is already in it.
            if (IncludeAllPartitionsInPsaSize)
            {
                preRegionSize = preRegionSize + boot1RegionSize + boot2RegionSize + rpmbRegionSize + gup1RegionSize + gup2RegionSize + gup3RegionSize;
            }

            // Integer division drops a partial page; if PageSize were 512, 12288 bytes would give
            // 24 pages.
            DataSizeInImages = preRegionSize / PageSize;

            // Hands the page count to the second pre-region set, including the partition config
            // that sizes partitions from it.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                valid = true;
            }
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                valid = true;
            }
            // Compares the byte totals, not pages, against the pre-load limit held in Parameters.
            if (MaxPreLoadDataSizeCheck(ref errors, preRegionSize, userRegionSize, Parameters))
            {
                valid = true;
            }
            return valid;
        }

        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);

            // Returned as-is when cmd matches neither command; the comparison is exact and
            // case-sensitive.
            string returnString = "unknown command";

            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // SKIP together with USER_AREA puts the operations into a plain user-area read
                // before the command is handed down.
                Parameters.JobType = eMMC.EcsdJobOperation.SKIP;
                Parameters.LoadType = eMMC.LoadOperationFlag.USER_AREA;
                // The result of passing the command to all four operation lists replaces the
                // default reply.
                returnString = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                // Same as algo_read except for the load flag, which selects load-from-master.
                Parameters.JobType = eMMC.EcsdJobOperation.SKIP;
                Parameters.LoadType = eMMC.LoadOperationFlag.LOAD_FROM_MASTER;
                returnString = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            return returnString;
        }
    }
}
