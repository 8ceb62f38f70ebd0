/*
 * Describes one eMMC 5.10 device with 16 GByte of storage. The constructor sets its geometry, IDs,
 * adapters and feature flags. Init turns those settings into memory regions and into ordered
 * operation lists that share one Parameters object. Validate measures the loaded image against
 * those regions and passes the size on to the configuration operations. ConstructOperationQueue
 * joins the lists into the run order for a job. Put switches Parameters into read or
 * load-from-master mode before handing the command to the base class. Init must run before the
 * other three methods, because they use the Parameters object, regions and operation lists it
 * builds.
 */
namespace Emmc510
{
   using DataIO.Viper.DriverInterface.Driver;
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Linq;
   using AlgoFoundation;

   /// <summary>
   /// Adds this part's fixed settings to the EmmcAlgo510 base and implements IDriverOperationQueue,
   /// so the driver can request the ordered list of operations for a job.
   /// </summary>
   public class EmmcAlgo510McxLt : EmmcAlgo510, IDriverOperationQueue
   {
      /// <summary>
      /// User data area region. It is kept as a field because Init adds it to MemoryRegions first,
      /// making it region index 0, and then fills its Operations list.
      /// </summary>
      public DataIO.Viper.DriverBase.Driver.MemoryRegionV4 UserV4;

      /// <summary>
      /// Only stores fixed device data and derived strings. Memory regions and operations are not
      /// built until Init runs.
      /// </summary>
      public EmmcAlgo510McxLt()
      {
         this.Name = "MelvaRex 5.10 eMMC support";
         this.EmmcVersion = eMMC.eMMCVersionType.eMMCv510;

         // Sets the low five bits. The value is copied into Parameters in Init and reaches the
         // write-reliability ECSD operation from there.
         this.WriteReliabilitySettingDefaultValue = 0b0001_1111;
         this.BkOpsDefaultValue = 0x00; // off
         this.SupportsGeneralUserPartition = true;
         this.Keywords = "eMMC 5.10";
         this.DeviceId = 0x0001_0749;
         this.MemorySize = "16GByte";
         this.Manufacturer = ManufacturerList.Macronix;
         this.DeviceMenuName = "MX52LT16B31XVW";
         this.DevicePackage = "LFBGA153";
         this.AdapterListString = "110008,111008,210008,310008";
         // Passed unchanged to the user area and general user regions. The boot regions receive
         // this value divided by BootMinimumProgrammingPageSizeDivider.
         this.MinimumProgrammingPageSize = 32768;
         this.MaxPreLoadingDataSize = 10174463;
         this.PsaSupportEnabled = true;
         this.PsaManualOnly = false;
         // PsaSupportEnabled is true, PsaManualOnly is false and this flag is true, so Init adds
         // the automatic-only product state awareness operation.
         this.PsaAutoOnly = true;
         this.NumUserPages = 30523392;
         this.NumBoot1Pages = 8192;
         this.NumBoot2Pages = 8192;
         this.EnhanceUserAreaMaxSize = 621;
         this.HighCapWriteProtGroupeSize = 16;
         this.HighCapEraseUnitSize = 1;
         // Copied into Parameters.ChipId in Init, so it must be set before Init runs.
         this.ChipId = new byte[] { 0xC2, 0x00, 0x54, 0x31, 0x36, 0x42, 0x33, 0x31 };
         this.EraseMethod = eMMC.EmmcEraseMethod.Trim;
         this.IoVoltage = SdPhy.SdVoltage.V1V8;
         this.PartNamesString = "MX52LT16B31XVW";

         // Must stay after the DeviceId assignment, because the ID is computed from the DeviceId
         // value at this point together with the base class's version and flavor values.
         this.DriverId = CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

         this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

         // The short footnote is used when there is no separate pre-load limit: the limit is zero,
         // it equals the whole user area, or the part is fully enhanced from the factory.
         if ((this.MaxPreLoadingDataSize == 0) || (this.MaxPreLoadingDataSize == this.NumUserPages) || this.FullEnhancedFromFactory)
         {
            this.FootNotes = "Enable Erase for re-programming to get best device performance.";

            if (this.FullEnhancedFromFactory)
            {
               this.FootNotes += "User Area is fully Enhanced from Factory";
            }
         }
         else
         {
            // With the values above, the percentage is 10174463 * 100 / 30523392, which is about
            // 33. The MByte figure converts the page count to bytes through PageSize and then
            // divides by 1024 * 1024.
            this.FootNotes = string.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.", this.MaxPreLoadingDataSize * 100 / this.NumUserPages, this.MaxPreLoadingDataSize * this.PageSize / (1024 * 1024));
         }

         // When the clock pin is skipped, the filter lists only the command pin and the eight data
         // pins.
         if (this.SkipClockPin)
         {
            this.PinResourceFilter = new string[9] { "CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7" };
         }
      }

      /// <summary>
      /// Builds everything the other methods depend on. Adding regions and operations in this order
      /// fixes the indices that Validate and ConstructOperationQueue use later.
      /// </summary>
      public override void Init()
      {
         // Runs first because this single EmmcEcsd object is handed to most of the operations
         // created below.
         EmmcEcsd.Init();

         // Parses the comma-separated adapter and part-name strings set in the constructor into
         // lists.
         this.AdapterIds = CreateAdapterListFromAdapterString(this.AdapterListString);
         this.PartNames = CreatePartNamesListFromPartNamesString(this.PartNamesString);

         // HighSpeed is used only when ForceHighSpeedMode is set; otherwise the default clock is
         // used.
         this.ClockSpeed = this.ForceHighSpeedMode ? SdPhy.SdClock.HighSpeed : SdPhy.SdClock.Default;

         // Every operation created below receives this object. ConstructOperationQueue and Put
         // later change its JobType and LoadType, so it must exist before either of them is
         // called.
         this.Parameters = new eMMC.EmmcParameters()
         {
            SdHc = this.SdHc,
            PageSize = this.PageSize,
            DataWidth = this.DataWidth,
            DataMode = this.DataMode,
            ClockSpeed = this.ClockSpeed,
            InitTimeoutMs = this.InitTimeoutMs,
            BusyTimeoutMs = this.BusyTimeoutMs,
            Simulate = this.SimulateDevice,
            IoVoltage = this.IoVoltage,
            IsHsType = this.IsHsType,
            ChipId = this.ChipId,
            ChipId2Nd = this.ChipId2Nd,
            BlankState = this.BlankState,
            NumUserPages = this.NumUserPages,
            NumBoot1Pages = this.NumBoot1Pages,
            NumBoot2Pages = this.NumBoot2Pages,
            EraseTimeoutMs = this.EraseTimeoutMs,
            DutId = this.DutId,
            JobType = this.EcsdJobOperation,
            EmmcVersion = this.EmmcVersion,
            EmmcMemoryType = this.EmmcNandMemType,
            WriteReliabilitySettingDefaultValue = this.WriteReliabilitySettingDefaultValue,
            EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
            HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
            HighCapEraseUnitSize = this.HighCapEraseUnitSize,
            MaxPreLoadSize = this.MaxPreLoadingDataSize,
            InterfaceDriveStrength = this.InterfaceDriveStrength,
            BkOpsDefaultValue = this.BkOpsDefaultValue,
            BaseAlgoRef = this,
            FullEnhancedFromFactory = this.FullEnhancedFromFactory,
         };

         // Only the user data area region receives this feature dictionary. The boot and general
         // user regions are built without it.
         IDictionary<string, string> features = new Dictionary<string, string>
         {
            { MemoryRegionV4Features.MaxDmaTransferSize, "16777216" }, // max 16 MB transfer
         };

         // Create driver memory regions
         this.UserV4 = new DataIO.Viper.DriverBase.Driver.MemoryRegionV4("User Data Area", this.NumUserPages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize, false, 0, features);
         // The add order gives the user area index 0, Boot1 and Boot2 indices 1 and 2, and the
         // four general user partitions indices 3 to 6 when all of them are present.
         this.MemoryRegions.Add(this.UserV4);

         // A boot partition with zero pages gets no region here and no operations later, because
         // the same check guards its operation setup.
         if (this.NumBoot1Pages != 0)
         {
            // Boot regions use the minimum programming size divided by the divider, while the user
            // area and general user regions use the full size.
            this.Boot1 = new eMMC.EmmcBoot1MemoryRegion("Boot Area Partition 1", this.NumBoot1Pages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize / this.BootMinimumProgrammingPageSizeDivider, false, 0);
            this.MemoryRegions.Add(this.Boot1);
         }
         if (this.NumBoot2Pages != 0)
         {
            this.Boot2 = new eMMC.EmmcBoot2MemoryRegion("Boot Area Partition 2", this.NumBoot2Pages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize / this.BootMinimumProgrammingPageSizeDivider, false, 0);
            this.MemoryRegions.Add(this.Boot2);
         }

         // Each general user partition is created with the whole user page count as its upper
         // size. None of them exist when the part is fully enhanced from the factory or does not
         // support general partitions.
         if (!this.FullEnhancedFromFactory && this.SupportsGeneralUserPartition)
         {
            this.GeneralUser1 = new eMMC.EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", this.NumUserPages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser2 = new eMMC.EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", this.NumUserPages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser3 = new eMMC.EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", this.NumUserPages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser4 = new eMMC.EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", this.NumUserPages, this.PageSize, 0, this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.MemoryRegions.Add(this.GeneralUser1);
            this.MemoryRegions.Add(this.GeneralUser2);
            this.MemoryRegions.Add(this.GeneralUser3);
            this.MemoryRegions.Add(this.GeneralUser4);
         }

         // Power-up and power-down are created before the erase and partition-configuration
         // operations, which take them as constructor arguments.
         this.PowerUp = new eMMC.EmmcPowerUpOperation(this.SdApi, this.Parameters);
         this.PowerDown = new eMMC.EmmcPowerDownOperation(this.SdApi, this.Parameters);

         // Create algo operations.
         //    Pre-Main Field 1
         this.PreRegionOperations.Add(new eMMC.EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
         // Index 1 holds the ECSD read. ConstructOperationQueue queues it only for Fill_PLD, while
         // indices 0 and 2 are queued for every flow.
         this.PreRegionOperations.Add(new Emmc500.EmmcAlgo500ReadEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
         // Index 2 holds the ID check. Adding these three operations in a different order would
         // change what ConstructOperationQueue runs.
         this.PreRegionOperations.Add(new Emmc500.EmmcAlgo500IdCheckOperation(this.SdApi, this.Parameters, this.EmmcEcsd));

         // Receives the init-card operation at index 0 together with the power operations.
         // ConstructOperationQueue queues it only for device-image jobs whose BCE process value is
         // 1.
         this.EraseOperation = new eMMC.EmmcAlgo500EraseOperationFull(this.SdApi, this.Parameters, this.EmmcEcsd, this.EraseMethod, this.PowerDown, this.PowerUp, this.PreRegionOperations[0]);
                                                                                                              //    Pre-Main Field 2
         if (!this.FullEnhancedFromFactory)
         {
            // Chooses between two partition-configuration variants depending on general partition
            // support. No partition configuration is added when the part is fully enhanced from
            // the factory.
            if (this.SupportsGeneralUserPartition)
               this.PreRegionOperationsSet2.Add(new Emmc450.Emmc450Ecsd52_136_156PartitionConfig(this.SdApi, this.Parameters, this.EmmcEcsd, this.PowerDown, this.PowerUp, this.PreRegionOperations[0]));
            else
               this.PreRegionOperationsSet2.Add(new Emmc450.Emmc450Ecsd52_136_156_No154to143PartitionConfig(this.SdApi, this.Parameters, this.EmmcEcsd, this.PowerDown, this.PowerUp, this.PreRegionOperations[0]));
         }

         // The configuration steps below run in the order they are added, unless
         // ConstructOperationQueue skips a disabled one.
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd162ResetPinConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PreRegionOperationsSet2.Add(new eMMC510.Emmc510Ecsd163BkopsEnable(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd167WriteRelSetting(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd169FwConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd177_178_179BootConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcCheckImagesSizes(this.SdApi, this.Parameters, this.EmmcEcsd));
         // PsaManualOnly is checked before PsaAutoOnly, so if both flags were set the manual-only
         // operation would be chosen. With neither flag set, the combined operation is used.
         if (this.PsaSupportEnabled)
         {
            if (this.PsaManualOnly)
            {
               this.PreRegionOperationsSet2.Add(new Emmc500.EmmcAlgo500ProductStateAwarenessOperationManualOnly(this.SdApi, this.Parameters, this.EmmcEcsd));
            }
            else if (this.PsaAutoOnly)
            {
               this.PreRegionOperationsSet2.Add(new Emmc500.EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(this.SdApi, this.Parameters, this.EmmcEcsd));
            }
            else
            {
               this.PreRegionOperationsSet2.Add(new Emmc500.EmmcAlgo500ProductStateAwarenessOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            }
         }
         // Power-down notification setup is always the last configuration step.
         this.PreRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotificationSetup(this.SdApi, this.Parameters, this.EmmcEcsd));

         //    Main (Array Access) Operations
         this.UserV4.Operations.Add(new eMMC.EmmcWriteOperation(this.SdApi, this.Parameters, 0));
         // Read and verify share Parameters with the write operation. Their behavior follows the
         // JobType and LoadType values set later.
         this.UserV4.Operations.Add(new eMMC.EmmcReadOperation(this.SdApi, this.Parameters));
         this.UserV4.Operations.Add(new eMMC.EmmcVerifyOperation(this.SdApi, this.Parameters));

         if (this.NumBoot1Pages != 0)
         {
            this.Boot1.Operations.Add(new eMMC.EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
            this.Boot1.Operations.Add(new eMMC.EmmcBoot1ReadOperation(this.SdApi, this.Parameters));
            this.Boot1.Operations.Add(new eMMC.EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
         }

         if (this.NumBoot2Pages != 0)
         {
            this.Boot2.Operations.Add(new eMMC.EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
            this.Boot2.Operations.Add(new eMMC.EmmcBoot2ReadOperation(this.SdApi, this.Parameters));
            this.Boot2.Operations.Add(new eMMC.EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
         }

         // Uses the same condition as the region creation above, so operations are only added to
         // general user regions that exist.
         if (!this.FullEnhancedFromFactory && this.SupportsGeneralUserPartition)
         {
            this.GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));
         }

         // Create post-main operations.
         if (this.PsaSupportEnabled)
         {
            // The post-job product state awareness step is added only when PSA support is enabled,
            // matching the pre-job PSA choice.
            this.PostRegionOperations.Add(new Emmc500.EmmcAlgo500PostProductStateAwarenessOperation(this.SdApi, this.Parameters, this.EmmcEcsd, 100000));
         }
         // PostRegionOperations are queued before PostRegionOperationsSet2, so the write-protect
         // configuration runs before the CRC, the final ECSD read and the power-down notification.
         this.PostRegionOperations.Add(new eMMC.EmmcEcsd173174WpConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PostRegionOperationsSet2.Add(new eMMC.EmmcStandAloneCrc(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PostRegionOperationsSet2.Add(new eMMC.EmmcReadFinalEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
         this.PostRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotification(this.SdApi, this.Parameters, this.EmmcEcsd));
      }

      /// <summary>
      /// Checks the loaded image ranges against the device and stores derived sizes. The result
      /// starts as OverallValidate's value and is set to true when any later helper returns true;
      /// no helper result clears it.
      /// </summary>
      public override bool Validate(ref Collection<DriverValidationError> errors)
      {
         var algoGood = OverallValidate(ref errors);
         // Records the current image sizes before the per-region byte sums are computed below.
         StoreCurrentImageSizes(this.MemoryRanges, PageSize);

         // Just reporting sizeInBytes of user region
         var sumBytesInUserDataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

         // This is the fully expanded image data sum from MemoryRanges
         var totalMemoryBytes = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum((range) => range.ByteLength);

         // Region indices 1 to 6 follow the add order in Init: the boot partitions, then general
         // user partitions 1 to 4. A missing region simply contributes zero.
         var sumBytesInBoot1DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
         var sumBytesInBoot2DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
         var sumBytesInGPP1DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 3).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
         var sumBytesInGPP2DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 4).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
         var sumBytesInGPP3DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 5).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
         var sumBytesInGPP4DataArea = this.MemoryRanges.Where(range => range.MemoryRegionIndex == 6).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

         // When this flag is set, the boot and general partition bytes are added to the user area
         // total. The sum then feeds both DataSizeInImages and the pre-load size check.
         if (IncludeAllPartitionsInPsaSize)
         {
            sumBytesInUserDataArea += sumBytesInBoot1DataArea + sumBytesInBoot2DataArea + sumBytesInGPP1DataArea + sumBytesInGPP2DataArea + sumBytesInGPP3DataArea + sumBytesInGPP4DataArea;
         }

         // Converts the byte total into a page count by dividing by PageSize.
         this.DataSizeInImages = sumBytesInUserDataArea / this.PageSize;

         // Passes the page count to the configuration operations before they are validated.
         if (this.ProvideDataToPreRegionOperation(ref errors, this.DataSizeInImages, this.PreRegionOperationsSet2))
         {
            algoGood = true;
         }

         // Validates all four operation lists in a single call.
         if (ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2))
         {
            algoGood = true;
         }

         // The pre-load size check is skipped entirely for parts that are fully enhanced from the
         // factory. It compares the actual data bytes against the fully expanded range bytes.
         if (!this.FullEnhancedFromFactory && MaxPreLoadDataSizeCheck(ref errors, sumBytesInUserDataArea, totalMemoryBytes, this.Parameters))
         {
            algoGood = true;
         }

         return algoGood;
      }

      /// <summary>
      /// Driver IDriverOperationQueue interface implementation.
      /// </summary>
      /// <param name="type">Execution flow type.</param>
      /// <returns>Returns the execution flow for the given process type.</returns>
      public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
      {
         // Builds a new queue on each call. The order is: device init, optional ECSD read, ID
         // check, optional erase, configuration steps, region work for the flow type, then both
         // post lists.
         Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
         // For DeviceImage jobs, 0 selects programming and 1 selects verifying. The BCE value
         // controls only the erase step.
         int jobProcess = Convert.ToInt32(this.JobProcessEnum);
         int jobBceProcess = Convert.ToInt32(this.JobBceProcessEnum);

         Console.WriteLine(" ***  ConstructOperationQueue - {0}  *** ", type);

         // Initialize target device.
         operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, this.PreRegionOperations[0], null));

         // The ECSD read at index 1 is queued only in fill mode.
         if (type == ExecutionFlowType.Fill_PLD)
         {
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, this.PreRegionOperations[1], null));
         }

         // The ID check runs for every flow type, right after init and the optional ECSD read.
         operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, this.PreRegionOperations[2], null));

         // Erase runs after identification and before any configuration step, and only for
         // device-image jobs.
         if (jobBceProcess == 1 && type == ExecutionFlowType.DeviceImage)
         {
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation, null));
         }

         //// Configure device.
         foreach (IRun op in this.PreRegionOperationsSet2)
         {
            // This if has no braces, so it controls the Enqueue line below it. In fill mode every
            // configuration step is queued, even a disabled one.
            if (op.Enabled || (type == ExecutionFlowType.Fill_PLD))

            operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, op, null));
         }

         // Flow types other than DeviceImage and Fill_PLD get no region operations, only the init,
         // configuration and post steps.
         if (type == ExecutionFlowType.DeviceImage)
         {
            // Any job process value other than 0 sets DeviceVerify. A value other than 0 or 1 then
            // matches no switch case, and no region operation is queued.
            this.Parameters.JobType = (jobProcess == 0) ? eMMC.EcsdJobOperation.DeviceProgram : eMMC.EcsdJobOperation.DeviceVerify;

            // Each region gets its own operation carrying a one-element index array. A null
            // enabledRegions array adds nothing in either case.
            switch (jobProcess)
            {
               // All enabled regions are loaded first, in the order boot 1 and 2, general
               // partitions 1 to 4, and the user area at index 0 last.
               case 0: // 0x20
                  // Load enabled memory regions.
                  if ((enabledRegions != null) && enabledRegions.Contains(1))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 1 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(2))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 2 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(3))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 3 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(4))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 4 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(5))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 5 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(6))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 6 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(0))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadMemoryRegion, null, new int[1] { 0 }));
                  }

                  // Program enabled memory regions.
                  if ((enabledRegions != null) && enabledRegions.Contains(1))
                  {
                     // Programming starts only after every load is queued and uses the same order,
                     // so the user area is again handled last.
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 1 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(2))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 2 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(3))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 3 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(4))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 4 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(5))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 5 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(6))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 6 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(0))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 0 }));
                  }

                  break;
               // JobType was set to DeviceVerify above. The regions are queued in the same order
               // as in the programming case, with the user area last.
               case 1: // 0x30
                  // Verify enabled memory regions.
                  if ((enabledRegions != null) && enabledRegions.Contains(1))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 1 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(2))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 2 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(3))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 3 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(4))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 4 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(5))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 5 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(6))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 6 }));
                  }
                  if ((enabledRegions != null) && enabledRegions.Contains(0))
                  {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramMemoryRegion, null, new int[1] { 0 }));
                  }

                  break;
            }
         }
         else if (type == ExecutionFlowType.Fill_PLD)
         {
            // This is the start of Fill mode, if user sits in this mode until he
            // wants for selected (or all) regions to be filled the correct segment list (eMMC UDA or Container regions)
            // will be sent in and a good final Hash will be assigned to the eFuse HASH segment
            this.Parameters.JobType = eMMC.EcsdJobOperation.None;
            // A null array adds no region operation. A non-empty array is passed whole to a single
            // operation instead of one operation per region.
            if (enabledRegions != null)
            {
               if (enabledRegions.Length > 0)
               {
                  operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyMemoryRegion, null, enabledRegions));
               }
               else
               {
                  // An empty array is treated as a programming error and stops queue construction
                  // before the post-job steps are added.
                  throw new ViperExceptions.ViperException(ErrorCodes.ProgrammingError, "Construct Operation Queue has been called without a region enabled.");
               }
            }
         }

         //// Shutdown target device.
         foreach (IRun op in this.PostRegionOperations)
         {
            // Only enabled post-job operations are queued. Unlike the configuration steps, fill
            // mode does not force disabled ones in.
            if (op.Enabled)
            {
               operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, op, null));
            }
         }

         // The second post list is queued after the first, so its steps always run last.
         foreach (IRun op in this.PostRegionOperationsSet2)
         {
            if (op.Enabled)
            {
               operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunStandAlone, op, null));
            }
         }

         // The caller receives a new queue on each call. Building it has already changed
         // Parameters.JobType for DeviceImage and Fill_PLD flows.
         return operationQueue;
      }

      /// <summary>
      /// Handles only exact, case-sensitive matches of the two command strings. Every other input
      /// is only logged and returns the default result.
      /// </summary>
      public override string Put(string cmd)
      {
         SdPhy.SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);

         // Returned unchanged when no command matches. Otherwise it is replaced by the base
         // class's result.
         var cmdResult = "unknown command";

         // Before the command is handed down, the shared Parameters are set to no ECSD job and an
         // image-read load, so the operations that receive it act on that mode.
         if (cmd == "algo_read")
         {
            SdPhy.SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");

            this.Parameters.JobType = eMMC.EcsdJobOperation.None;
            this.Parameters.LoadType = eMMC.LoadOperationFlag.ReadImage;

            cmdResult = base.HandDownStringCommand(cmd, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
         }

         // Same sequence as the read command, except the load type selects loading from the master
         // device.
         if (cmd == "algo_lfm")
         {
            SdPhy.SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");

            this.Parameters.JobType = eMMC.EcsdJobOperation.None;
            this.Parameters.LoadType = eMMC.LoadOperationFlag.LoadFromMaster;

            cmdResult = base.HandDownStringCommand(cmd, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
         }

         return cmdResult;
      }
   }
}
