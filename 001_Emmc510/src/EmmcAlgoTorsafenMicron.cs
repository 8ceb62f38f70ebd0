/*
 * Describes one eMMC 5.1 device to the programmer framework and adds a step that provisions keys
 * and a certificate. The constructor fixes the device constants. Init turns them into one shared
 * EmmcParameters object, seven memory regions and several operation lists. ConstructOperationQueue
 * takes the enabled operations from those lists in a fixed order, for either a program-verify job
 * or a read job. Validate sums image sizes per region before the operations are checked, and the
 * serial-data and device-info members read SecurityBlock and PublicKeysBlob from the shared
 * EmmcAlgoTorsafenData. Init must run before queue building, validation or the use-case getters,
 * because it fills the lists and dictionaries they read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using eMMC510;
using eMMC510.Nornetra;
using eMMC510.Torsafen;
using Emmc500;
using Emmc510;
using Net.Pkcs11Interop.HighLevelAPI;
using ViperExceptions;

namespace Emmc510
{
    /// <summary>
    /// Driver for one Micron 8 GB eMMC 5.1 part with Torsafen key and certificate provisioning. It
    /// builds the memory regions, the fixed operation order and the serial-data checks for the
    /// SecurityBlock and PublicKeysBlob.
    /// </summary>
    public class EmmcAlgoTorsafenMicron : EmmcAlgo510MicronNoPreCheck, IDriverUseCaseDefinitions, IDriverGetSerialData, IDriverOperationQueue
    {
        /// <summary>
        /// PKCS#11 mechanism objects keyed by mechanism name, filled at the end of Init and looked
        /// up through GetUseCaseMechanism. XmlIgnore keeps the dictionary out of XML serialization,
        /// so it is null again after deserialization until Init runs.
        /// </summary>
        [XmlIgnore] public Dictionary<string, IMechanism> TorsafenMechanisms;
        /// <summary>
        /// Attribute templates keyed by template name, filled in Init and returned by
        /// GetUseCaseObjectTemplate. Each template passes the same curve OID. Like the mechanisms,
        /// it is left out of XML serialization.
        /// </summary>
        [XmlIgnore] public Dictionary<string, List<IObjectAttribute>> TorsafenAttributes;
        /// <summary>
        /// State shared between the driver and the keys-and-certificate operation. Init passes this
        /// one instance to EmmcAlgoTorsafenKeysAndCert, and CollectDeviceInfo and GetSerialData
        /// later read SecurityBlock, PublicKeysBlob and the certificate fields from it. It is a
        /// public read/write property, so XmlSerializer includes it.
        /// </summary>
        public EmmcAlgoTorsafenData EmmcAlgoTorsafenData { get; set; }
        public EmmcAlgoTorsafenMicron()
            : base()
        {
            this.JobProcessEnum = JobProgVerifyProcessSentrix.SentriXProgrammingVerify;
            this.FamilyFlag = DriverFamilyFlag.eMMC510;
            this.ReleaseStatus = DriverReleaseStatus.Production;
            this.AlgoTypeVersion = 1;
            this.Version = 0;

            // AlgoFlavor, Version, AlgoTypeVersion and DeviceId are all inputs to
            // CalculateDriverId further down. Changing any of them changes DriverId.
            this.AlgoFlavor = 3;
            this.Name = "Torsafen TurboBoost 5.10 eMMC support";
            this.EmmcVersion = eMMCVersionType.eMMC51;
            this.Keywords = "Torsafen eMMC 5.10, FBGA-Code: AA123";
            this.DeviceId = 22057;
            this.MemorySize = "8GByte";
            this.Manufacturer = AlgoFoundation.ManufacturerList.Micron;
            this.DeviceMenuName = "MTFC8GAMALBH-IT";
            this.DevicePackage = "TFBGA153";
            this.AdapterListString = "110008,210008,310008";

            // MinimumProgrammingPageSize is handed to every memory region that Init creates.
            this.MinimumProgrammingPageSize = 0x40000;
            // The two pre-load limits have separate uses. MicronMaxPreLoadingDataSize goes into
            // EmmcParameters.MaxPreLoadSize in Init, while MaxPreLoadingDataSize only drives the
            // footnote text below.
            MicronMaxPreLoadingDataSize = 0x5D3310;
            this.MaxPreLoadingDataSize = 0x0E90000;
            this.PsaSupportEnabled = false;

            // The page counts become the region sizes in Init and also go into EmmcParameters. The
            // four general user partitions are each created with NumUserPages as their maximum
            // size.
            this.NumUserPages = 0x0E90000;
            this.NumBoot1Pages = 0xFC00;
            this.NumBoot2Pages = 0xFC00;

            this.EnhanceUserAreaMaxSize = 457;
            this.HighCapWriteProtGroupeSize = 16; // 8 MB
            this.HighCapEraseUnitSize = 1; //512kB
            this.ChipId = new byte[] { 0x13, 0x00, 0x53, 0x30, 0x4A, 0x33, 0x35, 0x41 };
            this.EraseMethod = EmmcEraseMethod.Trim;
            this.IoVoltage = SdPhy.SdVoltage.Voltage_18;
            this.PartNamesString = "MTFC8GAMALBH-IT";
            RefreshSupportEnabled = SfRefreshSelection.RefreshOtp;
            SkipClockPin = true;
            IncludeAllPartitionsInPsaSize = true;
            WriteReliabilitySettingDefaultValue = 0x1F;

            // Created here so that the data object exists before Init calls its Init and hands it
            // to the keys-and-certificate operation.
            EmmcAlgoTorsafenData = new EmmcAlgoTorsafenData();

            // Computed after all four inputs are set above. Moving this line earlier would compute
            // the id from values that have not been set yet.
            this.DriverId = CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);
            this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, " +
                                 "Boot Configuration, Reset Pin Configuration, Background Debug Operation, " +
                                 "FW Config, PowerDown Notification, Refresh Feature";

            // With the values above, MaxPreLoadingDataSize and NumUserPages are both 0x0E90000, so
            // this branch is taken and the footnote carries no percentage. The else branch works
            // in integer arithmetic: for example, half the user pages would give 50 percent.
            if (this.MaxPreLoadingDataSize == 0 || this.MaxPreLoadingDataSize == this.NumUserPages)
            {
                this.FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                this.FootNotes = "Enable Erase for re-programming to get best device performance. " +
                                 "Max Pre-Load-Data Size: ~" + (this.MaxPreLoadingDataSize * 100 / this.NumUserPages) +
                                 "% - " + (this.MaxPreLoadingDataSize * this.PageSize / 0x100000) + " MByte.";
            }

            // Appended to whichever footnote the branch above produced.
            this.FootNotes += "Boot Partition Size can be increased up to 128MByte in 512kByte increments.";

            // SkipClockPin is set to true earlier in this constructor, so here the filter always
            // lists the command and eight data pins without the clock.
            if (SkipClockPin)
            {
                this.PinResourceFilter = new string[] {"CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7"};
            }
        }

        /// <summary>
        /// Builds everything the queue builder and validation read. The order matters: Parameters
        /// first, then the Torsafen data, then the regions, then the operations, which each take
        /// Parameters. The PKCS#11 dictionaries come last. Each call appends to MemoryRegions and
        /// the operation lists.
        /// </summary>
        public override void Init()
        {
            // Sets up the shared ECSD object before it is passed to the operations created below.
            EmmcEcsd.Init();

            this.AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            this.PartNames = CreatePartNamesListFromPartNamesString(this.PartNamesString);

            if (DoubleSpeedLicense)
            {
                SdPhy.SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdPhy.SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }

            // ClockSpeed must be chosen before the parameter object below copies it. Without a
            // TurboBoost license, the default high speed is used.
            this.ClockSpeed = DoubleSpeedLicense ? SdPhy.SdClock.SpeedHigh : SdPhy.SdClock.SpeedHighDefault;

            // This single EmmcParameters instance is passed to every operation created below, so
            // they all see the same settings and DutId. MaxPreLoadSize takes the Micron-specific
            // limit, not MaxPreLoadingDataSize.
            this.Parameters = new EmmcParameters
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
                IsHsType = this.IsHsType,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                NumUserPages = this.NumUserPages,
                NumBoot1Pages = this.NumBoot1Pages,
                NumBoot2Pages = this.NumBoot2Pages,
                EraseTimeoutMs = EraseTimeoutMs,
                DutId = DutId,
                JobType = this.EcsdJobOperation,
                EmmcVersion = this.EmmcVersion,
                EmmcMemoryType = this.EmmcNandMemType,
                WriteReliabilitySettingDefaultValue = this.WriteReliabilitySettingDefaultValue,
                EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = this.HighCapEraseUnitSize,
                MaxPreLoadSize = this.MicronMaxPreLoadingDataSize,
                InterfaceDriveStrength = this.InterfaceDriveStrength,
                BaseAlgoRef = this,
            };

            // The Torsafen data is set up before the keys-and-certificate operation that receives
            // it is created.
            EmmcAlgoTorsafenData.Init(this);

            // Every region starts at address 0, uses the same page size, blank state and minimum
            // programming size, and is created with false as its last argument.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false);

            // The order of these Add calls matches the region indexes 0 to 6 that Validate sums
            // separately, from User through General User Partition 4.
            MemoryRegions.Add(User);
            MemoryRegions.Add(Boot1);
            MemoryRegions.Add(Boot2);
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            this.PowerUp = new EmmcPowerUpOperation(SdApi, this.Parameters);
            this.PowerDown = new EmmcPowerDownOperation(SdApi, this.Parameters);

            // EmmcInitCardOperation must stay at index 0. Both the erase operation and the
            // partition/boot-config operation receive PreRegionOperations[0] as their init step.
            this.PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, this.Parameters, EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, this.Parameters, EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, this.Parameters, EmmcEcsd));
            // Uses the EmmcAlgoTorsafenData that was initialised above. The queue builder only
            // enqueues this operation when security programming is enabled.
            this.PreRegionOperations.Add(new EmmcAlgoTorsafenKeysAndCert(SdApi, this.Parameters, EmmcEcsd, EmmcAlgoTorsafenData));

            // The erase operation gets the power-down, power-up and init-card operations, so it
            // can cycle and re-initialise the card as part of its work.
            this.EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, this.Parameters, EmmcEcsd, this.EraseMethod, this.PowerDown, this.PowerUp,
                this.PreRegionOperations[0]);

            this.PreRegionOperationsSet2.Add(new EmmcAlgoMicronPartitionBootConfigSkipPreCheck(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));

            this.PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            // RefreshSupportEnabled is RefreshOtp from the constructor, so the refresh setup is
            // added here. The queue builder checks the same condition again.
            if (RefreshSupportEnabled == SfRefreshSelection.RefreshOtp)
            {
                this.PreRegionOperationsSet2.Add(new EmmcAlgoMicronRefreshSetup(SdApi, Parameters, EmmcEcsd));
            }
            this.PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            // PsaSupportEnabled is false in the constructor, so neither PSA operation is created.
            // The matching checks in the queue builder then find nothing to enqueue.
            if (this.PsaSupportEnabled)
            {
                this.PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd));
            }
            this.PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            
            
            
            // Each region gets exactly one write, one read and one verify operation. The queue
            // only names the region indexes and the operation type, not these objects.
            User.Operations.Add(new EmmcWriteOperation(this.SdApi, this.Parameters, 0));
            User.Operations.Add(new EmmcReadOperation(SdApi, this.Parameters));
            User.Operations.Add(new eMMC.EmmcVerifyOperation(SdApi, this.Parameters));

            Boot1.Operations.Add(new EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
            Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, this.Parameters));
            Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, this.Parameters));

            Boot2.Operations.Add(new EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
            Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, this.Parameters));
            Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, this.Parameters));

            GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, this.Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, this.Parameters));

            GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, this.Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, this.Parameters));

            GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

            GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

            if (this.PsaSupportEnabled)
            {
                this.PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd));
            }

            // These three operations run after the region operations in a program-verify job, in
            // the order CRC, power-down notification, final ECSD read.
            this.PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            this.PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            this.PostRegionOperationsSet2.Add(new eMMC.EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));


            // Names the two PKCS#11 mechanisms the use-case getters can return: ECDSA key-pair
            // generation and ECDSA with SHA-256 signing.
            TorsafenMechanisms = new Dictionary<string, IMechanism>()
            {
                {"CKM_ECDSA_KEY_PAIR_GEN", AlgoUseCaseMech.GetMechanismObject(Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_KEY_PAIR_GEN)},
                {"CKM_ECDSA_SHA256", AlgoUseCaseMech.GetMechanismObject(Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_SHA256)}
            };
            // All three templates use the same named-curve OID. The private-key template also
            // passes true as an extra flag to its helper.
            TorsafenAttributes = new Dictionary<string, List<IObjectAttribute>>()
            {
                {"ECC_PRIVATE_SIGNING_KEY_TEMPLATE", AlgoUseCaseAttr.GetEccSigningKeyAttributes("1.2.840.10045.3.1.7")},  // secp256r1
                {"ECDSA_PUBLIC_KEY_TEMPLATE", AlgoUseCaseAttr.GetPublicKeyAttributes("1.2.840.10045.3.1.7")},
                {"ECDSA_PRIVATE_KEY_TEMPLATE", AlgoUseCaseAttr.GetPrivateKeyAttributes("1.2.840.10045.3.1.7", true)}
            };
        }

        /// <summary>
        /// Builds the job's steps as a FIFO queue, taking each operation type from the lists filled
        /// by Init. The required steps throw ViperException with InvalidParameters when missing or
        /// disabled, and the rest are skipped quietly. Enumerable.Single throws if two enabled
        /// operations of one type are present, so each type may be listed only once. Any flow type
        /// other than ProgramVerify and Read returns an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            // Both job enums are converted to int. The program/verify value is tested bit by bit
            // further down, while the erase value is compared as a whole.
            int procProgVerifyBitMask = Convert.ToInt32(JobProcessEnum);
            int procChipErsBitMask = Convert.ToInt32(JobBceProcessEnum);

            if (type == ExecutionFlowType.ProgramVerify)   // Write mode
            {

                // Card initialisation is mandatory. Without an enabled EmmcInitCardOperation, the
                // method throws before anything else is queued.
                if (this.PreRegionOperations.Any(x => x is EmmcInitCardOperation && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcInitCardOperation && x.Enabled == true))));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcInitCardOperation operation in Queue.");
                }

                if (this.PreRegionOperations.Any(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcAlgo500ReadEcsd && x.Enabled == true))));
                }
                if (this.PreRegionOperations.Any(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcAlgo500IdCheckOperation && x.Enabled == true))));
                }

                // Inside a security-enabled job, the keys-and-certificate step is mandatory and
                // runs after the ID check and before any erase.
                if (IsSecurityProgrammingEnabled())
                {
                    if (this.PreRegionOperations.Any(x => x is EmmcAlgoTorsafenKeysAndCert && x.Enabled == true))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcAlgoTorsafenKeysAndCert && x.Enabled == true))));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcAlgoTorsafenKeysAndCert operation in Queue.");
                    }
                }

                // The erase runs only when the whole value equals ProcEraseEn; an extra bit set
                // alongside it makes the comparison fail. If erase is requested but EraseOperation
                // is null or disabled, the method throws instead of silently skipping it.
                if (procChipErsBitMask == Convert.ToInt32(JobBceProcessBitMask.ProcEraseEn))
                {
                    if (EraseOperation != null && EraseOperation.Enabled)
                    {
                        // Perform erase operation if desired
                        queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EraseOperation in Queue.");
                    }
                }

                // The Set #2 configuration steps are queued in a fixed order, partition/boot
                // config first and power-down notification setup last. Apart from that last one,
                // which throws when missing, a disabled or absent step is simply skipped.
                if (this.PreRegionOperationsSet2.Any(x => x is EmmcAlgoMicronPartitionBootConfigSkipPreCheck && x.Enabled==true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcAlgoMicronPartitionBootConfigSkipPreCheck && x.Enabled == true))));
                }

                if (this.PreRegionOperationsSet2.Any(x => x is EmmcEcsd162ResetPinConfig && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcEcsd162ResetPinConfig && x.Enabled == true))));
                }
                if (this.PreRegionOperationsSet2.Any(x => x is EmmcEcsd163BkopsEnable && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcEcsd163BkopsEnable && x.Enabled == true))));
                }
                if (this.PreRegionOperationsSet2.Any(x => x is EmmcEcsd167WriteRelSetting && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcEcsd167WriteRelSetting && x.Enabled == true))));
                }

                if (this.PreRegionOperationsSet2.Any(x => x is EmmcEcsd169FwConfig && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcEcsd169FwConfig && x.Enabled == true))));
                }
                if (this.PreRegionOperationsSet2.Any(x => x is EmmcEcsd177_178_179BootConfig && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcEcsd177_178_179BootConfig && x.Enabled == true))));
                }

                if (this.RefreshSupportEnabled == SfRefreshSelection.RefreshOtp)
                {
                    if (this.PreRegionOperationsSet2.Any(x => x is EmmcAlgoMicronRefreshSetup && x.Enabled == true))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcAlgoMicronRefreshSetup && x.Enabled == true))));
                    }
                }

                if (this.PreRegionOperationsSet2.Any(x => x is EmmcCheckImagesSizes && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcCheckImagesSizes && x.Enabled == true))));
                }
                if (this.PsaSupportEnabled)
                {
                    if (this.PreRegionOperationsSet2.Any(x => x is EmmcAlgo500ProductStateAwarenessOperation && x.Enabled == true))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => x is EmmcAlgo500ProductStateAwarenessOperation && x.Enabled == true)));
                    }
                }

                if (this.PreRegionOperationsSet2.Any(x => x is EmmcPowerDownNotificationSetup && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperationsSet2.Single(x => (x is EmmcPowerDownNotificationSetup && x.Enabled == true))));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcPowerDownNotificationSetup operation in Queue.");
                }

                // A null or empty region array queues neither write nor verify, and the
                // post-region steps still follow. For example, an enum value of 2 has bit 0 clear
                // and queues Write then Verify, while 3 queues Verify only.
                if (enabledRegions is {Length: > 0})
                {
                    // Write is queued only for a job that programs (bit 0 of the job enum set means
                    // verify only); verify follows on the same regions.
                    if ((procProgVerifyBitMask & 1) == 0)
                        queue.Enqueue(new DriverOperation(DriverOperationType.Write, null, enabledRegions));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }

                if (this.PsaSupportEnabled)
                {
                    if (this.PostRegionOperations.Any(x => x is EmmcAlgo500PostProductStateAwarenessOperation && x.Enabled == true))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PostRegionOperations.Single(x => (x is EmmcAlgo500PostProductStateAwarenessOperation && x.Enabled == true))));
                    }
                }

                // The CRC step is optional. The power-down notification and the final ECSD read
                // are both required and throw when absent or disabled.
                if (this.PostRegionOperationsSet2.Any(x => x is EmmcStandAloneCrc && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PostRegionOperationsSet2.Single(x => (x is EmmcStandAloneCrc && x.Enabled == true))));
                }
                if (this.PostRegionOperationsSet2.Any(x => x is EmmcPowerDownNotification && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PostRegionOperationsSet2.Single(x => (x is EmmcPowerDownNotification && x.Enabled == true))));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcPowerDownNotification operation in Queue.");
                }
                if (this.PostRegionOperationsSet2.Any(x => x is EmmcReadFinalEcsd && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PostRegionOperationsSet2.Single(x => (x is EmmcReadFinalEcsd && x.Enabled == true))));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcReadFinalEcsd operation in Queue.");
                }
            }
            else if (type == ExecutionFlowType.Read)    // Read mode
            {
                // A read job runs the same three identification steps as a program job, but it
                // never queues keys-and-certificate, erase or any post-region operation.
                if (this.PreRegionOperations.Any(x => x is EmmcInitCardOperation && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcInitCardOperation && x.Enabled == true))));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidParameters, $"DUT{Parameters.DutId}: Failed adding EmmcInitCardOperation operation in Queue.");
                }
                if (this.PreRegionOperations.Any(x => x is EmmcAlgo500ReadEcsd && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcAlgo500ReadEcsd && x.Enabled == true))));
                }
                if (this.PreRegionOperations.Any(x => x is EmmcAlgo500IdCheckOperation && x.Enabled == true))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations.Single(x => (x is EmmcAlgo500IdCheckOperation && x.Enabled == true))));
                }
                // Every Set #2 operation is queued, so that a load from master takes the settings over.
                foreach (IRun op in this.PreRegionOperationsSet2)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, op));
                // A read job has to name at least one region. A null or empty array throws with
                // InvalidArguments, unlike the program flow, which just skips the region steps.
                if (enabledRegions is {Length: > 0})
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidArguments, $"DUT{Parameters.DutId}: Failed adding Read operation in Queue.");
                }
            }

            return queue;
        }

        /// <summary>
        /// Returns true when any check reports a problem; each helper can only move rv to true,
        /// never back to false. The image sizes are stored and summed first, because the Set #2
        /// operations receive the page count before the operations are validated.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool rv = base.OverallValidate(ref errors);

            // The byte total of every region is the sum of the ByteLength of all sub-ranges in
            // each memory range with that region index.
            StoreCurrentImageSizes(this.MemoryRanges, this.PageSize);

            Int64 totalUserImageSize = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 0)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalBoot1Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 1)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalBoot2Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 2)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalGeneralUser1Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 3)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalGeneralUser2Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 4)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalGeneralUser3Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 5)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            Int64 totalGeneralUser4Size = MemoryRanges
                .Where(range => range.MemoryRegionIndex == 6)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            // IncludeAllPartitionsInPsaSize is set to true in the constructor, so all seven
            // regions count toward DataSizeInImages. When it is false, only the user area counts.
            if (this.IncludeAllPartitionsInPsaSize)
            {
                totalUserImageSize += totalBoot1Size + totalBoot2Size + totalGeneralUser1Size +
                    totalGeneralUser2Size + totalGeneralUser3Size + totalGeneralUser4Size;
            }

            // Integer division rounds down. For example, 1000 bytes with a 512-byte page would
            // give 1 page.
            this.DataSizeInImages = totalUserImageSize/this.PageSize;
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, this.PreRegionOperationsSet2))
            {
                rv = true;
            }
            if (this.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2))
            {
                rv = true;
            }

            return rv;
        }

        /// <summary>
        /// Builds a JSON object with Family set to 2 plus two dictionaries. Either dictionary stays
        /// null, and is serialized as null by Json.NET's default settings, when there is no CID or
        /// security programming is off. SecurityBlock must already hold the provisioned data, since
        /// fixed offsets are copied out of it.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            Dictionary<string, string> dicLot = null;
            Dictionary<String, String> dicExt = null;
            if (this.Parameters.Cid != null)
            {
                dicLot = new Dictionary<string, string>();
                var uniqueIdBytes = new byte[16];
                // Copies the first 16 CID bytes and reverses them before converting to text, so
                // the byte order of UniqueId is the reverse of the Cid array's.
                Buffer.BlockCopy(this.Parameters.Cid, 0, uniqueIdBytes, 0, 16);
                Array.Reverse(uniqueIdBytes, 0, 16);
                dicLot.Add("UniqueId", EmmcAlgoTorsafenHelper.ConvertByteToString(uniqueIdBytes).Trim());
            }

            if (IsSecurityProgrammingEnabled())
            {
                dicExt = new Dictionary<string, string>();

                var macAddressBytes = new byte[17];
                // The MAC address is 17 ASCII bytes starting at offset 512 of SecurityBlock. The
                // certificate id is 35 bytes at 256, and the certificate starts at 4096, all
                // inside the 0x3000 bytes that ValidateSerialDataRange requires.
                Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 512, macAddressBytes, 0, 17);
                dicExt.Add("EthernetMacAddress", System.Text.Encoding.ASCII.GetString(macAddressBytes));

                if (EmmcAlgoTorsafenData.ProvisionDevCert)
                {
                    var certificateIdBytes = new byte[35];
                    Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 256, certificateIdBytes, 0, 35);
                    dicExt.Add("UniqueCertificateId", System.Text.Encoding.ASCII.GetString(certificateIdBytes));

                    // The certificate length comes from the Torsafen data, so it must not reach
                    // past the end of SecurityBlock.
                    var deviceCertBytes = new byte[EmmcAlgoTorsafenData.DeviceCertificateLen];
                    Buffer.BlockCopy(EmmcAlgoTorsafenData.SecurityBlock, 4096, deviceCertBytes, 0, EmmcAlgoTorsafenData.DeviceCertificateLen);
                    dicExt.Add("DeviceCertificate", EmmcAlgoTorsafenHelper.ConvertByteToString(deviceCertBytes).Trim());
                }
                if (EmmcAlgoTorsafenData.ProvisionPubKeysBlob)
                {
                    // Spaces are stripped from the checksum text before it is stored, so the value
                    // has no separators.
                    dicExt.Add("MD5PubKeyBlob", EmmcAlgoTorsafenData.PublicKeysBlobChecksum.Replace(" ", string.Empty).Trim());
                }
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { Family = 2, dicLot, dicExt });
        }

        /// <summary>
        /// Returns null for an unknown key rather than throwing. Before Init fills the dictionary,
        /// TryGetValue is called on a null field and throws NullReferenceException.
        /// </summary>
        public object GetUseCaseMechanism(string key)
        {
            if (!TorsafenMechanisms.TryGetValue(key, out var value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Works like GetUseCaseMechanism but looks in the attribute templates: an unknown key
        /// gives null, and Init must have run first.
        /// </summary>
        public object GetUseCaseObjectTemplate(string key)
        {
            if (!TorsafenAttributes.TryGetValue(key, out var value))
            {
                return null;
            }
            return value;
        }

        #region Driver API commands
        // GET commands
        public byte[] GetSerialData(long offset, long size, string parameter, out string description)
        {
            // Returns the whole stored array for a known parameter; offset and size are not used
            // here. An unknown parameter yields an empty array and the description "Parameter not
            // sent".
            switch (parameter)
            {
                case "SecurityBlock":
                    description = "SecurityBlock";
                    return EmmcAlgoTorsafenData.SecurityBlock;
                case "PublicKeysBlob":
                    description = "PublicKeysBlob";
                    return EmmcAlgoTorsafenData.PublicKeysBlob;
                default:
                    description = "Parameter not sent";
                    return new byte[0];
            }
        }



        // VALIDATE commands
        public bool ValidateSerialDataRange(long offset, long size, string parameter, ref Collection<DriverValidationError> errors)
        {
            // True means at least one error was added. Both checks for a parameter run, so one
            // call can add two errors, and an unknown parameter returns false with no error.
            bool retVal = false;
            switch (parameter)
            {
                case "SecurityBlock":
                    {
                        // SecurityBlock must start at 0 and be exactly 0x3000 bytes, which is
                        // 12288, so any other length such as 0x2000 is rejected.
                        if (offset != 0)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                                $"Invalid offset ({offset}) for SecurityBlock. SecurityBlock offset shall be 0x0."));
                            retVal = true;
                        }
                        if (size != 0x3000)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                                $"Invalid length ({size}) for SecurityBlock. SecurityBlock size shall be {0x3000}."));
                            retVal = true;
                        }
                    }
                    break;
                case "PublicKeysBlob":
                    {
                        // PublicKeysBlob must start at 0x3000, directly after SecurityBlock, and
                        // its length must divide evenly by 4096. For example, 8192 passes, 6000
                        // fails, and 0 also passes because 0 % 0x1000 is 0.
                        if (offset != 0x3000)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                                $"Invalid offset ({offset}) for PublicKeysBlob. PublicKeysBlob offset shall be 0x{0x3000:X4}."));
                            retVal = true;
                        }
                        if (size % 0x1000 != 0)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                                $"Invalid length ({size}) for PublicKeysBlob. PublicKeysBlob size shall be exact multiple of {0x1000}."));
                            retVal = true;
                        }
                    }
                    break;
                default:
                    retVal = false;
                    break;
            }
            return retVal;
        }
        #endregion
    }
}
