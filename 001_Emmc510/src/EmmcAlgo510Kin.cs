/*
 * Defines a device algorithm for one 5.10 eMMC part on top of the 500 base algorithm. The
 * constructor fixes identity, geometry and feature text. Init turns those values into a shared
 * EmmcParameters object, the User and boot memory regions, and ordered operation lists. Validate
 * runs later and reads those lists: it works out the first User image page and the User data size,
 * then hands them to the set-2 operations. Put switches the job and load settings in Parameters
 * for two read commands and forwards the command to every operation list, so Init must run before
 * Validate or Put.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Emmc500;
using Emmc450;
using eMMC;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Emmc510
{
    /// <summary>
    /// Reuses the 500 base algorithm and only supplies this part's constants and its own operation
    /// wiring.
    /// </summary>
    public class EmmcAlgo510Kin : EmmcAlgo500Tos
    {
        /// <summary>
        /// Only stores values here; regions and operations are not built until Init reads these
        /// properties.
        /// </summary>
        public EmmcAlgo510Kin()
        {
            Name = "Kingston TurboBoost 5.10 eMMC support";
            EmmcVersion = eMMCVersionType.Version510;
            Keywords = "eMMC 5.10";

            DeviceId = 0x0041A7;
            MemorySize = "2GByte";
            Manufacturer = AlgoFoundation.ManufacturerList.Kingston;
            DeviceMenuName = "EMMC04G-W627-E02U";
            DevicePackage = "FBGA153";
            AdapterListString = "110008,210008,310008";
            MinimumProgrammingPageSize = 16384;
            MaxPreLoadingDataSize = 1818624;
            // Page counts are in units of PageSize; the boot counts below decide whether Init
            // creates the boot regions at all.
            NumUserPages = 3702784;          
            NumBoot1Pages = 4096;             
            NumBoot2Pages = 4096;               
            EnhanceUserAreaMaxSize = 226;       
            HighCapWriteProtGroupeSize = 16;     
            HighCapEraseUnitSize = 1;
            ChipId = new byte[] { (byte)'p', 0x00, (byte)'W', (byte)'6', (byte)'2', (byte)'7', (byte)'0', (byte)'4' };
            EraseMethod = EmmcEraseMethod.EmmcErase500;
            IoVoltage = SdVoltage.Voltage180;

            PartNamesString = "EMMC04G-W627-E02U";

            // Must come after DeviceId is assigned, because the id is derived from it together
            // with the base version and flavor values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);           

            DriverFeature =
                "User Data Area, Boot Partition 1 & 2, Boot Configuration, Reset Pin Configuration and Background Debug Operation, FW Config, PowerDown Notification";

            FootNotes =
                @"Enable Erase for re-programming to get best device performance. User Area is already full enhanced from factory";

        }               

        public override void Init()
        {
            // The ECSD object is initialised before it is passed to the pre-region, set-2 and
            // post-region operations below, which all share it.
            EmmcEcsd.Init();           

            // Both lists are parsed from the strings set in the constructor, so changing adapters
            // or part names only needs the string constants.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            else
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");

            // Without the license the algorithm falls back to the slow 26 MHz clock; this value is
            // copied into Parameters just below.
            ClockSpeed = DoubleSpeedLicense ? SdClock.Hs200200MHz : SdClock.Hs26MHz;

            //Misc parameters and flags to allow algorithm to act appropriately                    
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
                //Set User Data enhance area parameters
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = MaxPreLoadingDataSize,
                InterfaceDriveStrength = 0x000A,
                BaseAlgoRef = this

            };

            // Create the regions.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            // A region is created only for a nonzero page count; with 4096 pages set in the
            // constructor, both boot regions exist.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            }
            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            }

            // User is added first, so it has region index 0, which Validate uses to find User
            // image ranges.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }
            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }

            // Power operations are built before the erase operation because it receives both of
            // them.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperationOnEnh(SdApi, Parameters, EmmcEcsd));

            // PreRegionOperations[0] is the card-init operation added first above, so reordering
            // those adds changes what the erase operation gets.
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            // set 2 configuration operations
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            // Set-2 operations run in the order they are added and all work on the same ECSD
            // object.
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Allowed operations
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            // User uses the Tos read and verify variants, while the boot regions use their own
            // partition-specific operations.
            User.Operations.Add(new EmmcReadOperationTos(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperationTos(SdApi, Parameters));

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
            // Post regions
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }
       

        #region Validate

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // A true value means failure; the checks below only ever set it to true and never
            // clear it.
            var validationFailed = OverallValidate(ref errors);

            if (EmmcVersion != eMMCVersionType.Version510)
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 5.10 "));
                validationFailed = true;
            }

            //User data line    
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Stays 0 when no range falls in the User region.
            FirstImageMemoryAddress = 0;   // starting point page 0    
            foreach (var t in MemoryRanges)
            {
                // Takes only the first range with region index 0 (User) and ignores later ones.
                if (t.MemoryRegionIndex == 0)
                {
                    FirstImageMemoryAddress = (uint)(t.StartByteOffset / PageSize);
                    break;
                }
            }

            // Clears the low 10 bits; for example a start page of 2500 becomes 2048.
            FirstImageMemoryAddress &= 0xFFFFFC00;   //make address a multiple of 1024 pages by removing lower address bits 

            var a = MemoryRanges;
            // Adds the byte lengths of every sub-range of every User range; an image with no User
            // ranges gives 0.
            var fileLengthInImages = (
                from range in a
                where range.MemoryRegionIndex == 0
                select (from t in range.SubRangeIndexes select t.ByteLength)
                    .Sum()).Sum();

            // Integer division drops a partial last page; with a page size of 512, 1000 bytes
            // gives 1.
            DataSizeInImages = fileLengthInImages / PageSize;
          
            // The helper returns true on failure, matching how validationFailed is used.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)) validationFailed = true;

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
                validationFailed = true;

            // Returns true when any check failed, the opposite of what the name Validate suggests.
            return validationFailed;
        }
        #endregion

        #region Put String

        /// <summary>
        /// Only two commands are recognised; any other string is logged and answered with "unknown
        /// command" without reaching the operations.
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);
            var rtnVal = "unknown command";

            // Both commands set the job to Idle and differ only in LoadType, which is changed in
            // Parameters before the command is handed down.
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");                         
                Parameters.JobType = eMMC.EcsdJobOperation.Idle;
                Parameters.LoadType = LoadOperationFlag.LoadTypeToc;
                rtnVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = eMMC.EcsdJobOperation.Idle;
                Parameters.LoadType = LoadOperationFlag.Normal;
                rtnVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            return (rtnVal);
        }
        #endregion
    }
}
