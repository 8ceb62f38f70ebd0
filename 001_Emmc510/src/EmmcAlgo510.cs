/*
 * Defines the device driver for one 16 GByte eMMC 5.10 part, built on the 5.00 algorithm. The
 * constructor fixes the device's identity, geometry and pre-load limit. Init then turns those
 * values into one shared Parameters object, the memory regions, and the ordered pre-region,
 * per-region and post-region operation lists, which all take that same Parameters instance.
 * Validate and Put both use Parameters and those lists, so Init must run before either of them.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Emmc450;
using Emmc500;
using eMMC;
using eMMC510;
using SdPhy;

namespace Emmc510
{
  public class EmmcAlgo510 : EmmcAlgo500
  {
    public EmmcAlgo510()
    {
      Name = "TurboBoost 5.10 eMMC support";
      EmmcVersion = eMMCVersionType.v510;

      WriteReliabilitySettingDefaultValue = 0X1F;
      BkOpsDefaultValue = 0X00;

      SupportsGeneralUserPartition = true;

      Keywords = "eMMC 5.10";
      DeviceId = 0X000107C3;
      MemorySize = "16GByte";
      Manufacturer = AlgoFoundation.ManufacturerList.Scy;
      DeviceMenuName = "E16GCH9T1ABE00";
      DevicePackage = "BGA153";
      AdapterListString = "110008,111008,210008,310008";

      MinimumProgrammingPageSize = 262144L;

      MaxPreLoadingDataSize = 30212096L;
      PsaSupportEnabled = true;
      PsaManualOnly = true;

      NumUserPages = 30785536L;
      NumBoot1Pages = 8192L;
      NumBoot2Pages = 8192L;
      NumRpmbPages = 8192L;
      EnhanceUserAreaMaxSize = 626L;
      HighCapWriteProtGroupeSize = 16L;
      HighCapEraseUnitSize = 1L;


      ChipId = new byte[8]
        {0xDF, 0x00, 0x31, 0x36, 0x47, 0x48, 0x39, 0x54};
      EraseMethod = EmmcEraseMethod.Combined;
      IoVoltage = SdVoltage.V1_8;
      PartNamesString = "E16GCH9T1ABE00";

      // DeviceId is assigned above, so it must stay set before this call or the ID is computed
      // from the wrong device.
      DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

      DriverFeature =
        $"User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

      // Only the short note is used when there is no pre-load limit, when the limit covers the
      // whole user area, or when the user area is fully enhanced from the factory.
      if (0 == MaxPreLoadingDataSize || NumUserPages == MaxPreLoadingDataSize || FullEnhancedFromFactory)
      {
        FootNotes = $"Enable Erase for re-programming to get best device performance.";
        if (FullEnhancedFromFactory)
        {
          // The factory note is appended straight onto the first sentence.
          FootNotes = FootNotes + "User Area is fully Enhanced from Factory";
        }
      }
      else
      {
        // Integer math truncates the percentage: 30212096 * 100 / 30785536 gives 98. With a page
        // size of 512, the size is 30212096 * 512 / 1048576 = 14752 MByte.
        FootNotes =
          $"Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{(MaxPreLoadingDataSize * 100L / NumUserPages)}% - {(MaxPreLoadingDataSize * PageSize / (1024 * 1024))} MByte.";
      }
      // The filter lists CMD and DATA0 to DATA7 but no clock pin, so the clock is left out of the
      // pin resources.
      if (SkipClockPin)
      {
        PinResourceFilter = new string[] {"CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7"};
      }
    }

    public override void Init()
    {
      EmmcEcsd.Init();

      AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
      PartNames = base.CreatePartNamesListFromPartNamesString(PartNamesString);

      // Full speed is used unless high-speed mode is forced.
      ClockSpeed = !ForceHighSpeedMode ? SdClock.FullSpeed : SdClock.HighSpeed;


      // Every operation created below receives this one instance. Later changes, such as Put
      // setting JobType and LoadType, are therefore seen by all of them.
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
        ChipId2Nd = ChipId2Nd,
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

        BaseAlgoRef = this,

        FullEnhancedFromFactory = FullEnhancedFromFactory
      };


      // The user area is always created and added first, so it is region index 0 in Validate.
      User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0L, BlankState,
        MinimumProgrammingPageSize);
      MemoryRegions.Add(User);
      if (0 != NumBoot1Pages)
      {
        // The boot minimum programming size is divided in double and truncated to long. For
        // example, 262144 / 4 gives 65536.
        Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0L, BlankState,
          (long) ((double) MinimumProgrammingPageSize / BootMinimumProgrammingPageSizeDivider), false);
        MemoryRegions.Add(Boot1);
      }
      
      if (0 != NumBoot2Pages)
      {
        Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0L, BlankState,
          (long) ((double) MinimumProgrammingPageSize / BootMinimumProgrammingPageSizeDivider), false);
        MemoryRegions.Add(Boot2);
      }

      // Each general user partition is declared with the full user page count, as its maximum
      // possible size. They exist only when the user area is not factory-enhanced and the driver
      // supports them.
      if (!FullEnhancedFromFactory && SupportsGeneralUserPartition)
      {
        GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize,
          0L, BlankState, MinimumProgrammingPageSize);
        GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize,
          0L, BlankState, MinimumProgrammingPageSize);
        GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize,
          0L, BlankState, MinimumProgrammingPageSize);
        GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize,
          0L, BlankState, MinimumProgrammingPageSize);
        MemoryRegions.Add(GeneralUser1);
        MemoryRegions.Add(GeneralUser2);
        MemoryRegions.Add(GeneralUser3);
        MemoryRegions.Add(GeneralUser4);
      }

      PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
      PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

      // The order matters: the card-init operation must stay at index 0, because the erase and
      // partition-config steps below take PreRegionOperations[0].
      PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
      PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
      PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));


      // The erase operation also gets the power-down, power-up and card-init operations, so it can
      // run them during the erase.
      EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod,
        PowerDown, PowerUp, PreRegionOperations[0]);

      // No partition configuration is queued for a factory-enhanced user area. Otherwise the
      // variant depends on whether general user partitions are supported.
      if (!FullEnhancedFromFactory)
      {
        if (SupportsGeneralUserPartition)
        {
          PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown,
            PowerUp, PreRegionOperations[0]));
        }
        else
        {
          PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156_No154to143PartitionConfig(SdApi, Parameters, EmmcEcsd,
            PowerDown, PowerUp, PreRegionOperations[0]));
        }
      }

      PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new Emmc510Ecsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));

      if (PsaSupportEnabled)
      {
        // Manual-only is checked before automatic-only, so it wins when both are set. With the
        // constructor's values, the manual-only variant is chosen.
        if (PsaManualOnly)
          PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperationManualOnly(SdApi, Parameters,
            EmmcEcsd, false));
        else if (PsaAutoOnly)
          PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(SdApi, Parameters,
            EmmcEcsd, false));
        else
          PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, false));
      }

      PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

      // Each region gets its own write, read and verify operations, all sharing Parameters.
      User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
      User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
      User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

      if (0 != NumBoot1Pages)
      {
        Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
      }
      if (0 != NumBoot2Pages)
      {
        Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
      }

      // This uses the same condition as region creation, so the general partition objects are
      // never null here.
      if (!FullEnhancedFromFactory && SupportsGeneralUserPartition)
      {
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
      }

      if (PsaSupportEnabled)
      {
        // The post-PSA step runs only when PSA support is enabled, and it is added ahead of the
        // write-protect configuration.
        PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 100000));
      }

      PostRegionOperations.Add(new EmmcEcsd173174WpConfig(SdApi, Parameters, EmmcEcsd));

      PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
      PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
      PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
    }

    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      // hasError only accumulates. Every later check still runs after a failure, and the method
      // returns true if any check reported an error.
      bool hasError = OverallValidate(ref errors);

      // The current image sizes are stored before the per-region sums below are taken.
      StoreCurrentImageSizes(MemoryRanges, PageSize);

      // The sizes for regions 0 to 6 are the bytes of loaded data in the sub-ranges, while
      // totalMemoryBytes is the declared length of region 0's ranges.
      var sumBytesInUserDataArea = MemoryRanges.Where(range => 0 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var totalMemoryBytes = MemoryRanges.Where(range => 0 == range.MemoryRegionIndex).Sum(range => range.ByteLength);
      // Region indexes 1 to 6 follow the order Init adds regions: boot 1, boot 2, then general
      // partitions 1 to 4. That order holds when both boot areas and all four general partitions
      // exist.
      var sumBytesInBoot1DataArea = MemoryRanges.Where(range => 1 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var sumBytesInBoot2DataArea = MemoryRanges.Where(range => 2 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var sumBytesInGPP1DataArea = MemoryRanges.Where(range => 3 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var sumBytesInGPP2DataArea = MemoryRanges.Where(range => 4 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var sumBytesInGPP3DataArea = MemoryRanges.Where(range => 5 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));
      var sumBytesInGPP4DataArea = MemoryRanges.Where(range => 6 == range.MemoryRegionIndex)
        .Sum(t => t.SubRangeIndexes.Sum(t => t.ByteLength));

      // When this flag is set, boot and general partition data count toward the PSA size as well
      // as user data. The combined total then also feeds the pre-load size check below.
      if (IncludeAllPartitionsInPsaSize)
      {
        sumBytesInUserDataArea = sumBytesInUserDataArea + sumBytesInBoot1DataArea + sumBytesInBoot2DataArea +
          sumBytesInGPP1DataArea + sumBytesInGPP2DataArea + sumBytesInGPP3DataArea + sumBytesInGPP4DataArea;
      }

      // This is integer division, so a partial page is dropped. For example, 1000 bytes with a
      // 512-byte page gives 1.
      DataSizeInImages = sumBytesInUserDataArea / PageSize;

      // The page count is handed to the second pre-region set before ValidateOperations checks all
      // four operation lists.
      if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
      {
        hasError = true;
      }

      if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
        PostRegionOperationsSet2))
      {
        hasError = true;
      }

      // A factory-enhanced user area skips the pre-load limit check entirely.
      if (!FullEnhancedFromFactory)
        if (MaxPreLoadDataSizeCheck(ref errors, sumBytesInUserDataArea, totalMemoryBytes, Parameters))
        {
          hasError = true;
        }

      return hasError;
    }

    public override string Put(string cmd)
    {
      SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);

      // Any command other than the two below leaves Parameters untouched and returns this text.
      string outstring = "unknown command";
      if (cmd == "algo_read")
      {
        SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
        // Both read commands clear the job type so no ECSD job is carried into the read. Only the
        // load type differs between them.
        Parameters.JobType = EcsdJobOperation.Undefined;
        Parameters.LoadType = LoadOperationFlag.LocalLoad;

        // The command is passed on to every operation list, and the result of that call becomes
        // the return value.
        outstring = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
          PostRegionOperations,
          PostRegionOperationsSet2);
      }

      if (cmd == "algo_lfm")
      {
        SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
        Parameters.JobType = EcsdJobOperation.Undefined;
        Parameters.LoadType = LoadOperationFlag.LoadFromMaster;

        outstring = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
          PostRegionOperations,
          PostRegionOperationsSet2);
      }

      return outstring;
    }
  }
}
