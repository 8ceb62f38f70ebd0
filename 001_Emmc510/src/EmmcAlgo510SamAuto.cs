/*
 * Defines a device-specific eMMC algorithm. The constructor fixes the part's geometry, identifiers
 * and feature flags. Init turns these into one shared EmmcParameters object, a list of memory
 * regions and ordered lists of device operations. Validate sizes the configured images and hands
 * the result to the second set of pre-region operations. ConstructOperationQueue then arranges
 * those operations into the execution order for stand-alone or client mode. The queue builder
 * picks operations by list position and regions by the index enum, so the order in which Init adds
 * them is part of how the class works.
 */
using System;
using System.Linq;
using SdPhy;
using eMMC;
using eMMC510;
using eMMC510.SamsungAuto;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoEmmc;
using Emmc500;
using Emmc450;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace Emmc510
{
    /// <summary>
    /// Implements IDriverOperationQueue through ConstructOperationQueue, which reads the region and
    /// operation lists that Init fills.
    /// </summary>
    public class EmmcAlgo510SamAuto : EmmcAlgo510, IDriverOperationQueue
    {
        /// <summary>
        /// Chooses whether Init adds a firmware update memory region; only Fw14nmAutoFile does. The
        /// Description attributes hold the display text for each choice.
        /// </summary>
        public enum FwUpdateType
        {
            [Description("No FW Update")]
            NoFwUpdate,
            [Description("14nm Automotive FW Update")]
            Fw14nmAutoFile
        };

        /// <summary>
        /// Read only in Init, where it is handed to the firmware version check operation at
        /// PreRegionOperations index 3; being private, only the constructor sets it.
        /// </summary>
        private string FirmwareDefaultValue { get; set; }
        /// <summary>
        /// Read only in Init to choose the clock, so it must be set before Init runs to have any
        /// effect.
        /// </summary>
        public bool SkipTurboBoost { get; set; }
        /// <summary>
        /// Read only in Init; the constructor sets NoFwUpdate, so the firmware region exists only
        /// if this is changed to Fw14nmAutoFile before Init.
        /// </summary>
        public FwUpdateType FwUpdateFileType { get; set; }

        // Constructor
        public EmmcAlgo510SamAuto()
        {
            // MUST Fields, Mandatory.
            FirmwareDefaultValue = "00-00-00-00-00-00-00-63";
            FwUpdateFileType = FwUpdateType.NoFwUpdate;
            SkipTurboBoost = false;

            // AlgoFlavor and DeviceId must be set before the CalculateDriverId call further down,
            // which combines them with Version and AlgoTypeVersion.
            AlgoFlavor = 1;
            EmmcVersion = eMMCVersionType.Emmc510_MMC5_0;
            Keywords = "eMMC 5.10";
            DeviceId = 0x105db;
            MemorySize = "128GByte";

            Manufacturer = ManufacturerList.Samsung;
            DeviceMenuName = "KLMDG2REWF-B04Q";
            DevicePackage = "FBGA153";
            // Comma-separated list that Init turns into AdapterIds through
            // CreateAdapterListFromAdapterString.
            AdapterListString = "111008,210008,310008,311008";
            // Passed to every memory region that Init creates, including the optional firmware
            // region.
            MinimumProgrammingPageSize = 65536;

            // Equal to NumUserPages, so the footnote logic below takes its plain branch; the value
            // also reaches Parameters.MaxPreLoadSize in Init.
            MaxPreLoadingDataSize = 249921536;

            // PsaSupportEnabled and PsaManualOnly decide which PSA operation Init adds.
            // EnforcedPsaFeature is passed into that operation and adds a footnote sentence.
            // IncludeAllPartitionsInPsaSize makes Validate count boot and general partitions in
            // the PSA data size.
            PsaSupportEnabled = true;
            PsaManualOnly = true;
            EnforcedPsaFeature = true;
            IncludeAllPartitionsInPsaSize = true;

            // Counted in pages. Init also uses this value as the page count for each of the four
            // general user regions.
            NumUserPages = 249921536;
            NumBoot1Pages = 65280;
            NumBoot2Pages = 65280;

            EnhanceUserAreaMaxSize = 2542;
            HighCapWriteProtGroupeSize = 32;
            HighCapEraseUnitSize = 1;

            ChipId = new byte[] { 0x15, 0x00, 0x44, 0x52, 0x57, 0x46, 0x34, 0x52 };

            // Handed to the erase operation built in Init.
            EraseMethod = EmmcEraseMethod.SecureTrim1;
            IoVoltage = SdVoltage.V180;

            // Comma-separated list that Init turns into PartNames.
            PartNamesString = "KLMDG2REWF-B04Q,KLMDG2REWF-B04P";

            BkOpsDefaultValue = 0x02;
            BusyTimeoutMs = 5000;
            WriteReliabilitySettingDefaultValue = 0x1f;

            // Must stay after the assignments above, since it reads DeviceId and AlgoFlavor as
            // they stand at this point.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Zero or a limit equal to the whole user area both mean there is no partial cap to
            // report. With the values above, 249921536 equals 249921536, so this branch is taken.
            if(MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                // Both divisions are integer divisions. For example, a limit of 124960768 pages
                // gives 124960768*100/249921536 = 50 percent. The MByte figure converts pages to
                // bytes with PageSize and divides by 1048576.
                FootNotes = string.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.",
                    (MaxPreLoadingDataSize * 100) / (NumUserPages)
                    , (MaxPreLoadingDataSize * PageSize) / (1024 * 1024));
            }
            // True in this constructor, so the PSA sentence is always appended after whichever
            // text was chosen above.
            if(EnforcedPsaFeature) 
            {
                FootNotes += " Memory in TLC mode will require Product State Awareness to be enabled. PSA is a one time operation.";
            }

            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, eMMC FFU, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification, Refresh";
            AlgoVersioning = new AlgoVersioning("eMMC_TB_V05", "2.5.4.109");
        }

        // Set DEVICE Specific parameters. [Mandatory Function]
        public override void Init()
        {
            // Setup Reference to ECSD helper class first.
            EmmcEcsd.Init();

            // Convert the Adapter List in String format to List of int
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Convert the Part Number List in String format to List of string
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // Defaults to TuboBoost Clock
            ClockSpeed = SdClock.TurboBoostClock;
            // SkipTurboBoost only lowers the clock. ClockSpeed is copied into Parameters just
            // below, so a later change to it does not reach the operations.
            if(SkipTurboBoost) 
            {
                ClockSpeed = SdClock.NormalFpgaConnectionClock;
            }

            // A single Parameters instance is given to every operation and region operation built
            // below, so they all share it. Put and ConstructOperationQueue later change its
            // JobType and LoadType in place. The values are read at this moment, so assigning
            // these properties after Init does not update Parameters.
            Parameters = new EmmcParameters()
            {
                SdHc = this.SdHc, // true for anything larger than SDSC (2GB)
                PageSize = this.PageSize,
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,
                ClockSpeed = this.ClockSpeed,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = this.IoVoltage, // IO Voltage for the memory. Either 1.2, 1.8 or 3.3 V.
                IsHsType = this.IsHsType, // booleon for High Speed type required for api call below. 
                ChipId = this.ChipId, //Define the chipId for the device.
                BlankState = this.BlankState, // define via device specification 0x00 or 0xFF. Or needed for prolonger due to half-written pages.
                NumUserPages = this.NumUserPages, // in *pageSize
                NumBoot1Pages = this.NumBoot1Pages,
                NumBoot2Pages = this.NumBoot2Pages,
                EraseTimeoutMs = this.EraseTimeoutMs, // How long to wait for an erase to complete in Ms.
                DutId = DutId, //serial number from UI
                JobType = EcsdJobOperation,
                EmmcVersion = EmmcVersion,
                EmmcMemoryType = EmmcNandMemType,
                WriteReliabilitySettingDefaultValue = this.WriteReliabilitySettingDefaultValue,
                EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = this.HighCapEraseUnitSize,
                MaxPreLoadSize = this.MaxPreLoadingDataSize,
                InterfaceDriveStrength = this.InterfaceDriveStrength,
                BkOpsDefaultValue = this.BkOpsDefaultValue,
                BaseAlgoRef = this,
            };

            // Each region gets its page count, PageSize, a start of 0, BlankState and the minimum
            // programming size. The seven regions are then added to MemoryRegions in the
            // index-enum order User, Boot1, Boot2, GeneralUser1 to GeneralUser4.
            // ConstructOperationQueue selects regions by those enum values, so this order must
            // match the enum.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            // The general user regions are all declared with NumUserPages, the full user-area
            // size, as their upper limit.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);

            // Define the available Memory Regions. (DRV)
            // Must be in Enum order!
            //                   0
            MemoryRegions.Add(User);
            //                   1
            MemoryRegions.Add(Boot1);
            //                   2
            MemoryRegions.Add(Boot2);
            //                   3
            MemoryRegions.Add(GeneralUser1);
            //                   4
            MemoryRegions.Add(GeneralUser2);
            //                   5
            MemoryRegions.Add(GeneralUser3);
            //                   6
            MemoryRegions.Add(GeneralUser4);

            // Startup and Powerdown operations are user defined implemented in the eMMC Parent Algo.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            // The same PowerUp and PowerDown instances are later passed to the erase, partition
            // config and firmware update operations, so those can power-cycle the device.
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            //                        0                                     1                                                         2
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            // PreRegionOperations is addressed by index in ConstructOperationQueue. Index 0, the
            // card init, always runs. Index 1, ECSD read, runs only in client mode. Index 2, the
            // ID check, always runs. Index 3 runs conditionally. Inserting or reordering entries
            // here shifts those roles.
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));
            // Index 3. It receives FirmwareDefaultValue, and the queue builder may select the
            // firmware region just before it.
            PreRegionOperations.Add(new EmmcSamFwVersionCheck(SdApi, Parameters, EmmcEcsd, FirmwareDefaultValue));

            // The `as` cast relies on index 0 being the init card operation; any other type there
            // would pass null. The erase is queued only in stand-alone mode when the BCE job value
            // is 1.
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0] as EmmcInitCardOperation);

            //After erase set some of the ecsd adjustments:
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0] as EmmcInitCardOperation)); //With power off and on cycle
            // PreRegionOperationsSet2 is queued in list order after the optional erase, starting
            // with the partition config added just above that power-cycles the device. Each of
            // these ECSD setting steps shares the EmmcEcsd helper.
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new Emmc510Ecsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcSamRefresh(SdApi, Parameters, EmmcEcsd));
            // Validate passes DataSizeInImages to the whole Set2 list through
            // ProvideDataToPreRegionOperation.
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            // With the constructor's flags, both true, the manual-only PSA variant is added. The
            // other variant is used only when PsaManualOnly is false.
            if(PsaSupportEnabled) 
            {
                if(PsaManualOnly)
                {
                    PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperationManualOnly(SdApi, Parameters, EmmcEcsd, EnforcedPsaFeature));
                }
                else
                {
                    PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, EnforcedPsaFeature));
                }
            }
            // Added last, so the power-down notification setup runs after all other Set2 steps,
            // including PSA.
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            //                       0 User Region Data
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            // Every region's operation list is filled in write, read, verify order, and each
            // operation gets SdApi and the shared Parameters.
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

            //                         1 Boot 1 Region Data
            Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));

            //                         2 Boot 2 Region Data
            Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));

            //                         3 General Purpose Region Data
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

            if(PsaSupportEnabled)
            {
                // The post-region PSA step exists only together with PSA support, and it receives
                // the shared ECSD helper and a fixed argument of 100000.
                PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 100000));
            }
            // PostRegionOperationsSet2 runs after PostRegionOperations. Each entry is queued only
            // if enabled.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

            // This Memory Region represents a part of the Firmware Region in the device.
            if(FwUpdateFileType == FwUpdateType.Fw14nmAutoFile) 
            {
                // An empty constants dictionary is handed to the firmware region.
                IDictionary<string, string> networkPathConstantsFw = new Dictionary<string, string>();

                // The firmware region is 1024 pages. It is added after the seven standard regions,
                // so its list position follows theirs and it exists only for Fw14nmAutoFile.
                FirmwareUpdate = new MemoryRegionV4("Firmware Update", 1024, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0, networkPathConstantsFw);
                MemoryRegions.Add(FirmwareUpdate);
                // The firmware write gets the power-down, power-up and init card operations, with
                // the same index-0 cast as the erase operation.
                FirmwareUpdate.Operations.Add(new EmmcFirmwareUpdateWriteOperation(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0] as EmmcInitCardOperation));
            }
        }

        //   Define the control fields from the user interface
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Resets the Memory region size and enables the ones still included in the ranges. (Set by class AlgoBase)
            bool retVal = OverallValidate(ref errors);

            // Quick fix element for now. Stores the number of pages the are configured for writing/reading/..
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Get the Region size.
            long userImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.User).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // Each total adds the ByteLength of every sub-range in every range mapped to that
            // region index. A region with no configured ranges contributes 0.
            long boot1ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long boot2ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gp1ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gp2ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gp3ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long gp4ImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long fwImageSize = MemoryRanges.Where(range => range.MemoryRegionIndex == (int)MemoryRegionIndexMemoryUsingOperationQueue.User).Sum(range => range.ByteLength);

            // The constructor sets IncludeAllPartitionsInPsaSize, so boot and general sizes all
            // join the user size. For example, User 8192 plus Boot1 2048 plus the others at 0
            // gives 10240 bytes. The general-only branch applies only when the first flag is
            // false.
            if(IncludeAllPartitionsInPsaSize)
            {
                userImageSize += boot1ImageSize + boot2ImageSize + gp1ImageSize + gp2ImageSize + gp3ImageSize + gp4ImageSize;
            }
            else if(IncludeGeneralUserPartitionInPsaSize)
            {
                userImageSize += gp1ImageSize + gp2ImageSize + gp3ImageSize + gp4ImageSize;
            }
            // Integer division truncates partial pages. For example, 10240 bytes at a 512-byte
            // page would give 20, and 10300 bytes would also give 20.
            DataSizeInImages = userImageSize / PageSize;

            // retVal only ever moves to true after OverallValidate. The result is therefore true
            // if OverallValidate or any of the three checks below returned true.
            if(ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)) 
            {
                retVal = true;
            }

            // Make sure previously enabled/disabled operations are checked accordingly. This function propagates the given user setting of the execution indicator by the
            // start client.
            if(ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)) 
            {
                // ValidateOperations receives all four operation lists, so the execution settings
                // chosen by the client are applied to each of them.
                retVal = true;
            }

            // Receives the combined size built above. When partitions are included, boot and
            // general data count against the pre-load limit along with user data.
            if(MaxPreLoadDataSizeCheck(ref errors, userImageSize, fwImageSize, Parameters))
            {
                retVal = true;
            }

            // True if OverallValidate or any of the three checks above returned true.
            return retVal;
        }

        #region Algo Command Facilitation
        // Algos can be executed directly from command line (IFD) using the UI code /Gui/Algo/Put code.
        public override string Put(string cmd)
        {
            // Commands arrive as plain strings. Only the two exact matches below change state.
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);
            // Returned for any string other than the two commands, with Parameters left unchanged.
            string retVal = "unknown command";

            // Blank command arguments. We might present a File hand-back to the user in form of a loadable payload.
            if(cmd == "algo_read")
            {
                // Sets a job read from device being programmed.
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // Both commands clear the job type, so ECSD setup steps that depend on JobType see
                // no programming or verify job.
                Parameters.JobType = EcsdJobOperation.JobTypeNone;
                // Only LoadType differs between the two commands: reading from the device here,
                // and loading from a master below.
                Parameters.LoadType = LoadOperationFlag.ReadFromDevice;
                // Hands the same command to all four operation lists and returns their combined
                // answer.
                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // Blank command arguments. We might present a File hand-back to the user in form of a loadable payload.
            if(cmd == "algo_lfm")
            {
                // Sets a job read from device being programmed.
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                // The load-from-master path mirrors algo_read, apart from the LoadType value set
                // next.
                Parameters.JobType = EcsdJobOperation.JobTypeNone;
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // The two checks are separate ifs, but a string can equal only one command, so at most
            // one branch runs.
            return retVal;
        }
        #endregion

        #region Operation Queue

        /// <summary>
        /// Builds the run order in three steps: pre-region operations, region selections (write
        /// then verify in stand-alone mode, one combined selection in client mode), then
        /// post-region operations. It also sets Parameters.JobType as a side effect. In client mode
        /// it throws when the firmware region is selected or the region array is empty.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var driverOperations = new Queue<DriverOperation>();
            // job 0 means programming, and 1 means verify-only region passes. bce 1 adds the erase
            // in stand-alone mode.
            int job = Convert.ToInt32(JobProcessEnum);
            int bce = Convert.ToInt32(JobBceProcessEnum);

            // Logs the chosen flow type to the console.
            Console.WriteLine(" ***  ConstructOperationQueue - {0}  *** ", type);

            #region Pre-Region Operations
            // The card init operation is always queued first, whatever the mode or job.
            driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[0]));
            // ECSD read, at index 1, is queued only in client mode.
            if(type == ExecutionFlowType.ClientMode)
            {
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[1]));
            }
            // The ID check, at index 2, is queued in every mode.
            driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[2]));
            if(type == ExecutionFlowType.StandAloneMode)
            {
                if(job == 0)
                {
                    // When programming with the firmware region selected, that region is selected
                    // first. The version check at index 3 then runs even if it is disabled.
                    // Without the firmware region, it runs only if enabled.
                    if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.FirmwareUpdate)))
                    {
                        driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.FirmwareUpdate }));
                        driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[3]));
                    }
                    else if(PreRegionOperations[3].Enabled)
                    {
                        driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[3]));
                    }
                }
                else
                {
                    // For jobs other than programming, the version check depends only on its
                    // Enabled flag, and the firmware region is never selected.
                    if(PreRegionOperations[3].Enabled)
                    {
                        driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, PreRegionOperations[3]));
                    }
                }
            }
            // Erase runs only in stand-alone mode with bce equal to 1, after the ID and version
            // checks and before the ECSD setup steps.
            if((bce == 1) && (type == ExecutionFlowType.StandAloneMode))
            {
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunEmmc, EraseOperation));
            }
            foreach(var operation in PreRegionOperationsSet2) //What's left
            {
                // In client mode every Set2 operation is queued regardless of Enabled. In
                // stand-alone mode only enabled ones are queued.
                if(operation.Enabled || type == ExecutionFlowType.ClientMode)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, operation));
                }
            }
            #endregion
            #region Region-Operations in ClientMode
            if(type == ExecutionFlowType.StandAloneMode)
            {
                // Any job other than 0 is treated as verify for JobType, including values that
                // queue no regions in the switch below.
                Parameters.JobType = job == 0 ? EcsdJobOperation.Programming : EcsdJobOperation.Verify;
                switch(job)
                {
                    case 0:
                        // Programming pass. Each selected region is queued in the fixed order
                        // Boot1, Boot2, GeneralUser1 to 4, then User, whatever the order of the
                        // array. A null array queues nothing.
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.User)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegion, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.User }));
                        }
                        // Verify pass over the same regions in the same order. It is queued after
                        // all writes, so every region is written before any is verified.
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.User)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.User }));
                        }
                        break;
                    // Verify-only job. It queues the same verify selections as the second half of
                    // the programming case, with no writes.
                    case 1:
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.Boot2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser1 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser2 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser3 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.GeneralUser4 }));
                        }
                        if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.User)))
                        {
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegionVerify, null, new int[] { (int)MemoryRegionIndexMemoryUsingOperationQueue.User }));
                        }
                        break;
                    // Any other job value queues no region selection at all.
                    default: break;
                }
            }
            else if(type == ExecutionFlowType.ClientMode)
            {
                // Client mode reads, so the job type is cleared before the region step.
                Parameters.JobType = EcsdJobOperation.JobTypeNone;
                // The firmware region cannot be read back, so selecting it stops queue
                // construction with an exception.
                if((enabledRegions != null) && (enabledRegions.Contains((int)MemoryRegionIndexMemoryUsingOperationQueue.FirmwareUpdate)))
                {
                    throw new ViperException(ErrorCodes.InvalidDriverRegionNumber, "Please un-select the FW Region - it can not be read.");
                }
                else if(enabledRegions != null)
                {
                    if(enabledRegions.Length > 0)
                    {
                        // All selected regions go into one SelectNextMemoryRegions entry, in the
                        // order given. A null array queues none and does not throw.
                        driverOperations.Enqueue(new DriverOperation(DriverOperationType.SelectNextMemoryRegions, null, enabledRegions));
                    }
                    else
                    {
                        // An empty but non-null array is treated as an error.
                        throw new ViperException(ErrorCodes.RegionNotSelected, "Construct Operation Queue has been called without a region enabled.");
                    }
                }
            }
            #endregion

            #region Post-Region Operations
            // Post-region operations are queued only when enabled, the same in both modes, first
            // PostRegionOperations and then PostRegionOperationsSet2.
            foreach(var operation in PostRegionOperations)
            {
                if(operation.Enabled)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, operation));
                }
            }
            foreach(var operation in PostRegionOperationsSet2)
            {
                if(operation.Enabled)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.OperationRunNet, operation));
                }
            }
            #endregion
            // The caller receives a fresh queue on each call. The only shared state this method
            // changes is Parameters.JobType.
            return driverOperations;
        }
        #endregion
    }
}
