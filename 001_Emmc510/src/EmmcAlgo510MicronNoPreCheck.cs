/*
 * Builds the programming algorithm for one Micron 128 GB eMMC part on top of the shared eMMC 5.0
 * algorithm base. The constructor fixes the device constants and feature flags and builds the
 * footnote text from them. Init turns those values into one shared Parameters object and fills the
 * operation lists and memory regions, so Init must run before the other members. Validate sums
 * image sizes into a page count for the pre-region operations, and ConstructOperationQueue turns
 * the lists into an ordered queue for a programming or a read-back flow. ExtractHeaderFromImage
 * copies version bytes out of the firmware image header.
 */
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Emmc450;
using Emmc500;
using Emmc500.BurstRead;
using Emmc500.MicronPsa;
using eMMC;
using eMMC500.MicronPsa;
using eMMC510;
using eMMC510.Nornetra;
using Micron;
using MMC510;
using SdPhy;
using SdPhy.SdFpgaDesign;
using ViperExceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Collections.ObjectModel;
using System.Diagnostics;



namespace Emmc510
{
    /// <summary>
    /// Device algorithm that also builds its own operation queue through IDriverOperationQueue;
    /// most of its behaviour is set by the constructor's property values, which Init reads when it
    /// builds the operation lists.
    /// </summary>
    public class EmmcAlgo510MicronNoPreCheck : EmmcAlgo500, IDriverOperationQueue
    {
        /// <summary>
        /// Chooses the refresh step that Init adds to the Set2 pre-region list: RefreshOtp adds the
        /// refresh setup operation, RefreshUpdate adds the update operation fed with
        /// RefreshDefaultValues, and NoDeviceRefresh adds neither step.
        /// </summary>
        public enum SfRefreshSelection
        {
            [Description("No Device Refresh")]
            NoDeviceRefresh = 0,
            [Description("Refresh is OTP")]
            RefreshOtp = 1,
            [Description("Refresh Update")]
            RefreshUpdate = 2
        }

        /// <summary>
        /// Selects where ExtractHeaderFromImage finds the version bytes in the firmware header:
        /// Emerald copies 8 bytes from offset 31, Pearl copies 4 bytes from offset 44, and
        /// NoFwUpdate copies nothing.
        /// </summary>
        public enum FwUpdateType
        {
            [Description("No FW Update")]
            NoFwUpdate = 0,
            [Description("Emerald FW Update")]
            FwEmeraldFile = 1,
            [Description("Pearl FW Update")]
            FwPearlFile = 2
        }


        /// <summary>
        /// Init passes this value to the operations as Parameters.MaxPreLoadSize; the attribute
        /// exposes it as a system-default setting shown in hex.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.Configurable("Micron MAX PRELOAD DATA SIZE", ConfigurationAccess.SystemDefault, "eCSD[21:18] - HEX ", ConfigurationPresentation.Hex)]
        public long MicronMaxPreLoadingDataSize { get; set; }
        public SfRefreshSelection RefreshSupportEnabled { get; set; }
        /// <summary>
        /// Init passes this flag to the full erase operation, and the constructor adds a footnote
        /// when it is set.
        /// </summary>
        public bool MultiplePsaMode { get; set; }
        /// <summary>
        /// Init passes this flag to the Micron PSA operation.
        /// </summary>
        public bool HybridPsaMode { get; set; }
        /// <summary>
        /// Init passes this flag to the full erase operation, together with MultiplePsaMode.
        /// </summary>
        public bool ResetPsaMode { get; set; }
        /// <summary>
        /// Init passes this array to the operations as Parameters.Firmware; the constructor never
        /// assigns it.
        /// </summary>
        public byte[] FirmwareIdBytes { get; set; }
        /// <summary>
        /// Two bytes that reach the refresh update operation only when RefreshSupportEnabled is
        /// RefreshUpdate.
        /// </summary>
        public byte[] RefreshDefaultValues { get; set; }
        /// <summary>
        /// When true, Init runs the bus at 26 MHz instead of 52 MHz.
        /// </summary>
        public bool SkipTurboBoost { get; set; }
        /// <summary>
        /// Read only by ExtractHeaderFromImage, which uses it to choose the header offset and
        /// length.
        /// </summary>
        public FwUpdateType FwUpdateFileType { get; set; }

        /// <summary>
        /// Assigns defaults first and then device-specific values, so several properties are
        /// written twice and the later value wins. For example, SkipClockPin ends true,
        /// MultiplePsaMode ends false, BkOpsDefaultValue ends 0x02, and RefreshSupportEnabled ends
        /// RefreshUpdate. The DriverId and footnote steps come last because they read these final
        /// values.
        /// </summary>
        public EmmcAlgo510MicronNoPreCheck()
        {
            SkipClockPin = false;
            IncludeAllPartitionsInPsaSize = false;
            IncludeGeneralUserPartitionInPsaSize = false;
            HybridPsaMode = false;
            ResetPsaMode = false;

            Name = "Micron 5.10 eMMC support";
            EmmcVersion = eMMCVersionType.eMmc50;
            MultiplePsaMode = false;
            BkOpsDefaultValue = 0x00;
            RefreshDefaultValues = new byte[2];
            SkipTurboBoost = false;
            RefreshSupportEnabled = SfRefreshSelection.NoDeviceRefresh;
            WriteReliabilitySettingDefaultValue = 0x1F;
            FwUpdateFileType = FwUpdateType.NoFwUpdate;

            // Overwritten to true further down together with PsaSupportEnabled.
            this.EnforcedPsaFeature = false;
            // Device Information
            Keywords = "eMMC 5.10, FBGA-Code: PO121";
            // Feeds CalculateDriverId below, so it must be set before that call.
            DeviceId = 0xAC07;
            MemorySize = "128GByte";
            Manufacturer = ManufacturerList.Micron;
            DeviceMenuName = "MTFC128GBCAQTC-AAT";
            DevicePackage = "LFBGA153";
            // Comma-separated adapter list that Init parses into AdapterIds.
            AdapterListString = "110008,111008,210008,310008";

            // Programming Information
            // Minimum Programming Page Size
            MinimumProgrammingPageSize = 4 * 1024;
            // Micron Pre loading size
            MicronMaxPreLoadingDataSize = 0xD0AB858;
            // Same value as MicronMaxPreLoadingDataSize. This copy drives the footnote percentage,
            // while the Micron copy goes into Parameters.
            MaxPreLoadingDataSize = 0xD0AB858;
            PsaSupportEnabled = true;
            EnforcedPsaFeature = true;

            // Region Information
            NumUserPages = 0xED20000L;
            // Boot partition sizes in pages; Init multiplies them by PageSize when it creates the
            // boot regions.
            NumBoot1Pages = 0xFC00L;
            NumBoot2Pages = 0xFC00L;
            EnhanceUserAreaMaxSize = 0x4F0;
            HighCapWriteProtGroupeSize = 64;
            HighCapEraseUnitSize = 1;

            // Device Locking Information
            ChipId = new byte[] { 0x13, 0x00, (byte)'A', (byte)'A', (byte)'M', (byte)'2', (byte)'0', (byte)'G' };
            // Init hands this mask to the ID check operation, which compares it against ChipId.
            ChipIdMask = new byte[] { 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF };
            // Passed to the full erase operation that Init creates.
            EraseMethod = EmmcEraseMethod.EmmcTrim;
            // Copied into Parameters.IoVoltage by Init.
            IoVoltage = SdVoltage.Voltage18;
            PartNamesString = "MTFC128GBCAQTC-AAT";

            // Overrides the NoDeviceRefresh default, so Init adds the refresh update operation
            // with the two bytes set below.
            RefreshSupportEnabled = SfRefreshSelection.RefreshUpdate;
            RefreshDefaultValues[0] = 0x64;
            RefreshDefaultValues[1] = 0xA1;

            // Makes the pin filter at the end of the constructor take effect.
            SkipClockPin = true;
            // Validate then adds all seven partition sizes to the PSA data count, and the else-if
            // branch for general partitions is never reached.
            IncludeAllPartitionsInPsaSize = true;
            BkOpsDefaultValue = 0x02;
            MultiplePsaMode = false;
            HybridPsaMode = true;
            // Init casts this value to int for the write and PSA operations; 20000 fits easily.
            BusyTimeoutMs = 20000;
            
            // Makes ExtractHeaderFromImage read the 4-byte version at header offset 44.
            FwUpdateFileType = FwUpdateType.FwPearlFile;

            // Runs after DeviceId is set so that the ID is built from the final device value.
            DriverId = CalculateDriverId(DeviceId, base.Version, base.AlgoTypeVersion, base.AlgoFlavor);

            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification, Refresh Feature, Multiple PSA";
            // Additional Messages
            if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                // No percentage is shown when no pre-load limit is set or when the limit equals
                // the whole user area.
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                // Integer arithmetic on longs. With the values above, 0xD0AB858 is 218,806,360 and
                // 0xED20000 is 248,643,584, so 21,880,636,000 / 248,643,584 gives ~88%. The MByte
                // figure is the limit times PageSize divided by 1,048,576, truncated.
                FootNotes = $"Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{MaxPreLoadingDataSize * 100 / this.NumUserPages}% - {MaxPreLoadingDataSize * PageSize / (1024 * 1024)} MByte.";
            }
            // Appended in every case, after the first footnote branch.
            FootNotes += $"\nBoot Partition Size can be increased up to 128MByte in 512kByte increments.";

            if (PsaSupportEnabled)
            {
                // PsaSupportEnabled is set true above, so this line is always added with the
                // constructor's values.
                FootNotes += $"\nPlease enable PSA feature for device programming. ";
            }

            // MultiplePsaMode ends false, so with these constructor values this text is not added.
            if (MultiplePsaMode)
            {
                FootNotes += $"Latest eMMC FW Version will support 'Multiple PSA' feature. Erase needs to be enabled. ";
            }

            if (RefreshSupportEnabled != SfRefreshSelection.NoDeviceRefresh)
            {
                // Added here because RefreshSupportEnabled ends as RefreshUpdate.
                FootNotes += $"\nUse Settings to enable/update Micron Flash Refresh. ";
            }

            // Configure pin filter when the SkipClockPin field has been set to True.
            if (SkipClockPin)
            {
                // The list contains the command and eight data lines only, so the clock line is
                // left out of the pin resources.
                PinResourceFilter = new[] { "CMD",
                                            "DATA0",
                                            "DATA1",
                                            "DATA2",
                                            "DATA3",
                                            "DATA4",
                                            "DATA5",
                                            "DATA6",
                                            "DATA7"};
            }
        }

        /// <summary>
        /// Builds Parameters and every operation and region from the current property values, so
        /// property changes must happen before this call. The order in which items are added to
        /// each list is the order in which ConstructOperationQueue later enqueues them.
        /// </summary>
        public override void Init()
        {
            // ECSD state is initialised first because the pre-region and post-region operations
            // below receive EmmcEcsd.
            EmmcEcsd.Init();

            // Parses the comma-separated strings set by the constructor into the adapter and part
            // name lists.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            /* set up all the parts for the process */
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Turbo boost is the default, which gives 52 MHz. Setting SkipTurboBoost selects 26
            // MHz instead.
            ClockSpeed = SdClock.Clock52MHz;
            // Runs after the 52 MHz default is assigned, so the 26 MHz setting overrides it.
            if (SkipTurboBoost == true)
            {
                ClockSpeed = SdClock.Clock26MHz;
            }

            // Every operation created below receives this same Parameters instance. Put and
            // ConstructOperationQueue later change its JobType and LoadType, and those changes are
            // what the operations see.
            Parameters = new EmmcParameters()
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
                MaxPreLoadSize = MicronMaxPreLoadingDataSize,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this,
                BkOpsDefaultValue = BkOpsDefaultValue,
                Firmware = FirmwareIdBytes

            };
            // Operation Setup
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            // PowerDown and PowerUp are shared with the erase, partition configuration and
            // firmware update operations, which also receive PreRegionOperations[0].
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);
            // The order matters: ConstructOperationQueue uses index 0 for card init, 1 for ECSD
            // read and 2 for the ID check. Index 0 is also handed to other operations as their
            // init step.
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            // Both branches build the same operation type; the conditional only decides which mask
            // argument it receives.
            PreRegionOperations.Add(ChipIdMask != null ? new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, ChipIdMask) : new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));
            // Not placed in any list. ConstructOperationQueue queues it as a custom execute step
            // only for a programming flow when JobBceProcessEnum is 1.
            EraseOperation = new EmmcAlgoMti500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0],MultiplePsaMode,ResetPsaMode);
            // Set2 operations are queued in the order they are added here, after the first three
            // pre-region operations.
            PreRegionOperationsSet2.Add(new EmmcAlgoMicronExceptionEventBitSuppression(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcAlgoMicronPartitionBootConfigSkipPreCheck(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new Emmc510Ecsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));

            // At most one refresh operation is added, because RefreshOtp and RefreshUpdate are
            // exclusive values.
            if (RefreshSupportEnabled == SfRefreshSelection.RefreshOtp)
            {
                PreRegionOperationsSet2.Add(new EmmcAlgoMicronRefreshSetup(SdApi, Parameters, EmmcEcsd));
            }
            if (RefreshSupportEnabled == SfRefreshSelection.RefreshUpdate)
            {
                PreRegionOperationsSet2.Add(new EmmcAlgoMicronRefreshUpdate(SdApi, Parameters, EmmcEcsd, RefreshDefaultValues));
            }
            // Sits in Set2, which is the list that Validate passes with the computed
            // DataSizeInImages.
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));

            if (PsaSupportEnabled)
            {
                // The PSA step is added only when PSA support is enabled and receives the hybrid
                // and enforced flags set in the constructor.
                PreRegionOperationsSet2.Add(new EmmcAlgo510MicronPsaOperation(SdApi, Parameters, EmmcEcsd, (int)BusyTimeoutMs, HybridPsaMode, EnforcedPsaFeature));
            }

            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Empty dictionary that is handed to the firmware update region.
            IDictionary<string, string> topLevel = new Dictionary<string, string>();

            // Memory Area Regions Setup
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages * PageSize, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages * PageSize, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            // Each general partition is created with the full user page count as its maximum, as
            // the region labels state.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            // The add order (User, Boot1, Boot2, General 1 to 4, then FirmwareUpdate) lines up
            // with the region indexes 0 to 7 that Validate and ExtractHeaderFromImage filter on.
            MemoryRegions.Add(User);
            MemoryRegions.Add(Boot1);
            MemoryRegions.Add(Boot2);
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            // Used as the page size of the firmware update region.
            var flashSize = 512; // Page size for FW Updates is 512Bytes

            // Receives the power operations and PreRegionOperations[0], so it can power-cycle and
            // re-init the card around an update.
            FirmwareUpdate = new EmmcAlgoFirmwareUpdate("Firmware Update", flashSize, topLevel, SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]);
            MemoryRegions.Add(FirmwareUpdate);

            // Data slices
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, (int)BusyTimeoutMs));
            // Each data region gets write, read and verify operations; only the user area write
            // receives the busy timeout.
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));
            // Boot and general partitions use their own partition-specific write, read and verify
            // operation types.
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

            if (PsaSupportEnabled)
            {
                // PSA post step, paired with the PSA pre-region operation and also added only when
                // PSA is enabled.
                PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, (int)BusyTimeoutMs));
            }
            // These four run after the regions in this order: standalone CRC, power-down
            // notification, SSR read, then a final ECSD read.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcAlgo500ReadSsr(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }
        /// <summary>
        /// The result starts as OverallValidate's result and is only ever raised to true
        /// afterwards, so it is true if any of the three checks returns true. The header must be
        /// extracted and the image sizes stored before the per-region sums are taken.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool returnValue = OverallValidate(ref errors);
            Logger.Info(" --> FW is calling Algo Validation ");

            // Reads the firmware version from region 7's image before the other steps run.
            ExtractHeaderFromImage();

            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Each line sums the byte lengths of all sub-ranges for one region index; an index
            // with no ranges sums to 0.
            long dataSizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//User
            long bootSizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//Boot1
            long boot2SizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//Boot2
            long gen_usr1SizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 3).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//Usr_gen1
            long gen_usr2SizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 4).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//usr_gen2
            long gen_usr3SizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 5).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//usr_gen3
            long gen_usr4SizeInImages = MemoryRanges.Where(range => range.MemoryRegionIndex == 6).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));//usr_gen4

            //when include all partition
            if (IncludeAllPartitionsInPsaSize)
            {
                // Example: 1,048,576 user bytes plus 131,072 Boot1 bytes gives 1,179,648. Region 7
                // (firmware) is never included in the sum.
                dataSizeInImages = dataSizeInImages + bootSizeInImages + boot2SizeInImages + gen_usr1SizeInImages + gen_usr2SizeInImages + gen_usr3SizeInImages + gen_usr4SizeInImages;
            }
            else if (IncludeGeneralUserPartitionInPsaSize)
            {
                // Reached only when IncludeAllPartitionsInPsaSize is false; the boot partitions
                // are then left out of the sum.
                dataSizeInImages = dataSizeInImages + gen_usr1SizeInImages + gen_usr2SizeInImages + gen_usr3SizeInImages + gen_usr4SizeInImages;
            }

            // Integer division truncates, so a partial last page is dropped. With a 512-byte page,
            // 1,179,648 bytes gives 2304 pages and 1000 bytes gives 1 page.
            DataSizeInImages = dataSizeInImages / PageSize;

            // Passes the page count to the Set2 list, which holds the image size check and PSA
            // operations.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                returnValue = true;
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Recognises two commands, both of which prepare a read job and hand the command down to
        /// all four operation lists. Any other string returns "unknown command" without touching
        /// Parameters.
        /// </summary>
        public override string Put(string cmd)
        {
            string returnValue = "unknown command";
            Logger.Info($"  AlgoEmmc510 --> Put(string cmd) is called with: '{cmd}'");

            if (cmd == "algo_read")
            {
                // Implement specific read operations required to read from the part
                Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // A plain read that must not initialise the device.
                Parameters.JobType = eMMC.EcsdJobOperation.MemoryAreaRead;
                Parameters.LoadType = LoadOperationFlag.ReadDeviceNoInit;
                returnValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            if (cmd == "algo_lfm")
            {
                // Implement specific load from master operations required to read from the part
                Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = eMMC.EcsdJobOperation.MemoryAreaRead;
                // Same read job as algo_read, but the LoadType forces a read for the
                // load-from-master case.
                Parameters.LoadType = LoadOperationFlag.ForceRead;
                returnValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            return returnValue;
        }

        /// <summary>
        /// Builds the queue in this order: card init, ECSD read (read-back only), ID check,
        /// optional firmware allocation, optional erase, Set2 settings, region work, then enabled
        /// post operations. Side effect: it sets Parameters.JobType for the chosen flow.
        /// ReprogrammingFirst throws if the firmware region is selected or enabledRegions is empty.
        /// In that case the exception comes after JobType is set, and the partly built queue is
        /// discarded.
        /// </summary>
        public System.Collections.Generic.Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {

            Queue<DriverOperation> queue = new Queue<DriverOperation>();  // Create New Queue Object

            // Both process selectors are converted to int so they can be compared with
            // DriverProcessType values and the literal 1.
            int value = Convert.ToInt32(base.JobProcessEnum);
            int value2 = Convert.ToInt32(base.JobBceProcessEnum);


            //Micron5.10MTI_CryogenicCopyAllRegions -> set "value" to 1 ////
            Console.WriteLine(" ***  ConstructOperationQueue - {0}  *** ", type);

            // Card init is queued first in every flow.
            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, PreRegionOperations[0], null));

            if (type == ExecutionFlowType.ReprogrammingFirst)
            {
                // The stored ECSD is read only for the read-back flow.
                queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, PreRegionOperations[1], null));
            }

            // ID check, index 2, runs in every flow.
            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, PreRegionOperations[2], null));

            /* Add special operations required to program the Firmware Update region. */
            if ((ExecutionFlowType.ProgrammingFirst == type) && ((int)DriverProcessType.DriverProcessNormal == value))
            {
                // A null enabledRegions is treated as no regions selected, here and in every later
                // check.
                if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegFirmwareUpdateRegion))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegFirmwareUpdateRegion })); // Allocate FW Image to Device
                }
            }

            if (value2 == 1 && type == ExecutionFlowType.ProgrammingFirst)
            {
                //Algo V3 - Execute DriverFrameworkMethodType.EraseMemoryOperations from MemoryRanges
                //Do Not Construct Algo V3 Download Operation for this particular method .
                queue.Enqueue(new DriverOperation(DriverOperationType.OpCustomExecute, EraseOperation, null));
            }

            /* Add Set#2 operations which have been enabled. */
            foreach (IRun op in PreRegionOperationsSet2)
            {
                // In a read-back flow every Set2 operation is queued, even disabled ones; in a
                // programming flow only enabled ones are queued.
                if (op.Enabled || type == ExecutionFlowType.ReprogrammingFirst)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, op, null)); // Set #2 download with miscellaneous settings
                }
            }

            if (type == ExecutionFlowType.ProgrammingFirst)
            {
                // Normal processing writes the memory areas, and any other process value,
                // including cryogenic copy, programs them.
                Parameters.JobType = value == (int)DriverProcessType.DriverProcessNormal ? eMMC.EcsdJobOperation.MemoryAreaWrite : eMMC.EcsdJobOperation.MemoryAreaProgram;

                // Values other than the two cases add no region operations.
                switch (value)
                {
                    /* Execute #1 */
                    case (int)DriverProcessType.DriverProcessNormal: /* No special mode has been selected, hence we program all enabled regions. */

                        // All enabled regions are allocated first in the order Boot1, Boot2,
                        // General 1 to 4, User, and then downloaded in the same order.
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot1Region })); // Allocate Boot Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot2Region })); // Allocate Boot Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region })); // Allocate Data Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region })); // Allocate Data Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region })); // Allocate Data Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region })); // Allocate Data Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegUserData))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpAllocateImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegUserData })); // Allocate Data Image to Device
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot1Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot2Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegUserData))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegUserData }));
                        }
                        break;
                    // Cryogenic copy queues only the downloads, in the same region order, without
                    // allocation steps.
                    case (int)DriverProcessType.DriverProcessCryogenicCopy:
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot1Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegBoot2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegBoot2Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition1Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition2Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition3Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegGeneralPartition4Region }));
                        }
                        if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegUserData))
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadImageToDevice, null, new int[] { (int)EmmcJobRegionIndex.EmmcRegUserData }));
                        }
                        break;
                }
            }

            if (type == ExecutionFlowType.ReprogrammingFirst)
            {
                // Read-back always runs as a memory area read job.
                Parameters.JobType = eMMC.EcsdJobOperation.MemoryAreaRead;
                if (enabledRegions != null && enabledRegions.Contains((int)EmmcJobRegionIndex.EmmcRegFirmwareUpdateRegion))
                {
                    // The firmware region cannot be read back, so selecting it stops queue
                    // construction.
                    throw new ViperException(ErrorCodes.InvalidUserSetting, "Please un-select the FW Region - it can not be read.");
                }

                if (enabledRegions != null)
                {
                    if (enabledRegions.Length != 0)
                    {
                        // The whole enabledRegions array is passed as one upload step.
                        queue.Enqueue(new DriverOperation(DriverOperationType.OpOutstandingUploadIndexes, null, enabledRegions));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.InputParameterWrong, "Construct Operation Queue has been called without a region enabled.");
                    }
                }
            }

            /* Add Post Region Operations here */

            foreach (IRun op in PostRegionOperations)
            {
                // Post operations are queued only when enabled, in both flows.
                if (op.Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, op, null));
                }
            }

            foreach (IRun op in PostRegionOperationsSet2)
            {
                if (op.Enabled)
                {
                    // Set2 post operations follow the PSA post step.
                    queue.Enqueue(new DriverOperation(DriverOperationType.OpDownloadNoV, op, null));

                }
            }

            // The caller runs the queue in dequeue order, which is the order built above.
            return queue;
        }
        /// <summary>
        /// Handles only region index 7. If that image holds fewer than 512 bytes, the method
        /// returns immediately and FfuFileVersion is left unchanged. Otherwise it reads the
        /// 512-byte header from position 0 and copies the version bytes into FfuFileVersion at
        /// offset 0. FfuFileVersion must already be large enough for the copy.
        /// </summary>
        public void ExtractHeaderFromImage()
        {
            Logger.Info("Range Info: Range Count:{0} ", MemoryRanges.Count);

            foreach (var Memrange in MemoryRanges)
            {
                if (Memrange.MemoryRegionIndex == 7)
                {
                    Logger.Info("Found Range Index 7");
                    long length = Memrange.UserDataStream.Length;
                    
                    if (length < 512)
                    {
                        // This exits the method, not just the current range, so any later range is
                        // not examined.
                        return;
                    }

                    Logger.Info("UserDataStream: Length:0x{0:X} ", length);
                    // Rewinds the stream so that the header is read from the start of the image,
                    // whatever an earlier consumer left.
                    Memrange.UserDataStream.Position = 0;

                    // The third argument leaves the stream open after the reader is disposed, so
                    // the image data stays usable later; reading moves the stream position
                    // forward.
                    using (BinaryReader reader = new BinaryReader(Memrange.UserDataStream, Encoding.UTF8, true))
                    {
                        byte[] headerData = reader.ReadBytes(512);
                        if(FwUpdateFileType == FwUpdateType.FwEmeraldFile)
                        {
                            // Copies header bytes 31 to 38 into FfuFileVersion[0..7].
                            Array.Copy(headerData, 31, FfuFileVersion, 0, 8);
                        }
                        if (FwUpdateFileType == FwUpdateType.FwPearlFile)
                        {
                            // Copies header bytes 44 to 47 into FfuFileVersion[0..3].
                            Array.Copy(headerData, 44, FfuFileVersion, 0, 4);
                        }
                    }
                    //An FW image of fixed size of 512 Bytes.
                    Parameters.WriteBufferToLogFile("FFU FW", this.FfuFileVersion, 64);

                }
            }
        }
    }
}
