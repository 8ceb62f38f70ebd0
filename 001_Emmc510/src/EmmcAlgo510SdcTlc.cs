namespace Emmc510
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlgoFoundation;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using Emmc500;
    using Emmc450;
    using eMMC;
    using Logging;
    using SdPhy;
    using DataIO.LumenX.Utilities.Aes;

    /// <summary>
    /// Algo Class for the SanDisk 32GB 32k b. Class based on AlgoEmmc510.cs
    /// </summary>
    public class EmmcAlgo510SdcTlc : EmmcAlgo510
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EmmcAlgo510SdcTlc" /> class.
        /// constructor
        /// </summary>
        public EmmcAlgo510SdcTlc()
        {
            EmmcNandMemType = EmmcNandMemoryType.Sdc;
            // 'Keywords' or 'Tags' help you to organize your different drivers in
            // the Driver Manager, which is a fundamental step to configure your AlgoRun.
            Keywords = "eMMC 5.10";

            //// Configuration of the Chip ID
            DeviceId = 0x76D2;              // DeviceId is used for the ChipIcl
            MemorySize = "32GByte";
            Manufacturer = ManufacturerList.SanDisk;  // choose manufacturer from AlgoConstants
            DeviceMenuName = "SDINADF4-32G-L";
            DevicePackage = "TFBGA153";

            // ADAPTER CONFIGURATION
            // You need one adapter for this driver
            AdapterListString = "110008,310008";          // adapter part number string -- CREATES LISTS LATER

            // Maximum Pre Loading Data Size in Pages - Needed to make sure that the pre-load limit is not exceeded
            MaxPreLoadingDataSize = 20178120;
            // MaxPreLoadingDataSize / NumUserPages gives 20178120 * 100 / 61071360, which is 33
            // with integer math. That is the roughly 33% shown in the footnotes.
            NumUserPages = 61071360;
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;
            EnhanceUserAreaMaxSize = 1170;
            // These are passed unchanged into EmmcParameters in Init.
            HighCapWriteProtGroupeSize = 16;
            HighCapEraseUnitSize = 1;
            ////  SanDisk Blank state
            ////        45           00           44           46
            ////        34           30           33           32
            ChipId = new byte[] { 0x45, 0x00, 0x44, 0x46, 0x34, 0x30, 0x33, 0x32 };

            // The chosen erase method is handed to the full erase operation in Init.
            EraseMethod = EmmcEraseMethod.EraseWith00;
            
            // ECSD #19 -- 1.8 or 3.3V is supported -- driver controls the signal level on the GPIO pin
            // Possible values are sdVoltage_3_3V = 0, sdVoltage_1_8V = 1
            IoVoltage = SdVoltage.sdVoltage_1_8V;
            PartNamesString = "SDINADF4-32G-L,SDINADF4-32G-H";  // part names as string, for instance "ProductTest01,ProductTest02"

            // Calculation of the DriverId
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Driver Feature String
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

            // The check is on unless the job's setting turns it off before Init.
            TlcStatusCheck = true;

            // Build footnotes string with calculations
            FootNotes = $"Enable Erase to reset the SmartSLC Mode. \nHowever Erase will not return a chip into SmartSLC mode once a chip entered TLC mode.\nIt is advised to program the chip in SmartSLC mode - TLC mode is not recommended for pre-programming.\n\nMax. Pre-Load-Data Size: ~{MaxPreLoadingDataSize * 100 / NumUserPages}% - { MaxPreLoadingDataSize * PageSize / 1048576} MByte.";
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not to check for 'Auto SLC' vs 'TLC' mode before and after proramming
        /// </summary>
        [ProcessAttributes("Auto SLC mode check - Status will be checked before and after proramming:", "'Auto SLC' vs 'TLC' mode check, The irreversible TLC mode is unsafe for pre programming", typeof(bool))]
        public bool TlcStatusCheck { get; set; }

        /// <summary>
        /// Init function of the algo driver, called once when AlgoRun is run
        /// </summary>
        public override void Init()
        {
            // Initialize ECSD
            EmmcEcsd.Init();

            // A adapter ID is the GAN of the adapter
            // Build list of Adapter IDs from one string
            AdapterIds = this.CreateAdapterListFromAdapterString(AdapterListString);
            // Build List of Part IDs
            PartNames = this.CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }
            // The licensed boost clock is used only when the license flag is set. Otherwise the
            // clock is fixed at 200 MHz.
            ClockSpeed = DoubleSpeedLicense ? SdClock.sdClockLicensedBoost : SdClock.sdClock200MHz;

            // Create operation parameters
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
                EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = this.HighCapEraseUnitSize,
                MaxPreLoadSize = this.MaxPreLoadingDataSize,
                InterfaceDriveStrength = this.InterfaceDriveStrength,
                BaseAlgoRef = this  //We need  this reference to eMMCAlgo class type to access data from base Algo 
            };

            // Create all memory regions
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            // With 8192 pages set in the constructor, both boot partitions are always created for
            // this chip. A page count of zero would skip the region and its operations.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            }

            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            }

            // Each general purpose partition is declared with the full user page count as its
            // maximum size.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);

            // User must be added first because Validate selects User data by MemoryRegionIndex ==
            // 0.
            MemoryRegions.Add(User);
            // This uses the same condition as the construction at 142, so a boot region that was
            // never created is not added to the list.
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }

            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }

            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // *****
            // PreRegion Operation
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            // Keep EmmcInitCardOperation at index 0. The erase operation and the partition config
            // operation both take PreRegionOperations[0] as the operation they use to
            // re-initialize the card.
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));
            // TlcStatusCheck is a bool, so its value is copied here at Init time. Changing the
            // property later, as Put does, does not reach this operation or the post check at 237.
            // It only changes how Validate treats the pre-load warning.
            PreRegionOperations.Add(new EmmcAlgo500SdcTlcCheck(SdApi, Parameters, EmmcEcsd, TlcStatusCheck));

            // Erase Operation - need to define it here after PreregionOpertions are defined
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);
            // *****

            // *****
            // PreRegion Operation SDC -ONLY!!!
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            // ****

            // User Region Operations
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

            // *****
            // GPP Region Operations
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
            // ****

            // Post operation SDC -ONLY!!!
            PostRegionOperations.Add(new EmmcAlgo500SdcTlcCheckPost(SdApi, Parameters, EmmcEcsd, TlcStatusCheck));

            // Post operations
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

            // final reading of the control ecsd - report only
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }

        /// <summary>
        /// Algo Validate method called before AlgoRun is run
        /// </summary>
        /// <param name="errors">Error String to report back if there are errors</param>
        /// <returns>Any validation error</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Start from the base validation result. Each later check can only set the flag, never
            // clear it.
            bool anyError = this.OverallValidate(ref errors);

            // Check for the right eMMC version
            if (EmmcVersion != eMMCVersionType.v0510)
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 5.10 "));
                anyError = true;
            }

            // Determine if we should show warnings about pre-load limits
            this.StoreCurrentImageSizes(MemoryRanges, PageSize);
            // Despite the "Pages" in the name, this is a byte count: the summed sub-range lengths
            // of every range in region index 0, the User Data Area. The comparisons below divide
            // it by PageSize with integer division, so a partial page past the limit is not
            // counted as exceeding it.
            long numberOfUserPagesNeededToPreload = MemoryRanges.Where((range) => range.MemoryRegionIndex == 0).Sum((range) => range.SubRangeIndexes.Sum((t) => t.ByteLength)); // total amount of bytes that need to be programmed for the part
            // This is the plain byte sum of the same User ranges. When it differs from the
            // optimized total above, the warning at 300 prints both figures.
            long numberOfUserPagesNeededRawData = MemoryRanges.Where((range) => range.MemoryRegionIndex == 0).Sum((range) => range.ByteLength);  // Aligned checksum'ed bytes from the image
            //// Overriding the 'DataSizeInImages' just before we deliver the ecsd and reset/boot data sizes
            DataSizeInImages = numberOfUserPagesNeededToPreload / PageSize;

            // Deliver the optimized data size to the PostOperations and PreOperations - here you can also override operation arguments if needed
            if (this.ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                // A true return from ProvideDataToPreRegionOperation means it added errors.
                anyError = true;
            }

            // Validate if all needed PreRegions are in the Algo and if all Post are in the Algo. But allow more Pre and Post then needed.
            if (this.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                // Missing required pre or post operations are reported here. Extra operations are
                // allowed.
                anyError = true;
            }

            // Validate if ranges 'exceed' or go beyond the 'Max Pre Loading Data Size' of the eMMC device
            if (MaxPreLoadingDataSize > NumUserPages)
            {
                // Both values are page counts and are printed in hex. A limit above the user area
                // is treated as a driver configuration error.
                string error = $"Max Pre Loading Data Size('{MaxPreLoadingDataSize:X}') can not exceed the User Area Size('{NumUserPages:X}')";
                errors.Add(new DriverValidationError(1000018, error)); //// Algo error
                anyError = true;
            }
            else if (MaxPreLoadingDataSize != NumUserPages && MaxPreLoadingDataSize > 0) // Limit is in place, if the Pre-load limit equals the user area or is disabled - we won't give user warnings
            {
                //// Very special case here, the data added in the User area is equal the optimized setting - can not be a warning here, other wise it will confuse users.
                if (numberOfUserPagesNeededToPreload / PageSize == MaxPreLoadingDataSize)
                {
                    // This is only a note and does not set anyError. The limit is printed in
                    // bytes, PageSize times MaxPreLoadingDataSize, while the test above compares
                    // in pages.
                    string error = $"Note: The data added in the 'User Data Area' reached exact the limit of the eMMC device 'Max PreLoading Data Size' of: 0x{PageSize * MaxPreLoadingDataSize:X}.";
                    errors.Add(new DriverValidationError(1000018, error));
                }

                if (numberOfUserPagesNeededToPreload / PageSize > MaxPreLoadingDataSize)
                {
                    if (numberOfUserPagesNeededToPreload != numberOfUserPagesNeededRawData)
                    {
                        //// Special case - optimized size different from the pure sum of bytes
                        string error = $"Note: The data added in the 'User Data Area' (size from file(s): 0x{numberOfUserPagesNeededRawData:X}, optimized data size: 0x{numberOfUserPagesNeededToPreload:X}) will exceed the eMMC device 'Max PreLoading Data Size' of: 0x{PageSize * MaxPreLoadingDataSize:X}.";
                        errors.Add(new DriverValidationError(1000018, error));
                    }
                    else
                    {
                        //// Standard case - We only added data in the User Area (most common case)
                        string error = $"Note: The data added in the 'User Data Area' (size: 0x{numberOfUserPagesNeededToPreload:X}) will exceed the eMMC device 'Max PreLoading Data Size' of: 0x{PageSize * MaxPreLoadingDataSize:X}.";
                        errors.Add(new DriverValidationError(1000018, error));
                    }

                    // Going over the pre-load limit fails validation only while the TLC check is
                    // on. With the check off, the messages above are added as notes and anyError
                    // is left unchanged.
                    if (TlcStatusCheck)
                    {
                        anyError = true;
                    }
                }
            }

            // The return value is true when any check failed, not when validation succeeded.
            return anyError;
        }

        /// <summary>
        /// 'Put' is how you communicate with the algo driver from Loader.exe
        /// </summary>
        /// <param name="cmd">cmd string</param>
        /// <returns>return string for the 'Put' method</returns>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc510SdcTlc --> Put(string cmd) is called with: '{0}'", cmd);

            string retValue = "unknown command";
            // Commands must match exactly, including case. Any other string is logged and answered
            // with "unknown command".
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.LoadRequestFromSocket;
                // A read job turns the TLC check off, so Validate no longer treats the pre-load
                // limit as an error for this job.
                TlcStatusCheck = false;
                retValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // This matches algo_read except that the load type is LoadFromMaster.
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                TlcStatusCheck = false;
                retValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return retValue;
        }
    }
}
