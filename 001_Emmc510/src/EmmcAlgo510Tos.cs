/*
 * Sets up a programming algorithm for one eMMC 5.10 part. The constructor fixes the device
 * geometry and feature flags. Init turns them into one shared parameter object, the memory
 * regions, and ordered lists of pre-region, per-region and post-region operations, all built
 * around the same Parameters and EmmcEcsd instances. Validate checks a job's memory ranges and
 * derives the page count and start address those operations use. Put switches the shared
 * parameters into a read mode, and CollectDeviceInfo reports register dumps as JSON. Init must run
 * before the other methods, since it creates Parameters, the regions and the PKCS#11 lookup
 * dictionaries they read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Emmc500;
using eMMC510.Toshiba;
using Emmc510;
using Emmc450;
using eMMC510;
using Newtonsoft.Json;
using SdPhy;
using SdFpgaDesign = SdPhy.SdFpgaDesign;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Collections.Generic;

namespace Emmc510
{
    /// <summary>
    /// Builds on EmmcAlgo500Tos. This class fills that base's members, such as Parameters and the
    /// operation lists, and calls its helpers, such as OverallValidate.
    /// </summary>
    public class EmmcAlgo510Tos : EmmcAlgo500Tos , IDriverUseCaseDefinitions
    {
        public EmmcAlgo510Tos()
        {
            Name = "Toshiba TurboBoost 5.10 eMMC support";
            EmmcVersion = eMMCVersionType.Emmc510;
            DoRegisterCheck = false;
            IncludeAllPartitionsInPsaSize = false;
            // Both of these flags are assigned again in the PSA settings further down, and those
            // later true values are the ones that stick.
            PsaManualOnly = false;

            BkOpsDefaultValue = Convert.ToByte(0); // Toshiba devices support "MANUAL_ONLY" in 4.51+, MANUAL_ONLY can be now
            // Copied into Parameters in Init, together with the BkOps default and ResetPsaCmd56.
            WriteReliabilitySettingDefaultValue = 0x1F;
            ResetPsaCmd56 = false;                 // Control variable of TBD behavior change

            Keywords = "eMMC 5.10";
            DeviceId = 0x10640;      // 32bit Hex as code of block capacity (here > full size) (ergo supports DDR modes), Sect.6.11    Rev. 1.2, May 3, 2019
            MemorySize = "32GByte";  // User Data Area size

            Manufacturer = ManufacturerList.Kioxia;                // PSA group <-> Man.ID: 0x90
            DeviceMenuName = "THGAMVG8T13BAU7";
            DevicePackage = "VFBGA153";                 // Product / Package

            AdapterListString = "110008,111008,111008,210008,310008";  // 1-bit, 4-bit, 4-bit DDR and 8-bit

            // Passed to every memory region created in Init as its minimum programming size.
            MinimumProgrammingPageSize = 32768; //BufferSize in Byte, Size of System Memory Buffer allocated for Algo for PageProgramming
            // Equal to NumUserPages, which makes the constructor pick the short footnote below.
            MaxPreLoadingDataSize =  61071360;

            PsaSupportEnabled = true;

            // -----------------------------------
            // Boot and User memory size          32.0 GByte
            NumUserPages = 61071360;  // Pages available in user data area

            NumBoot1Pages = 65280;   //  # [8k-Pages] Boot Partition 1
            NumBoot2Pages = 65280;   //  # [8k-Pages] Boot Partition 2

            EnhanceUserAreaMaxSize = 1243;      // GByte/HighCapEraseUnit/HighCapWriteProtGroupeSize  TBD = Size of Free Space for Controller to enhance, should max be: 31G/ ( 16 * 1 )
            // PG_Size < min( WrProtGroup,  HighCapEraseUnit ) * num_(EU_PG/WG)   min( 16MB, 2).../* 30 BT Log */
            HighCapWriteProtGroupeSize = 16;         //  Size of Data in Buffer when all PGs are programmed (== fill in Buffer PageSize /alt: NumRegionPages/ 16 Blocks)
            HighCapEraseUnitSize = 1;               //  Just for the AUTO. eCSD address evaluation !
            // current devices always use the no_padding option for 16 Block erase pages (as indicated on sheet 7.2.4) (199_Devices Spec eMMC 5.11_2020May29)

            ChipId = new byte[] { 0x11, 0x00, 0x30, 0x33, 0x32, 0x47, 0x31, 0x38 };  // Byte#7 SubVer (2.2)
            // Handed to the full erase operation built in Init.
            EraseMethod = EmmcEraseMethod.EraseUnitV3;
            IoVoltage = SdVoltage.Voltage_1_8;

            PartNamesString = "THGAMVG8T13BAU7";

            // -----------------------------------
            // PSA settings
            IncludeAllPartitionsInPsaSize = true;        // include size of boot and general user partitions
            PsaManualOnly = true;

            // Must come after the DeviceId assignment because the id is derived from it; moving it
            // up would use whatever DeviceId held before.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration and Background Debug Operation, FW Config, PowerDown Notification";
            // Both sizes are 61071360 here, so the short footnote is chosen; the longer text only
            // appears when pre-loading is limited to part of the user area.
            if ( (MaxPreLoadingDataSize == 0) || (MaxPreLoadingDataSize == NumUserPages))
            {
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                // Example: a limit of 30535680 pages against 61071360 user pages gives 50%. The
                // MByte figure multiplies by PageSize and divides by 1048576. The enhanced area
                // value is the product of the three size settings halved, here 1243*16*1/2 = 9944.
                FootNotes = String.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.\nMax. Enhanced User Area: {2} MByte", 
                                                                (MaxPreLoadingDataSize * 100) / NumUserPages,
                                                                (MaxPreLoadingDataSize * PageSize) / (1024 * 1024),
                                                                (EnhanceUserAreaMaxSize * HighCapWriteProtGroupeSize * HighCapEraseUnitSize) /2);
            }

        }

        /// <summary>
        /// When true, Init appends a second card initialization and a register check at the end of
        /// the post-region operations; the constructor sets it to false.
        /// </summary>
        public bool DoRegisterCheck { get; set; }

        /// <summary>
        /// flag to include the size boot and general user parition into PSA image
        /// </summary>
        public bool IncludeAllPartitionsInPsaSize { get; set; }

        /// <summary>
        /// Copied into the parameter object in Init; the constructor sets it to false.
        /// </summary>
        public bool ResetPsaCmd56 { get; set; }

        /// <summary>
        /// Value settings are copied into Parameters once here, so changing a property such as
        /// ClockSpeed after Init does not reach the operations that were built with it.
        /// </summary>
        public override void Init()
        {
            // Initializes the shared eCSD holder before any operation that receives it is
            // constructed.
            EmmcEcsd.Init();
            // -----------------------------------
            // Adapters + Part names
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
            // With the license the high clock is used, without it the low clock; the choice is
            // copied into Parameters just below.
            ClockSpeed = DoubleSpeedLicense ? SdClock.ClockHigh : SdClock.ClockLow;

            // This single parameter object is handed to every operation below, so it has to exist
            // before them; BaseAlgoRef gives operations a reference back to this algorithm.
            Parameters = new EmmcAlgo510TosParameter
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
                EmmcMemoryType = EmmcNandMemType, // casting
                WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,                  //ToshibaModifyHwConfig
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,                                            //ToshibaModifyHwConfig
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = MaxPreLoadingDataSize,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BkOpsDefaultValue = BkOpsDefaultValue,
                BaseAlgoRef = this,
                ResetPsaCmd56 = ResetPsaCmd56,
            };

            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            
            // A boot region exists only when its page count is non-zero; with 65280 pages each,
            // both are created here.
            if(NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            }
            if(NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            }
            
            // Each general partition is offered at the full user-area size, so an image may use
            // any length up to NumUserPages pages.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            
            // Add memory regions to region list...
            MemoryRegions.Add(User);
            // The add order User, Boot1, Boot2, then GeneralUser1 to 4 lines up with the region
            // indexes 0 to 6 that Validate sums.
            if(NumBoot1Pages != 0)
            {
               MemoryRegions.Add(Boot1);
            }
            if(NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            // PowerUp and PowerDown are created before the pre-region lists because several of
            // those operations take them as arguments.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // Index 0 must stay the card initialization. PreRegionOperations[0] is passed to the
            // secure-removal, erase and partition-config operations below, and reordering would
            // hand them a different operation.
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));                        // Must come first !!!  , Phase 2  !!!!!!!!!
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));                          // Must come second !!! , Aquire eCSD
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));                  // provide eCSD information, invoke reset
            PreRegionOperations.Add(new EmmcAlgo500SecureRemovalType(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);                   // Emmc500


            // The second pre-region list holds the register-setting steps; Validate passes
            // DataSizeInImages to this list.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));       // h'34  (Final write)<- Changed by algo, 53/54 = 0.06 time slices
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new Emmc510Ecsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));                                         // BkOps Enable, ECSD163, OTP, takes 10+ ms
            PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));                                 //ToshibaModifyHwConfig
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));                                       //ToshibaModifyHwConfig
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));               // Less than 1 ms ? TBD: ECSD 177 ACK is different - Spec conflict anwered
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));             // Less than 1 ms
            // With both flags true as set in the constructor, the manual-only product state
            // awareness step is the one added.
            if (PsaSupportEnabled)
            {
                if (PsaManualOnly)
                {
                    PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperationManualOnly(SdApi, Parameters, EmmcEcsd, false));  // Toshiba fails if PSA is done before PowerDownNotification
                }
                else
                {
                    PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, false));  // Toshiba fails if PSA is done before PowerDownNotification
                }

            }
            // Power-down notification setup is added last in this list, after the product state
            // awareness step.
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // -----------------------------------
            // eMMC operations (memory regions), Ordering is important !!!

            //User Data Area eMMC operations (memory regions)
            //  User memory (Note: Partition config is done in parameters)
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            // User reads and verifies use the variants ending in Tos, while the user write and all
            // boot and general partition operations use the shared classes.
            User.Operations.Add(new EmmcReadOperationTos(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperationTos(SdApi, Parameters));
            
            // Boot Area eMMC operations (memory regions)
            if(NumBoot1Pages != 0)
            {
                Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
            }

            if(NumBoot2Pages != 0)
            {
                Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
            }
            // General Partition() eMMC operations (memory regions)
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
                // This post-region product state awareness step is added only with PSA support on,
                // and it sits before the write-protect configuration.
                PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 0x00));
            }

            // EXT_CSD post-access changes
            PostRegionOperations.Add(new EmmcEcsd173174WpConfig(SdApi, Parameters, EmmcEcsd));
            // The second post-region list computes a CRC, sends the power-down notification and
            // rereads the eCSD, in that order.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));

            // Power Management eMMC operations
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

            // Final ECSD must be read again
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));

            // Optional register check at the end
            if (DoRegisterCheck)
            {
                // These two steps are appended only when DoRegisterCheck is true; with the
                // constructor's false value, the final eCSD read is the last step.
                PostRegionOperationsSet2.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
                PostRegionOperationsSet2.Add(new EmmcAlgoTosCheckRegister(SdApi, Parameters, EmmcEcsd));
            }



            // Maps string keys to PKCS#11 mechanism objects for GetUseCaseMechanism; any key not
            // listed here makes that method return null.
            EmmcMechanisms = new System.Collections.Generic.Dictionary<string, IMechanism>
            {
                // Key Pair Generation Mechanisms
                { "CKM_ECDSA_KEY_PAIR_GEN", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_EC_KEY_PAIR_GEN)},
                { "CKM_RSA_PKCS_KEY_PAIR_GEN", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN)},

                // Signing/Verification Mechanisms
                { "CKM_ECDSA_SHA256", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_ECDSA_SHA256)},

                // Encrypt and Decrypt (AES-CBC) Mechanisms
                { "CKM_AES_CBC_PAD", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_AES_CBC_PAD) },
            };

            // Dictionaries for Object Attributes Templates
            EmmcAttributes = new System.Collections.Generic.Dictionary<string, List<IObjectAttribute>>
            {
                // ECDSA Key Pair (Public and Private), curve NIST P-256
                { "ECDSA_PUBLIC_KEY_TEMPLATE", AlgoUseCaseAttr.GetPublicKeyAttributes("1.2.840.10045.3.1.7") },
                { "ECDSA_PRIVATE_KEY_TEMPLATE", AlgoUseCaseAttr.GetPrivateKeyAttributes("1.2.840.10045.3.1.7", false) }
            };
        }

        /// <summary>
        /// Returns true when any check reports a problem. Later checks still run after an earlier
        /// failure, so every error lands in the collection in one pass.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool res = OverallValidate(ref errors);

            // EmmcVersion is set to 5.10 in the constructor, so this only fires if it was changed
            // afterwards.
            if (EmmcVersion != eMMCVersionType.Emmc510)
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 5.10 "));
                res = true;
            }

            StoreCurrentImageSizes(MemoryRanges,PageSize);

            // Reset before the search so that a job with no user-area range leaves it at 0.
            FirstImageMemoryAddress = 0; // Ensure Write Sector address is cleared for Toshiba device

            // Only the first range in list order that targets region 0 is used, and its byte
            // offset is turned into a page number.
            foreach (MemoryRange range in MemoryRanges)
            {
                if (range.MemoryRegionIndex == 0)
                {
                    FirstImageMemoryAddress = (uint)(range.StartByteOffset / PageSize);
                    break;
                }
            }

            // Clearing the low 10 bits rounds down to a multiple of 1024 pages; for example, page
            // 5000 (0x1388) becomes 4096 (0x1000).
            FirstImageMemoryAddress = FirstImageMemoryAddress & 0xFFFFFC00;

            // -----------------------------------
            // Calc. image sizes, to know minimum size to force full erase
            var tmp_UserSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // tmp_UserSize counts only bytes in the sub-ranges that carry data, while
            // totalMemoryBytes counts the whole span of the user ranges; both go to the pre-load
            // size check.
            var totalMemoryBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
            // Region indexes 1 and 2 are the boot areas, 3 to 6 the general purpose partitions;
            // all six are added to the user size below.
            var tmp_BootOneSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 1).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var tmp_BootTwoSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 2).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var tmp_GenUserOneSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 3).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var tmp_GenUserTwoSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 4).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var tmp_GenUserThreeSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 5).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            var tmp_GenUserFourSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 6).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            // True after the constructor, so boot and general partition data also count toward the
            // size.
            if (IncludeAllPartitionsInPsaSize)
            {
                tmp_UserSize +=  tmp_BootOneSize + tmp_BootTwoSize + tmp_GenUserOneSize + tmp_GenUserTwoSize + tmp_GenUserThreeSize + tmp_GenUserFourSize;
            }
            // Converts bytes to pages. For example, 3 MiB of user data plus 1 MiB of boot data
            // with a 512-byte page gives 4194304 / 512 = 8192 pages.
            DataSizeInImages = tmp_UserSize / PageSize;

            // Needs to be after datasize settings:
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                res = true;
            }

            // Checks all four operation lists in one call.
            if (ValidateOperations(ref errors,  PreRegionOperations,  PreRegionOperationsSet2,  PostRegionOperations,  PostRegionOperationsSet2))
            {
                res = true;
            }

            // Receives both byte totals computed above together with Parameters, which carries
            // MaxPreLoadSize.
            if (MaxPreLoadDataSizeCheck(ref errors, tmp_UserSize, totalMemoryBytes, Parameters))
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Any command other than the two read setups returns "unknown command" and leaves
        /// Parameters untouched.
        /// </summary>
        public override string Put(string cmd)
        {
            string response = "unknown command";
            SdFpgaDesign.Logger.Info("  AlgoEmmc510 --> Put(string cmd) is called with: '{0}'", cmd);

            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // JobType is cleared and the load source is set before forwarding, so every
                // operation list sees the read setup; the forwarded call's reply becomes the
                // return value.
                Parameters.JobType = EcsdJobOperation.None;
                Parameters.LoadType = LoadOperationFlag.LoadFromUser;
                response = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation.None;
                // Same as algo_read except that LoadType is LoadFromGpp.
                Parameters.LoadType = LoadOperationFlag.LoadFromGpp;
                response = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return response;
        }


        /// <summary>
        /// Each dump writes every byte as two uppercase hex digits joined by dashes; for example,
        /// bytes 0x0A, 0xFF, 0x01 give "0A-FF-01".
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Provides eMMC register reading for OC. 
            var registerData = "CID(127-0):";
            // The CID is printed from Cid[15] down to Cid[0], matching the high-to-low order in
            // its label.
            for (int i = 0; i < 16; i++)
            {
                registerData += i != 15 ? $"{Parameters.Cid[15-i]:X2}-" : $"{Parameters.Cid[15 - i]:X2}" ;

            }

            var ecsdContent = "eCSD(0-511):";
            // Prints EcsdFinalData from index 0 upward, so its content reflects whatever the final
            // eCSD read stored.
            for (int i = 0; i < 512; i++)
            {
                ecsdContent += i != 511 ? $"{EmmcEcsd.EcsdFinalData[i]:X2}-" : $"{EmmcEcsd.EcsdFinalData[i]:X2}";
            }

            // This cmd 2 object is the result unless Parameters is the extended parameter type, in
            // which case it is replaced below.
            string output = JsonConvert.SerializeObject(new
            {
                cmd = 2,
                content1 = registerData,
                content2 = ecsdContent,

            });


            // Toshiba code snippet:
            var emmcAlgoParameterTosTmp = Parameters as EmmcAlgo510TosParameter;
            // The three extra dumps start as null and stay null when a buffer is missing or not
            // exactly 512 bytes; Json.NET then writes those fields as null.
            string registerData2 = null;
            string registerData3 = null;
            string registerData4 = null;

            // Init creates an EmmcAlgo510TosParameter, so after Init this branch runs and the
            // output carries cmd 5.
            if (emmcAlgoParameterTosTmp != null)
            {
                if (emmcAlgoParameterTosTmp.ChipDataBuffer1 != null && emmcAlgoParameterTosTmp.ChipDataBuffer1.Length == 512)
                {
                    registerData2 = "Reg(0x0000-0x1FF):";
                    for (int i = 0; i < 512; i++)
                    {
                        registerData2 += i != 511 ? $"{emmcAlgoParameterTosTmp.ChipDataBuffer1[i]:X2}-" : $"{emmcAlgoParameterTosTmp.ChipDataBuffer1[i]:X2}";
                    }
                }
                if (emmcAlgoParameterTosTmp.ChipDataBuffer15 != null && emmcAlgoParameterTosTmp.ChipDataBuffer15.Length == 512)
                {
                    registerData3 = "Reg(0x1C00-0x1DFF):";
                    for (int i = 0; i < 512; i++)
                    {
                        registerData3 += i != 511 ? $"{emmcAlgoParameterTosTmp.ChipDataBuffer15[i]:X2}-" : $"{emmcAlgoParameterTosTmp.ChipDataBuffer15[i]:X2}";
                    }
                }
                if (emmcAlgoParameterTosTmp.ChipDataBuffer16 != null && emmcAlgoParameterTosTmp.ChipDataBuffer16.Length == 512)
                {
                    registerData4 = "Reg(0x1E00-0x1FFF):";
                    for (int i = 0; i < 512; i++)
                    {
                        registerData4 += i != 511 ? $"{emmcAlgoParameterTosTmp.ChipDataBuffer16[i]:X2}-" : $"{emmcAlgoParameterTosTmp.ChipDataBuffer16[i]:X2}";
                    }
                }

                // The cmd 5 object repeats the CID and eCSD dumps and adds the three buffer dumps.
                output = JsonConvert.SerializeObject(new
                {
                    cmd = 5,
                    content1 = registerData,
                    content2 = ecsdContent,
                    content3 = registerData2,
                    content4 = registerData3,
                    content5 = registerData4,

                });
            }

            return output;
        }

        //Used by CTS
        public object GetUseCaseMechanism(string key)
        {
            // Looks the key up in the dictionary built in Init; a missing key prints a console
            // message and returns null instead of throwing.
            IMechanism result = null;
            if (!EmmcMechanisms.TryGetValue(key, out result))
            {
                Console.WriteLine(" ********** GetUseCaseMechanism() - Key '{0}' not found !!!  ********** ", key);
                return null;
            }
            return result;
        }

        public object GetUseCaseObjectTemplate(string key)
        {
            // Returns the attribute list for a key such as the ECDSA public or private key
            // template, or null after a console message when the key is unknown.
            List<IObjectAttribute> result = null;
            if (!EmmcAttributes.TryGetValue(key, out result))
            {
                Console.WriteLine(" ********** GetUseCaseObjectTemplate() - Key '{0}' not found !!!  ********** ", key);
                return null;
            }
            return result;
        }

    }
}
