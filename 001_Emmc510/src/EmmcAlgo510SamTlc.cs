/*
 * Describes one fixed device profile for an eMMC 5.10 TLC part and builds the programming job
 * around it. The constructor fills in the device constants. Init turns them into a shared
 * Parameters object, the memory regions with their write, read and verify operations, and ordered
 * lists of operations run before and after the regions. Validate checks the job and the image
 * sizes against those constants, and Put adjusts the parameters for read and load-from-master jobs
 * before passing the command on. Init must run before Validate or Put, since both use the
 * Parameters and operation lists it creates.
 */
namespace Emmc510
{
  using System.Collections.ObjectModel;
  using System.Linq;
  using Emmc450;
  using Emmc500;
  using DataIO.Viper.DriverBase.Driver;
  using DataIO.Viper.DriverInterface.Driver;
  using eMMC;
  using SdPhy.SdFpgaDesign;
  using AlgoFoundation;

  public class EmmcAlgo510SamTlc : EmmcAlgo510
  {
    /// <summary>
    /// Only stores constants and touches no hardware. DriverId and FootNotes are derived from
    /// fields assigned earlier in this body, so their lines must stay after those assignments.
    /// </summary>
    public EmmcAlgo510SamTlc()
    {
      this.EmmcNandMemType = EmmcNandMemoryType.Tlc;
      this.Keywords = "eMMC 5.10";
      this.DeviceId = 0x67DE;
      this.MemorySize = "256GByte";
      this.Manufacturer = ManufacturerList.Samsung;
      this.DeviceMenuName = "KLMEG8UERM-C041";
      this.DevicePackage = "FBGA153";
      this.AdapterListString = "110008,310008";
      this.MinimumProgrammingPageSize = 131072L;
      this.MaxPreLoadingDataSize = 150994944L;
      // These are page counts, not byte sizes; each region built in Init receives them together
      // with PageSize.
      this.NumUserPages = 488554496L;
      this.NumBoot1Pages = 8192L;
      this.NumBoot2Pages = 8192L;
      // These three values feed the enhanced-area figure in FootNotes and are also copied into
      // Parameters in Init.
      this.EnhanceUserAreaMaxSize = 9939;
      this.HighCapWriteProtGroupeSize = 16;
      this.HighCapEraseUnitSize = 1;

      this.ChipId = new byte[] { 0x15, 0x00, 0x45, 0x55, 0x52, 0x4D, 0x34, 0x53 }; // Chip ID #9  01h 15h
      this.EraseMethod = EmmcEraseMethod.DiscardOneStep;                           // Chip ID #4  03h 07h

      this.IoVoltage = SdPhy.SdVoltage.SdVoltage1V8;
      this.PartNamesString = "KLMEG8UERM-C041";
      this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

      this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

      // All arithmetic is on longs, so fractions are dropped. The percentage is 150994944 * 100 /
      // 488554496 = 30. The MByte figure scales the pre-load page count by PageSize. The enhanced
      // area is 9939 * 16 * 1 / 2 = 79512 MByte.
      this.FootNotes = $"Enable Erase for re-programming to re-enable SLC mode. Max Pre-Load-Data Size: ~{(this.MaxPreLoadingDataSize * 100 / this.NumUserPages)}% - {(this.MaxPreLoadingDataSize * this.PageSize / 1048576L)} MByte.\nMax.Enhanced User Area: {this.EnhanceUserAreaMaxSize * this.HighCapWriteProtGroupeSize * this.HighCapEraseUnitSize / 2L} MByte";
    }

    public override void Init()
    {
      // Reset first because the same EmmcEcsd object is handed to the read, ID check,
      // configuration and final-read operations created below.
      this.EmmcEcsd.Init();

      this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
      this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

      if (EmmcAlgo510.DoubleSpeedLicense)
      {
        Logger.Info("TurboBoost license available");
      }
      else
      {
        Logger.Info("No TurboBoost license available.");
      }

      // Chosen before Parameters is built so that the object initializer picks up the licensed
      // clock.
      this.ClockSpeed = EmmcAlgo510.DoubleSpeedLicense ?
        SdPhy.SdClock.ClockDoubleSpeed :
        SdPhy.SdClock.ClockNormalSpeed;

      // This one parameter set is passed to every operation built below, including PowerUp and
      // PowerDown.
      this.Parameters = new EmmcParameters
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

        BlankState = this.BlankState,
        NumUserPages = this.NumUserPages,
        NumBoot1Pages = this.NumBoot1Pages,
        NumBoot2Pages = this.NumBoot2Pages,

        EraseTimeoutMs = this.EraseTimeoutMs,
        DutId = this.DutId,
        JobType = this.EcsdJobOperation,
        EmmcVersion = this.EmmcVersion,
        EmmcMemoryType = this.EmmcNandMemType,
        EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
        HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
        HighCapEraseUnitSize = this.HighCapEraseUnitSize,
        MaxPreLoadSize = 0L,
        InterfaceDriveStrength = this.InterfaceDriveStrength,
        BaseAlgoRef = this
      };

      this.User = new DataIO.Viper.DriverBase.Driver.MemoryRegionV3("User Data Area", this.NumUserPages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);

      // Boot regions exist only for a nonzero page count. The same test guards adding them to
      // MemoryRegions and attaching their operations, so all three checks must stay in step, or a
      // region that was never created would be dereferenced.
      if (this.NumBoot1Pages != 0L)
      {
        this.Boot1 = new eMMC.EmmcBoot1MemoryRegion("Boot Area Partition 1", this.NumBoot1Pages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);
      }

      if (this.NumBoot2Pages != 0L)
      {
        this.Boot2 = new eMMC.EmmcBoot2MemoryRegion("Boot Area Partition 2", this.NumBoot2Pages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);
      }

      // Each general partition is declared at the full user-area page count as an upper bound on
      // its size.
      this.GeneralUser1 = new eMMC.EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", this.NumUserPages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);
      this.GeneralUser2 = new eMMC.EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", this.NumUserPages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);
      this.GeneralUser3 = new eMMC.EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", this.NumUserPages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);
      this.GeneralUser4 = new eMMC.EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", this.NumUserPages, this.PageSize, 0L, this.BlankState, this.MinimumProgrammingPageSize);

      // The User region is added first. Validate sums only ranges whose MemoryRegionIndex is 0.
      this.MemoryRegions.Add(this.User);

      if (this.NumBoot1Pages != 0L)
      {
        this.MemoryRegions.Add(this.Boot1);
      }

      if (this.NumBoot2Pages != 0L)
      {
        this.MemoryRegions.Add(this.Boot2);
      }

      this.MemoryRegions.Add(this.GeneralUser1);
      this.MemoryRegions.Add(this.GeneralUser2);
      this.MemoryRegions.Add(this.GeneralUser3);
      this.MemoryRegions.Add(this.GeneralUser4);

      this.PowerUp = new EmmcPowerUpOperation(this.SdApi, this.Parameters);
      this.PowerDown = new EmmcPowerDownOperation(this.SdApi, this.Parameters);

      // Order matters: the card-init operation must sit at index 0. The erase operation and the
      // partition configuration below receive PreRegionOperations[0] together with PowerDown and
      // PowerUp.
      this.PreRegionOperations.Add(new EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(this.SdApi, this.Parameters, this.EmmcEcsd));

      this.EraseOperation = new EmmcAlgo500EraseOperationFull(this.SdApi, this.Parameters, this.EmmcEcsd,
        this.EraseMethod,
        this.PowerDown, this.PowerUp, this.PreRegionOperations[0]);

      // Validate supplies the image page count to this second pre-region list through
      // ProvideDataToPreRegionOperation.
      this.PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(this.SdApi, this.Parameters, this.EmmcEcsd,
        this.PowerDown, this.PowerUp, this.PreRegionOperations[0]));
      this.PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(this.SdApi, this.Parameters, this.EmmcEcsd)); // needed to clear PWROFF_NOTIFICATION and restore to default value (00)

      // Every region gets write, read and verify operations in that order, all sharing the same
      // SdApi and Parameters.
      this.User.Operations.Add(new EmmcWriteOperation(this.SdApi, this.Parameters));
      this.User.Operations.Add(new EmmcReadOperation(this.SdApi, this.Parameters));
      this.User.Operations.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));

      if (this.NumBoot1Pages != 0L)
      {
        this.Boot1.Operations.Add(new EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
        this.Boot1.Operations.Add(new EmmcBoot1ReadOperation(this.SdApi, this.Parameters));
        this.Boot1.Operations.Add(new EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
      }

      if (this.NumBoot2Pages != 0L)
      {
        this.Boot2.Operations.Add(new EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
        this.Boot2.Operations.Add(new EmmcBoot2ReadOperation(this.SdApi, this.Parameters));
        this.Boot2.Operations.Add(new EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
      }

      this.GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
      this.GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(this.SdApi, this.Parameters));
      this.GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));

      this.GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
      this.GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(this.SdApi, this.Parameters));
      this.GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));

      this.GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
      this.GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(this.SdApi, this.Parameters));
      this.GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));

      this.GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(this.SdApi, this.Parameters));
      this.GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(this.SdApi, this.Parameters));
      this.GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));

      // Closing steps run in list order: the stand-alone CRC, then the final ECSD read, then the
      // power-down notification last.
      this.PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(this.SdApi, this.Parameters, this.EmmcEcsd));
    }

    /// <summary>
    /// Returns true when any check failed, not when the job is valid. Each check still runs after
    /// an earlier failure, so all errors collect in the list.
    /// </summary>
    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      bool flag = this.OverallValidate(ref errors);

      // A version mismatch is recorded, but validation keeps going.
      if (this.EmmcVersion != eMMCVersionType.eMMC510)
      {
        errors.Add(new DriverValidationError((int)ValidationError.VendorSpecific, "This Algo supports only version eMMC 5.10 "));
        flag = true;
      }

      // Records the image sizes of the current ranges before they are summed below.
      this.StoreCurrentImageSizes(this.MemoryRanges, this.PageSize);

      // The image bytes count only the data sub-ranges of region-0 ranges, while totalMemoryBytes
      // takes the full length of the same ranges. Both values go to MaxPreLoadDataSizeCheck.
      long lastUserImageSizeInBytes = this.MemoryRanges.Where((range) => range.MemoryRegionIndex == 0).Sum((range) => range.SubRangeIndexes.Sum((t) => t.ByteLength));
      long totalMemoryBytes = this.MemoryRanges.Where((range) => range.MemoryRegionIndex == 0).Sum((range) => range.ByteLength);
      // Integer division drops a partial last page. For example, with a PageSize of 512, 1,000,000
      // bytes give 1953 pages.
      this.DataSizeInImages = lastUserImageSizeInBytes / this.PageSize;

      // Hands that page count to the operations in the second pre-region list.
      if (this.ProvideDataToPreRegionOperation(ref errors, this.DataSizeInImages, this.PreRegionOperationsSet2))
      {
        flag = true;
      }

      if (this.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2))
      {
        flag = true;
      }

      if (this.MaxPreLoadDataSizeCheck(ref errors, lastUserImageSizeInBytes, totalMemoryBytes, this.Parameters))
      {
        flag = true;
      }

      return flag;
    }

    /// <summary>
    /// Recognises only two commands; anything else is not handed down and returns "unknown
    /// command". Both branches set JobType and LoadType on Parameters, then pass the command and
    /// all four operation lists to the base class. The two branches differ only in the load flag.
    /// </summary>
    public override string Put(string cmd)
    {
      Logger.Info("  AlgoEmmc510SamTlc --> Put(string cmd) is called with: '{0}'", cmd);

      string ret = "unknown command";

      if (cmd == "algo_read")
      {
        Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");

        this.Parameters.JobType = EcsdJobOperation.Dummy;              // Needed except Reset Pin
        // This is the device read-back flag; the load-from-master branch below sets
        // LoadFlagLfmRead instead.
        this.Parameters.LoadType = LoadOperationFlag.LoadFlagFidoRead;

        ret = base.HandDownStringCommand(cmd, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
      }

      if (cmd == "algo_lfm")
      {
        Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");

        this.Parameters.JobType = EcsdJobOperation.Dummy;       // Needed except Reset Pin
        this.Parameters.LoadType = LoadOperationFlag.LoadFlagLfmRead;

        ret = base.HandDownStringCommand(cmd, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
      }

      // For a recognised command, this holds the base class reply.
      return ret;
    }
  }
}
