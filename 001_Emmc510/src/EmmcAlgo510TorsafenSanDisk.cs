/*
 * Sets up and drives one eMMC 5.10 device variant that adds key-and-certificate provisioning. The
 * constructor fixes the device's geometry and identity constants. Init turns those constants into
 * a shared Parameters object, the memory regions and ordered lists of operations.
 * ConstructOperationQueue then takes the enabled operations from those lists, in a fixed order,
 * and builds the queue the driver runs for a program or read job. Validate checks the image layout
 * against the same settings, Put switches Parameters between read modes, and CollectDeviceInfo
 * reports CID and security-block fields as JSON. Init must run before the queue is built, before
 * validation and before the use-case lookups, because all of them read what Init creates.
 */
using Net.Pkcs11Interop.Common;
using System;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ViperExceptions;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using eMMC;
using Emmc500;
using Emmc450;
using eMMC510;
using eMMC510.Torsafen;
using Newtonsoft.Json;
using SdPhy;



namespace Emmc510
{
    public class EmmcAlgo510TorsafenSanDisk : EmmcAlgo510, IDriverUseCaseDefinitions, IDriverGetSerialData, IDriverOperationQueue
    {
        /// <summary>
        /// Mechanism objects keyed by their CKM names. Init fills this table and
        /// GetUseCaseMechanism reads it, so it is left out of XML and rebuilt on every Init.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, IMechanism> TorsafenMechanisms;

        /// <summary>
        /// Attribute templates keyed by template name. Init builds this table and
        /// GetUseCaseObjectTemplate serves it.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, List<IObjectAttribute>> TorsafenAttributes;

        /// <summary>
        /// Provisioning state shared with the key-and-certificate operation and read back by
        /// CollectDeviceInfo and GetSerialData. The constructor creates it, and Init then binds it
        /// to this algorithm instance.
        /// </summary>
        public EmmcAlgoTorsafenData EmmcAlgoTorsafenData { get; set; }

        /// <summary>
        /// Sets the fixed constants of one device part. The derived values further down (driver id,
        /// footnote, pin filter) read these constants, so their assignments must stay above those
        /// lines.
        /// </summary>
        public EmmcAlgo510TorsafenSanDisk()
            : base()
        {
            JobProcessEnum = JobProgVerifyProcessSentrix.SentriXProgrammingVerify;
            FamilyFlag = DriverFamilyFlag.Emmc510;
            ReleaseStatus = DriverReleaseStatus.Internal;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 3;
            Name = "Torsafen TurboBoost 5.10 eMMC support";
            EmmcVersion = eMMC.eMMCVersionType.eMMCVersion_510;

            // SanDisk
            SkipClockPin = true;
            Keywords = "Torsafen eMMC 5.10";
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor are the four inputs of
            // CalculateDriverId below.
            DeviceId = 25226;
            MemorySize = "32GByte";
            Manufacturer = ManufacturerList.SanDisk;
            DeviceMenuName = "SDINBDG4-32G";
            DevicePackage = "TFBGA153";
            AdapterListString = "110008,210008,310008";

            // The sizes below are counted in pages. MaxPreLoadingDataSize equals NumUserPages
            // here, which selects the short footnote further down.
            MinimumProgrammingPageSize = 32768;
            MaxPreLoadingDataSize = 61071360;
            PsaSupportEnabled = false;
            NumUserPages = 61071360;
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;

            // The enhanced-area limit, the write-protect group size and the erase unit size are
            // multiplied together for the footnote text and are also copied into Parameters in
            // Init.
            EnhanceUserAreaMaxSize = 1791;
            HighCapWriteProtGroupeSize = 16;
            HighCapEraseUnitSize = 1;
            ChipId = new byte[] { 0x45, 0x00, 0x44, 0x47, 0x34, 0x30, 0x33, 0x32 };
            EraseMethod = EmmcEraseMethod.Secure;
            IoVoltage = SdVoltage.Voltage1_8;

            PartNamesString = "SDINBDG4-32G-XI2";

            DataMode = SdPhy.SdDataMode.DdrMode;

            // Torsafen: Branch from Emmc510.Emmc510
            EmmcAlgoTorsafenData = new EmmcAlgoTorsafenData();

            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because the id is computed from their current values, here 25226, 0, 1 and 3.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration and Background Debug Operation, FW Config, PowerDown Notification";

            // A pre-load limit of 0, or one equal to the whole user area, means there is no limit
            // to show. Both values are 61071360 here, so only the erase hint is used. Otherwise
            // the text gives the limit as a percentage of the user pages, the limit in MByte
            // (pages times PageSize over 1024*1024), and the enhanced area from
            // EnhanceUserAreaMaxSize * HighCapWriteProtGroupeSize * HighCapEraseUnitSize / 2. With
            // the current values that last figure would be 1791 * 16 * 1 / 2 = 14328.
            if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                FootNotes = string.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.\nMax. Enhanced User Area: {2} MByte", (MaxPreLoadingDataSize * 100) / NumUserPages, (MaxPreLoadingDataSize * PageSize) / (1024 * 1024), (EnhanceUserAreaMaxSize * HighCapWriteProtGroupeSize * HighCapEraseUnitSize) / 2);
            }

            // The filter lists the command pin and the eight data pins but leaves out the clock
            // pin, which is what SkipClockPin asks for. When SkipClockPin is false,
            // PinResourceFilter is not touched here.
            if (SkipClockPin == true)
            {
                PinResourceFilter = new string[] { "CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7" };
            }
        }

        /// <summary>
        /// Builds everything a job needs from the constructor's constants. That covers the shared
        /// Parameters, the memory regions with their write, read and verify operations, the
        /// pre-region, erase and post-region operation lists, and the use-case tables. Every
        /// operation is given the same SdApi and Parameters, and EmmcEcsd where it needs one.
        /// </summary>
        public override void Init()
        {
            #region SandDisk eMMC 5.10 Code Start

            // ECSD init
            EmmcEcsd.Init();

            // Adapter ids and part names are parsed from the strings the constructor set.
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
            // ClockSpeed must be chosen before Parameters is built, because the initializer below
            // reads ClockSpeed at that moment. HS200 is used with the license and HS52 without it.
            ClockSpeed = DoubleSpeedLicense ? SdClock.Hs200 : SdClock.Hs52;
            // One parameter set is handed to every operation below. BaseAlgoRef gives those
            // operations a reference back to this algorithm instance.
            Parameters = new EmmcAlgo510TransParameter
            {
                SdHc = SdHc,
                PageSize = PageSize,
                DataWidth = DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = this.IoVoltage,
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
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = MaxPreLoadingDataSize,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this
            };

            // Torsafen: Branch from Emmc510.Emmc510
            EmmcAlgoTorsafenData.Init(this);

            #region MemoryRegion

            // User MemoryRegion memoryregion object
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // Boot regions are created only for nonzero page counts. Both counts are 8192 here, so
            // both regions exist.
            if (NumBoot1Pages != 0)
            {
                // Boot1 MemoryRegion memoryregion object
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }
            if (NumBoot2Pages != 0)
            {
                // Boot2 MemoryRegion memoryregion object
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }

            // GeneralUser1 MemoryRegion memoryregion object
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // GeneralUser2 MemoryRegion memoryregion object
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // GeneralUser3 MemoryRegion memoryregion object
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // GeneralUser4 MemoryRegion memoryregion object
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // User is added before every other region, so it comes first in MemoryRegions, which
            // is the position Validate expects as region index 0. The boot regions come next only
            // when their page counts are nonzero, which shifts the positions of the general user
            // partitions.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }
            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }
            // Each general user partition is declared with the full user page count as its upper
            // bound, matching the "(max. size)" labels.
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);
            #endregion MemoryRegion

            // Global Operations
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            // PowerDown and PowerUp are passed into the erase and partition-config steps below, so
            // both must exist before those steps are built.
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // Pre-Region Operations
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            // The init-card step added just above is at index 0 of this list. The erase step and
            // the partition-config step both receive PreRegionOperations[0], so the init-card step
            // must stay first.
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));
            // Torsafen: Add algorithm/operation that shall be executed before eMMC device programming/reading.
            PreRegionOperations.Add(new EmmcAlgoTorsafenKeysAndCert(SdApi, Parameters, EmmcEcsd, EmmcAlgoTorsafenData));            

            // Pre-Region Erase Operation
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            // Pre-Region Operations After erase
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            // The RegionRead flow queues Set 2 in this insertion order, so reordering these lines
            // changes that flow. The Program flow picks Set 2 steps by type instead.
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            #region Pre-Region defaults 
            // Each region gets its write, read and verify operation, added in that order.
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

            if (NumBoot1Pages != 0)
            {
                // Boot1 area
                Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
            }

            if (NumBoot2Pages != 0)
            {
                // Boot2 area Operations
                Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
            }

            // GeneralUser1 region
            GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));
            // GeneralUser2 region
            GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));
            // GeneralUser3 Operations
            GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));
            // GeneralUser4 Operations
            GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));
            #endregion

            // Post-Region Operations
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            // These closing steps run after the region operations. The queue builder requires the
            // power-down notification and the final ECSD read, and treats the standalone CRC as
            // optional.
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));

            #endregion SandDisk eMMC 5.10 Code End

            // Use cases used by Torsafen AuthFw
            TorsafenMechanisms = new Dictionary<string, IMechanism>
            {
                {"CKM_ECDSA_KEY_PAIR_GEN", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_ECDSA_KEY_PAIR_GEN)},
                {"CKM_ECDSA_SHA256", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_ECDSA_SHA256)}
            };

            // All three templates are built for the same curve identifier string, and the
            // private-key template gets one extra true argument.
            TorsafenAttributes = new Dictionary<string, List<IObjectAttribute>>
            {
                {"ECC_PRIVATE_SIGNING_KEY_TEMPLATE",  AlgoUseCaseAttr.GetEccSigningKeyAttributes("1.2.840.10045.3.1.7")},
                {"ECDSA_PUBLIC_KEY_TEMPLATE", AlgoUseCaseAttr.GetPublicKeyAttributes("1.2.840.10045.3.1.7") },
                {"ECDSA_PRIVATE_KEY_TEMPLATE", AlgoUseCaseAttr.GetPrivateKeyAttributes("1.2.840.10045.3.1.7", true)}
            };

        }

        #region "eMMC"

        /// <summary>
        /// Builds the ordered list of steps for one job. Each step is taken from the lists filled
        /// in Init, matched by type and by Enabled. Steps marked as required throw NotFound when
        /// missing or disabled, and the other steps are skipped silently.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> DriverOperations = new Queue<DriverOperation>();
            int jobEnum = Convert.ToInt32(JobProcessEnum);
            // The BCE job value decides further down whether an erase step is queued.
            int bceJobEnum = Convert.ToInt32(JobBceProcessEnum);
            if (type == ExecutionFlowType.Program)
            {
                // Any guards Single here. Single throws when more than one element matches, so two
                // enabled operations of the same type end in an exception instead of being queued
                // twice. The init-card step is required: without it the program flow cannot start.
                if (PreRegionOperations.Any(x => x is EmmcInitCardOperation && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcInitCardOperation && x.Enabled == true)));
                else
                    throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcInitCardOperation operation in Queue.", Parameters.DutId));

                // The ECSD read and the ID check are optional, so a disabled one is simply left
                // out of the queue.
                if (PreRegionOperations.Any(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true)));

                if (PreRegionOperations.Any(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true)));

                // OTP Components (Cert/PubKey/SecBlock)
                if(this.IsSecurityProgrammingEnabled())
                {
                    // This step is needed only when security programming is on. In that case a
                    // missing or disabled key-and-certificate step is an error instead of a skip.
                    if (PreRegionOperations.Any(x => x is EmmcAlgoTorsafenKeysAndCert && x.Enabled == true))
                        DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcAlgoTorsafenKeysAndCert && x.Enabled == true)));
                    else
                        throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcAlgoTorsafenKeysAndCert operation in Queue.", Parameters.DutId));
                }

                // Erase is queued only when the BCE job asks for it. Once asked, the erase step
                // must be present and enabled, or the call throws.
                if (ProcessJobEnum.Erase == (ProcessJobEnum)bceJobEnum)
                {
                    if (EraseOperation != null && EraseOperation.Enabled == true)
                        DriverOperations.Enqueue(new DriverOperation(DriverOperationType.EraseRun, EraseOperation));
                    else
                        throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EraseOperation in Queue.", Parameters.DutId));
                }

                // The Set 2 configuration steps come after the optional erase and before any
                // region is programmed.
                if (PreRegionOperationsSet2.Any(x => x is Emmc450Ecsd52_136_156PartitionConfig && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is Emmc450Ecsd52_136_156PartitionConfig && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcEcsd162ResetPinConfig && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcEcsd162ResetPinConfig && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcEcsd163BkopsEnable && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcEcsd163BkopsEnable && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcEcsd167WriteRelSetting && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcEcsd167WriteRelSetting && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcEcsd169FwConfig && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcEcsd169FwConfig && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcEcsd177_178_179BootConfig && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcEcsd177_178_179BootConfig && x.Enabled == true)));

                if (PreRegionOperationsSet2.Any(x => x is EmmcCheckImagesSizes && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcCheckImagesSizes && x.Enabled == true)));

                // Unlike the other Set 2 steps, the power-down-notification setup is required.
                if (PreRegionOperationsSet2.Any(x => x is EmmcPowerDownNotificationSetup && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperationsSet2.Single(x => x is EmmcPowerDownNotificationSetup && x.Enabled == true)));
                else
                    throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcPowerDownNotificationSetup operation in Queue.", Parameters.DutId));

                // Program is queued only for a job that programs (bit 0 of the job enum set means
                // verify only); verify follows for the same regions. With no regions enabled, only
                // the setup and closing steps run.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    if ((jobEnum & 1) == 0)
                        DriverOperations.Enqueue(new DriverOperation(DriverOperationType.ProgRegions, enabledRegions));
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions));
                }

                // The post-region steps are queued with the PreRegionRun type too. They follow the
                // program and verify entries.
                if (PostRegionOperationsSet2.Any(x => x is EmmcStandAloneCrc && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PostRegionOperationsSet2.Single(x => x is EmmcStandAloneCrc && x.Enabled == true)));

                if (PostRegionOperationsSet2.Any(x => x is EmmcPowerDownNotification && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PostRegionOperationsSet2.Single(x => x is EmmcPowerDownNotification && x.Enabled == true)));
                else
                    throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcPowerDownNotification operation in Queue.", Parameters.DutId));

                if (PostRegionOperationsSet2.Any(x => x is EmmcReadFinalEcsd && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PostRegionOperationsSet2.Single(x => x is EmmcReadFinalEcsd && x.Enabled == true)));
                else
                    throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcReadFinalEcsd operation in Queue.", Parameters.DutId));
            }
            else if (type == ExecutionFlowType.RegionRead)
            {
                // The read flow uses the same init, ECSD and ID steps as the program flow. It has
                // no key-and-certificate step and no erase, and it then queues Set 2 and the
                // region read.
                if (PreRegionOperations.Any(x => x is EmmcInitCardOperation && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcInitCardOperation && x.Enabled == true)));
                else
                    throw new ViperException(ErrorCodes.NotFound, string.Format("DUT{0}: Failed adding EmmcInitCardOperation operation in Queue.", Parameters.DutId));

                if (PreRegionOperations.Any(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true)));

                if (PreRegionOperations.Any(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true))
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, PreRegionOperations.Single(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true)));

                // Every Set #2 operation is queued, so that a load from master takes the settings over.
                foreach (IRun op in PreRegionOperationsSet2)
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegionRun, op));

                // A read with no enabled regions is refused with IllegalSyntax. In the program
                // flow, the same case only leaves out the region entries.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    DriverOperations.Enqueue(new DriverOperation(DriverOperationType.ReadRegions, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.IllegalSyntax, string.Format("DUT{0}: Failed adding Read operation in Queue.", Parameters.DutId));
                }

            }
            // Any flow type other than Program and RegionRead returns an empty queue.
            return DriverOperations;
        }

        /// <summary>
        /// Returns true when at least one error was added. Each check only ever sets hasErrors to
        /// true, so every check runs and all messages are collected in one pass.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool hasErrors = OverallValidate(ref errors);
            // This class accepts only eMMC 5.10. The constructor sets that version, so this error
            // appears only if EmmcVersion was changed afterwards.
            if (EmmcVersion != eMMC.eMMCVersionType.eMMCVersion_510)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.AlgoValidationVerificationEmmc510Only, string.Format("This Algo supports only version eMMC 5.10 ")));
                hasErrors = true;
            }

            // sumBytesInUserDataArea sums the sub-range byte lengths and totalMemoryBytes sums the whole
            // range lengths, both for region 0 (User) only.
            var sumBytesInUserDataArea = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var totalMemoryBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
            // Converts the user-area image bytes to whole pages by integer division. For example,
            // 1,050,000 bytes with a PageSize of 512 give 2050 pages, and the remainder of 400
            // bytes is dropped.
            DataSizeInImages = sumBytesInUserDataArea / PageSize;

            // DataSizeInImages must be computed before this call, which passes it on to the Set 2
            // operations.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                hasErrors = true;
            }


            // Validates all four operation lists. A true return means errors were added.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                hasErrors = true;
            }

            // Check total data against Pre-Loading max size
            //
            if (MaxPreLoadDataSizeCheck(ref errors, sumBytesInUserDataArea, totalMemoryBytes, Parameters))
            {
                hasErrors = true;
            }
            return hasErrors;
        }

        /// <summary>
        /// Sends custom string commands to the Algo.  
        /// Recognized commands are
        /// algo_read - sets up the algo for a device read operation
        /// algo_lfm - sets up the algo for a 'Load from Master' device read operation
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public override string Put(string cmd)
        {
            // Prepares the operations for one of two read modes. The two ifs are independent. Any
            // other command leaves Parameters unchanged and returns "unknown command".
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);
            var description = "unknown command";

            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // Both commands clear the job type. They differ only in LoadType, which is SD card
                // for a normal read and Load_From_Master for the other.
                Parameters.JobType = EcsdJobOperation.UnknownOperation;
                Parameters.LoadType = LoadOperationFlag.SD_Card;
                description = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation.UnknownOperation;
                Parameters.LoadType = LoadOperationFlag.Load_From_Master;
                description = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return description;
        }

        /// <summary>
        /// Gathers the device's identity data into a versioned JSON object. A section that does not
        /// apply stays null and is written as a JSON null.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            Dictionary<string, string> generalDevInfo = null;
            Dictionary<string, string> securityDevInfo = null;

            // Without a CID the general section stays null.
            if (Parameters.Cid != null)
            {
                // General Device info
                generalDevInfo = new Dictionary<string, string>();
                byte[] temp = new byte[16];
                // Cid must hold at least 16 bytes or BlockCopy throws. The bytes are reversed
                // before conversion, so the last CID byte comes first in the string.
                Buffer.BlockCopy(Parameters.Cid, 0, temp, 0, 16); // CID reg content length
                Array.Reverse(temp, 0, 16);
                generalDevInfo.Add("UniqueId", EmmcAlgoTorsafenHelper.ConvertByteToString(temp).Trim());
             }

            // Security related conent
            if(this.IsSecurityProgrammingEnabled())
            {
                // Security related device info
                securityDevInfo = new Dictionary<string, string>();
                // Reads fixed fields from the security block as ASCII: 17 bytes at offset 512 for
                // the MAC string, and, below, 35 bytes at offset 256 for the certificate id.
                byte[] temp = new byte[17];
                Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 512, temp, 0, 17); // 17 length starting SecBlock offset 512: Data line split code: "    17    |"
                securityDevInfo.Add("EthernetMacAddress", Encoding.ASCII.GetString(temp));
                if (EmmcAlgoTorsafenData.ProvisionDevCert == true)
                {
                    byte[] tempUniqueId = new byte[35]; // 35 length starting SecBlock offset 256: Data line split code: "    35    |"
                    Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 256, tempUniqueId, 0, 35);
                    securityDevInfo.Add("UniqueCertificateId", Encoding.ASCII.GetString(tempUniqueId));

                    // The certificate starts at offset 4096 and is DeviceCertificateLen bytes
                    // long. 4096 plus that length must stay inside SecurityBlock, or BlockCopy
                    // throws.
                    byte[] tempDevCert = new byte[EmmcAlgoTorsafenData.DeviceCertificateLen];
                    Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 4096, tempDevCert, 0, EmmcAlgoTorsafenData.DeviceCertificateLen);                            
                    securityDevInfo.Add("DeviceCertificate", EmmcAlgoTorsafenHelper.ConvertByteToString(tempDevCert).Trim());
                }
                if(EmmcAlgoTorsafenData.ProvisionPubKeysBlob == true)
                {
                    // Spaces are removed from the stored checksum text before it is reported.
                    securityDevInfo.Add("MD5PubKeyBlob", this.EmmcAlgoTorsafenData.PublicKeysBlobChecksum.Replace(" ", string.Empty).Trim());
                }
            }

            // Sending eMMC read-data via JSON
            object DeviceInfo = new
            {
                Version = 2,
                GeneralInfo = generalDevInfo,
                SecInfo = securityDevInfo
            };

            // Version 2 marks the layout of this JSON object for whoever reads it.
            return JsonConvert.SerializeObject(DeviceInfo);
        }

        #endregion //"eMMC"

        #region IDriverUseCaseDefinitions
        /// <summary>
        /// Template for accessing predefined CKM values 
        /// Note: Most of the CKM values are not listed in the switch statement, however they can still be accessed 
        /// if they are required. Refer to CKM Enum in CDKA6 sdk.  
        /// The use of these use cases can be for any algorithm specific functionality. 
        /// Refer to the specific's algorithm's documentation. 
        /// The use of below USE cases is an example of how to use the IDriverUseCaseDefinitions. 
        /// This member function is called from the TBS Application
        /// as this is an implementation of an interface (IDriverUseCaseDefinitions)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object GetUseCaseMechanism(string key)
        {
            // Looks a mechanism up by name. Unknown keys give null instead of an exception. Init
            // must have run first, because the table is created there.
            IMechanism m;

            if (!TorsafenMechanisms.TryGetValue(key, out m))
            {
                return null;
            }
            return m;
        }

        /// <summary>
        /// Template for accessing predefined CKA values 
        /// The use of these CKAs can be for any algorithm specific functionality. 
        /// Refer to the specific's algorithm's documentation. 
        /// The use of below attributes is an example of how to use the IDriverUseCaseDefinitions. 
        /// This member function is called from the TBS Application
        /// as this is an implementation of an interface (IDriverUseCaseDefinitions)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object GetUseCaseObjectTemplate(string key)
        {
            List<IObjectAttribute> t;

            // Works the same way as GetUseCaseMechanism, but over the attribute-template table
            // built in Init.
            if (!TorsafenAttributes.TryGetValue(key, out t))
            {
                return null;
            }
            return t;
        }
        #endregion IDriverUseCaseDefinitions

        #region IDriverGetSerialData

        /// <summary>
        /// See interface definition for a description.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="parameter"></param>
        /// <param name="description"></param>
        public byte[] GetSerialData(long offset, long size, string parameter, out string description)
        {
            // offset and size are not used. The matching array is returned whole, and it is the
            // same instance held in EmmcAlgoTorsafenData.
            byte[] serialData;

            switch (parameter)
            {
                case "SecurityBlock":
                    {
                        description = "SecurityBlock";
                        serialData = EmmcAlgoTorsafenData.SecurityBlock;
                        break;
                    }
                case "PublicKeysBlob":
                    {
                        description = "PublicKeysBlob";
                        serialData = EmmcAlgoTorsafenData.PublicKeysBlob;
                        break;
                    }
                default:
                    {
                        // An unknown parameter gives an empty array and a description saying that
                        // nothing was sent.
                        description = "Parameter not sent";
                        serialData = new byte[0];
                        break;
                    }
            }
            return serialData;
        }

        /// <summary>
        /// See IDriverGetSerialData for details.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool ValidateSerialDataRange(long offset, long size, string parameter, ref Collection<DriverValidationError> errors)
        {
            // Returns true when a range does not match the fixed layout. Every message uses error
            // code 32.
            bool hasErrors = false;

            switch (parameter)
            {
                case "SecurityBlock":
                    {
                        // Not suitable for validation: The size and offset is predefined by the block and not the user.
                        if (offset != 0)
                        {
                            // The security block must cover exactly bytes 0 to 12287, so both its
                            // offset and its size are fixed.
                            errors.Add(new DriverValidationError(32, string.Format("Invalid offset ({0}) for SecurityBlock. SecurityBlock offset shall be 0x0.", offset)));
                            hasErrors = true;
                        }
                        if(12288 != size)
                        {
                            errors.Add(new DriverValidationError(32, string.Format("Invalid length ({0}) for SecurityBlock. SecurityBlock size shall be {1}.", size, 12288)));
                            hasErrors = true;
                        }
                        break;
                    }
                case "PublicKeysBlob":
                    {
                        // The public-key blob must start directly after the 12288-byte security
                        // block. The X4 format prints that offset as 0x3000.
                        if(12288 != offset)
                        {
                            errors.Add(new DriverValidationError(32, string.Format("Invalid offset ({0}) for PublicKeysBlob. PublicKeysBlob offset shall be 0x{1:X4}.", offset, 12288)));
                            hasErrors = true;
                        }
                        // Any whole number of 4096-byte blocks passes, including a size of 0. For
                        // example, 8192 passes, while 5000 fails because 5000 % 4096 = 904.
                        if(size % 4096 != 0x0)
                        {
                            errors.Add(new DriverValidationError(32, string.Format("Invalid length ({0}) for PublicKeysBlob. PublicKeysBlob size shall be exact multiple of {1}.", size, 4096)));
                            hasErrors = true;
                        }
                        break;
                    }
                default:
                    {
                        // Parameters not named here are never rejected.
                        hasErrors = false;
                        break;
                    }
            }
            return hasErrors;
        }
        #endregion

    }
}
