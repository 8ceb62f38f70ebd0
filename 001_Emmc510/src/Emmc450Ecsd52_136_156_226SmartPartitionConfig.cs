/*
 * Configures and checks eMMC partitioning through Extended CSD bytes 52-53 and 136-156, plus the
 * boot and RPMB size multiples. Run branches on the job type. One branch loads the device's
 * current eCSD values into the public settings and decides Enabled. Another only verifies the
 * device against those settings. The programming branch writes the settings with CMD6, sets the
 * completed bit, power cycles through the injected IRun steps and re-verifies. Validate checks the
 * settings before a run and stores the remaining user capacity in the shared parameters.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ViperExceptions;

namespace Emmc510
{
    /// <summary>
    /// Each size, start and attribute property maps onto eCSD bytes. The enum values are chosen so
    /// that their byte casts are the register bit patterns themselves. The code can therefore add
    /// enum values together to build eCSD[52], eCSD[53] and eCSD[156] directly, and compare masked
    /// register bytes with enum casts without shifting.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156_226SmartPartitionConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Partitions Constants

        /// <summary>
        /// Bits 0-2 of eCSD[160]. The programming branch of Run requires all three to be set. A
        /// device reporting 0x03 fails, because 0x03 &amp; 0x07 = 0x03, which is not 0x07.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x07;
        /// <summary>
        /// Covers the five enhanced-attribute bits of eCSD[156]: the user area plus four general
        /// purpose partitions. IsChipAlreadyConfigured compares the masked byte against the sum of
        /// the five enhanced enums.
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0x1F;
        /// <summary>
        /// Bit 0 of eCSD[155]. In the programming branch a set bit makes Run throw unless the
        /// layout already matches. In the loading branch it selects NotifyDevice0x1.
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;

        /// <summary>
        /// One single-bit mask per area in eCSD[156]. Each mask equals the Enhanced member of the
        /// matching enum, so VerifyPartitionSettings can compare a masked byte directly with the
        /// enum cast to byte.
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;

        /// <summary>
        /// eCSD[52] holds the GPP1 extended attribute in the low nibble and GPP2 in the high
        /// nibble. Masking without a shift keeps GPP2 in the 0x10/0x20 form used by SfValueExtGpp2.
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;

        /// <summary>
        /// The same nibble split applies to eCSD[53], with GPP3 in the low nibble and GPP4 in the
        /// high nibble.
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;

        #endregion

        #region Member variables

        /// <summary>
        /// Command channel to the device. Every CMD6 write, CMD13 status read, busy wait and the
        /// command 62 sequence goes through it.
        /// </summary>
        ISdApi _api;
        /// <summary>
        /// Per-device parameters: geometry values (eCSD[221], eCSD[224], page counts), busy
        /// timeout, RCA, DUT id, job type and load type. Validate also writes
        /// UsableUserPartitionSize back into this object, so other steps can see the result.
        /// </summary>
        EmmcParameters _parms;
        /// <summary>
        /// Holds the device's eCSD bytes in EcsdData. Every read of the current partition state
        /// indexes into that array rather than querying the device.
        /// </summary>
        EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// These three are run in the order power down, power up, init card to power cycle the
        /// device. Run does this after finding a matching configuration, after a boot size change
        /// and after partition programming.
        /// </summary>
        IRun _powerDown;
        IRun _powerUp;
        IRun _initCard;

        #endregion

        #region Configurations
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Set by the loading branch of Run and by Put. Validate uses it to decide whether data
        /// placed in an unsized general purpose partition is a blocking error or only a note.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.Readable | ConfigurationAccess.Writeable ,
        "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        public string Name
        {
            get
            {
                return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup ";
            }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// This getter returns the value that states whether this driver runs serially or in parallel
        /// with other drivers.
        /// </summary>
        /// <returns>True if the driver should be run serially, false if the driver can be run in parallel.</returns>
        public bool RunSerial { get { return true; } }

        /// <summary>
        /// Filled once in the constructor as display text. Nothing in this class reads it back.
        /// </summary>
        [Configurable("Device Info:", ConfigurationAccess.Readable, "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }

        #region Enhanced User Area
        /// <summary>
        /// Written unscaled into eCSD[139:136] as four bytes, lowest byte first. Validate requires
        /// it to be a multiple of 1024 * eCSD[224] * eCSD[221] and no larger than NumUserPages.
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable, 
            "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ", "Enhanced User Data Area setup -",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint EnhUserDataStartAddress { get; set; }
        /// <summary>
        /// Enhanced user area size in units of 1024 * eCSD[224] * eCSD[221]. It is written to
        /// eCSD[142:140] as three bytes, so only its low 24 bits reach the device. It has no
        /// Configurable attribute; in this class the constructor and StoreEnhUserParameter set it.
        /// </summary>
        public uint EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Validate requires this to be Enhanced whenever a user area size is set, and Default when
        /// the size is zero. The byte cast (0x00 or 0x01) is bit 0 of eCSD[156].
        /// </summary>
        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)",ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[156] - Bit 0: Set enhanced attribute for User Area","Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }


        #endregion

        #region 1st General Purpose Partition

        /// <summary>
        /// Value for eCSD[145:143], lowest byte first; only the low 24 bits are sent. Zero makes
        /// SetupPartition leave these bytes untouched on the device.
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 1 setup -",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint GenPurposePartition1Size { get; set; }

        /// <summary>
        /// Validate rejects Enhanced and an extended attribute together for the same partition. An
        /// Enhanced partition also counts at twice its size toward the device limit there.
        /// </summary>
        [Configurable("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable, 
            "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }
        /// <summary>
        /// The low nibble of eCSD[52]. Its values 0, 1 and 2 are stored unshifted.
        /// </summary>
        [Configurable("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable, 
            "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        #endregion

        #region 2nd General Purpose Partition

        /// <summary>
        /// Same layout and rules as partition 1, but for eCSD[148:146].
        /// </summary>
        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 2 setup -",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint GenPurposePartition2Size { get; set; }

        [Configurable("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }
        /// <summary>
        /// Its enum values sit in the high nibble (0x10, 0x20), so the byte cast can be added to
        /// ExtGpp1Attr to give the full eCSD[52] byte.
        /// </summary>
        [Configurable("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        #endregion

        #region 3rd General Purpose Partition

        /// <summary>
        /// Same layout and rules as partition 1, but for eCSD[151:149].
        /// </summary>
        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 3 setup -",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint GenPurposePartition3Size { get; set; }

        [Configurable("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }
        /// <summary>
        /// The low nibble of eCSD[53], with the same 0, 1, 2 values as ExtGpp1Attr.
        /// </summary>
        [Configurable("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        #endregion

        #region 4th General Purpose Partition

        /// <summary>
        /// Same layout and rules as partition 1, but for eCSD[154:152].
        /// </summary>
        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 4 setup -",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint GenPurposePartition4Size { get; set; }

        [Configurable("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }
        /// <summary>
        /// The high nibble of eCSD[53] (0x10, 0x20), added to ExtGpp3Attr to form that byte.
        /// </summary>
        [Configurable("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        #endregion

        /// <summary>
        /// When true, the programming branch sends BootSizeMultiple and RpmbSizeMultiple before
        /// partitioning, and both verify steps compare eCSD[226] and eCSD[168]. When false, those
        /// bytes are not written, but IsChipAlreadyConfigured still compares BootSizeMultiple with
        /// eCSD[226].
        /// </summary>
        [Configurable("Increase Boot Area Size - Enable:", ConfigurationAccess.Readable | ConfigurationAccess.Writeable, 
            "Increase Boot Area Size", "Increase Boot Area Size")]
        public bool ModifyBootAreaSize { get; set; }
        /// <summary>
        /// Compared with eCSD[226]. The constructor derives it from NumBoot1Pages / 256 with
        /// integer division; for example, 8192 pages give 32 and any remainder is dropped.
        /// </summary>
        [Configurable("BOOT_SIZE_MULTIPLE:",ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            " Boot Area Size 1 & 2 = value * 128kByte, in 512kByte increments", "Increase Boot Area Size",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint BootSizeMultiple { get; set; }

        /// <summary>
        /// Compared with eCSD[168] only when ModifyBootAreaSize is set. The constructor derives it
        /// from NumRpmbPages / 256 in the same way.
        /// </summary>
        [Configurable("RPMB_SIZE_MULTIPLE:", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            " RPMB Area Size = value * 128kByte, in 512kByte increments", "Increase Boot Area Size",
            ConfigurationPresentation.AsHex | ConfigurationPresentation.AutoRefresh)]
        public uint RpmbSizeMultiple { get; set; }

        /// <summary>
        /// Validate demands NotifyDevice0x1 whenever any area size is nonzero. Its byte cast (0 or
        /// 1) is compared directly with bit 0 of eCSD[155] by both IsChipAlreadyConfigured and
        /// VerifyPartitionSettings.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)", ConfigurationAccess.Readable | ConfigurationAccess.Writeable,
            "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Sizes, start address and attributes start at zero and Default, so a fresh instance
        /// describes no partitioning. The boot and RPMB multiples instead start from the page
        /// counts in BaseAlgoRef. _parms and _parms.BaseAlgoRef are dereferenced here, so both must
        /// be non-null when the object is built.
        /// </summary>
        public Emmc450Ecsd52_136_156_226SmartPartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            EnhUserDataStartAddress = 0;
            EnhUserDataAreaSize = 0;
            GenPurposePartition1Size = 0;
            GenPurposePartition2Size = 0;
            GenPurposePartition3Size = 0;
            GenPurposePartition4Size = 0;

            // Integer division truncates. For example, 1000 pages give 3, which then describes
            // only 768 pages.
            BootSizeMultiple = (uint)(_parms.BaseAlgoRef.NumBoot1Pages / 256);
            RpmbSizeMultiple = (uint)(_parms.BaseAlgoRef.NumRpmbPages / 256);

            EnhUSerAttr = SfValueEnhUser.Default;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;

            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;

            // Text only; eCSD[221] comes from HighCapWriteProtGroupeSize and eCSD[224] from
            // HighCapEraseUnitSize, the same two factors Validate multiplies into every size.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}",_parms.HighCapWriteProtGroupeSize,_parms.HighCapEraseUnitSize);

        }
        #endregion


        #region IRun Interface
        /// <summary>
        /// Dispatches on _parms.JobType. A job type not listed in the switch matches no case and
        /// does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobType)
            {
                case EcsdJobOperation.InSingleConfig:
                    // This job type only logs; no device command is sent and no setting changes.
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;

                // Programming branch. It runs these steps in order: support check, early exit when
                // the layout already matches, completed-bit check, optional boot/RPMB change with
                // its own power cycle, partition writes, completed bit, final power cycle and full
                // verification. Any step that throws stops the sequence, and writes already made
                // stay on the device.
                case EcsdJobOperation.InMulitConfigNewDevice:

                    //--------------------------------------------------------------------------------------
                    //  Verify chip supports of partition feature
                    //--------------------------------------------------------------------------------------

                    if (ECsd160PartitionSupportMask != (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                    {
                        // Reached when any of bits 0-2 of eCSD[160] is clear. The message shows
                        // the expected 0x7 next to the masked device value.
                        string text = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ",
                            ECsd160PartitionSupportMask, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, text);
                    }

                    // If the device already holds exactly the job's layout, the branch only power
                    // cycles and stops. Nothing is written twice, and the completed-bit check
                    // below, which would otherwise throw for a finished device, is never reached.
                    if (IsChipAlreadyConfigured())
                    {
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();
                        break;
                    }

                    //--------------------------------------------------------------------------------------
                    //  Verify partition Setting Completed bit is NOT set
                    //--------------------------------------------------------------------------------------
                    if (ECsd155PartitionSettingCompletedMask == (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                    {
                        // A completed bit that is already set, with a layout that differs from the
                        // job, ends the run here before any CMD6 is sent.
                        string text = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ",
                            0, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));
                        throw new ViperException(AlgoFoundation.ErrorCodes.EccMultiBitFailure, text);
                    }
                    // The boot and RPMB change is sent and power cycled on its own, before the
                    // erase group and partition writes.
                    if (ModifyBootAreaSize)
                    {
                        SetupNewBootSize();

                        Console.WriteLine("DUT{0} ModifyBootAreaSize - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();

                        // Read after _initCard.Run(), so these values are whatever EcsdData holds
                        // once the card has been re-initialised. A mismatch throws before any
                        // partition byte is written.
                        Int32 currentBootSizeMultiple = _emmcEcsd.EcsdData[226];
                        Int32 currentRpmbSizeMultiple = _emmcEcsd.EcsdData[168];
                        if (BootSizeMultiple != currentBootSizeMultiple)
                        {
                            string text = string.Format("eCSD[226] Boot Partition size does not match - Expected: 0x{0:X2} - from eMMC 0x{1:X2}",
                                BootSizeMultiple, currentBootSizeMultiple);
                            throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
                        }
                        if (RpmbSizeMultiple != currentRpmbSizeMultiple)
                        {
                            string text = string.Format("eCSD[168] RPMB Partition size does not match - Expected: 0x{0:X2} - from eMMC 0x{1:X2}",
                                RpmbSizeMultiple, currentRpmbSizeMultiple);
                            throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
                        }
                    }

                    // The erase group definition goes first, then sizes and attributes, then the
                    // completed bit last. A power cycle follows, because the eCSD data checked
                    // afterwards is the data available after re-initialisation.
                    // VerifyPartitionSettings then compares every field, including the completed
                    // bit.
                    SetHighErasegroupDef();
                    SetupPartition();
                    SetPartCompleted();

                    Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                    _powerDown.Run();
                    _powerUp.Run();
                    _initCard.Run();

                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                case EcsdJobOperation.InSingleValidateNewDevice:
                    // Checks an existing device against the current settings without writing
                    // anything. The first mismatch throws ViperException.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;

                case EcsdJobOperation.NotInUse: // AFTER READING Job File - set the state of Partition Enable flag

                    // Only an eCSD multi-file load copies the device state into the settings. For
                    // other load types this case leaves Enabled and every setting as they were.
                    if (_parms.LoadType == LoadOperationFlag.EcsdMultiFile)
                    {
                        bool error = false;

                        // The completed bit is loaded first so the enable decision below can take
                        // it into account.
                        if (0 == (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                            PartSettingCompleted = SfValuePartCompleted.Default;
                        else
                            PartSettingCompleted = SfValuePartCompleted.NotifyDevice0x1;

                        // The single | operators do not short-circuit, so all five Store methods
                        // always run and every property is loaded, even after one returns true.
                        // Only the final || test is skipped once the left side is true. Enabled
                        // ends up true when the user area has a size or enhanced bit, any general
                        // purpose partition has a size, or the completed bit is set. A Store
                        // method can throw on an extended attribute above 2.
                        error = error | StoreEnhUserParameter()
                                        | StoreGen1UserParameter()
                                        | StoreGen2UserParameter()
                                        | StoreGen3UserParameter()
                                        | StoreGen4UserParameter()
                                        || (PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1);

                        if (true == error)
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED ", _parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED ", _parms.DutId);
                            Enabled = false;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// This method validates the the state of this object is correct for running.
        /// </summary>
        /// <param name="errors">Contains error information, needs to be populated with any error messages</param>
        /// <returns>True if no errors were detected, false otherwise</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // returnVal becomes true whenever a blocking error is added. Entries that only inform
            // (the Note and FYI texts) are added without changing it, so errors can be non-empty
            // while the method returns false. Checks never stop early: every rule is evaluated and
            // all messages are collected.
            bool returnVal = false;

            #region EnhancedUserArea
            // Converts the size to the units of NumUserPages: value * 1024 * eCSD[224] *
            // eCSD[221]. For example, 2 units with eCSD[224] = 1 and eCSD[221] = 4 give 2 * 1024 *
            // 1 * 4 = 8192. The Int64 cast on the first factor makes the whole product 64-bit.
            Int64 enhUserAreaSizeInchar = (Int64)EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            if (enhUserAreaSizeInchar != 0)
            {
                // The raw size value, not the scaled one, is compared with EnhUserDataAreaMaxSize.
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    errors.Add(new DriverValidationError(140, string.Format ("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ", EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                    returnVal = true;
                }

                // The start must fall on a whole size unit. With eCSD[224] = 1 and eCSD[221] = 4
                // the unit is 4096, so a start of 8192 passes and a start of 6000 fails.
                if ((EnhUserDataStartAddress % (1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)) != 0)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ",
                        1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)));
                    returnVal = true;
                }

                // The start alone must lie within the user area, counted in the same units as
                // NumUserPages.
                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}",
                        EnhUserDataStartAddress, _parms.NumUserPages)));
                    returnVal = true;
                }

                // Start plus scaled size must also fit. For example, start 8192 plus size 8192
                // needs NumUserPages of at least 16384.
                if ((EnhUserDataStartAddress + enhUserAreaSizeInchar) > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - " +
                                                                $"Start Page:{EnhUserDataStartAddress} - Size in Pages:{EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize} - Device Size in Pages:{_parms.NumUserPages} ")));
                    returnVal = true;
                }
                // A nonzero size with the attribute left at Default is an error; the size and the
                // enhanced attribute must be set together.
                if ((SfValueEnhUser.Default == EnhUSerAttr))
                {
                    errors.Add(new DriverValidationError(159, "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                    returnVal = true;
                }

            }
            else
            {
                // With a zero size, the start address must also be zero and the attribute must
                // stay Default; each leftover is reported separately.
                if (EnhUserDataStartAddress != 0)
                {
                    errors.Add(new DriverValidationError(139, "eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size"));
                    returnVal = true;
                }

                if (SfValueEnhUser.Default != EnhUSerAttr)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. "));
                    returnVal = true;
                }

            }

            #endregion EnhancedUserArea

            //-------------------------------
            #region FirstGeneralPurpose


            Int64 genUserPart1InBytes = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // An Enhanced GPP1 is counted at twice its scaled size for the device-limit check. For
            // example, size 3 with eCSD[224] = 1 and eCSD[221] = 4 gives 3 * 4096 = 12288, doubled
            // to 24576.
            if (EnhGpp1Attr == SfValueEnhGpp1.Enhanced)
                genUserPart1InBytes = genUserPart1InBytes * 2;

            if (genUserPart1InBytes != 0)
            {


                // Each partition is checked alone against NumUserPages here; the combined check
                // comes after all four partitions.
                if (genUserPart1InBytes > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(143, string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}", genUserPart1InBytes, _parms.NumUserPages)));
                    returnVal = true;
                }

                // Enhanced and extended attributes exclude each other within one partition.
                // Setting both adds an error even though each is valid alone.
                if ((SfValueEnhGpp1.Default != EnhGpp1Attr) && (SfValueExtGpp1.Default != ExtGpp1Attr))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    returnVal = true;

                }
                // Image data preloaded for GPP1 must fit the configured size without the Enhanced
                // doubling. With size 3 and a 4096 unit, up to 12288 is accepted even when the
                // partition is Enhanced.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    Int64 genpartSizeconfiguredInByte = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > genpartSizeconfiguredInByte)
                    {
                        errors.Add(new DriverValidationError(143, string.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, genpartSizeconfiguredInByte)));
                        returnVal = true;
                    }
                }

            }
            else
            {
                // With a zero size, both attributes must stay Default, because SetupPartition
                // would otherwise write an attribute for a partition it does not size.
                if (SfValueEnhGpp1.Default != EnhGpp1Attr)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                    returnVal = true;

                }
                if (SfValueExtGpp1.Default != ExtGpp1Attr)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                    returnVal = true;
                }

                // Data placed in an unsized GPP1 is a blocking error only when this operation is
                // enabled. Otherwise a note is added and returnVal stays as it was.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(143, "eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                        returnVal = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(143, "Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }

            }
            #endregion FirstGeneralPurpose
            //-------------------------------
            #region SecondGeneralPurpose

            Int64 genUserPart2InBytes = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // GPP2 follows the same checks as GPP1, using eCSD[148:146], the eCSD[52] high nibble
            // and eCSD[156] bit 2.
            if (EnhGpp2Attr == SfValueEnhGpp2.Enhanced)
                genUserPart2InBytes = genUserPart2InBytes * 2;

            if (genUserPart2InBytes != 0)
            {


                if (genUserPart2InBytes > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(146, string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}", genUserPart2InBytes, _parms.NumUserPages)));
                    returnVal = true;
                }

                if ((SfValueEnhGpp2.Default != EnhGpp2Attr) && (SfValueExtGpp2.Default != ExtGpp2Attr))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    returnVal = true;

                }
                // Uses the undoubled GPP2 size, as for GPP1.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {

                    Int64 genpartSizeconfiguredInByte = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > genpartSizeconfiguredInByte)
                    {
                        errors.Add(new DriverValidationError(146, string.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, genpartSizeconfiguredInByte)));
                        returnVal = true;
                    }

                }


            }
            else
            {
                if (SfValueEnhGpp2.Default != EnhGpp2Attr)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                    returnVal = true;

                }
                if (SfValueExtGpp2.Default != ExtGpp2Attr)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                    returnVal = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    // Same Enabled-dependent choice between a blocking error and a note as for
                    // GPP1.
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(146, "eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it."));
                        returnVal = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(146, "Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }

            }

            #endregion SecondGeneralPurpose
            //-------------------------------
            #region ThirdGeneralPurpose
            Int64 genUserPart3InBytes = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // GPP3 follows the same checks as GPP1, using eCSD[151:149], the eCSD[53] low nibble
            // and eCSD[156] bit 3.
            if (EnhGpp3Attr == SfValueEnhGpp3.Enhanced)
                genUserPart3InBytes = genUserPart3InBytes * 2;

            if (genUserPart3InBytes != 0)
            {


                if (genUserPart3InBytes > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(149, string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", genUserPart3InBytes, _parms.NumUserPages)));
                    returnVal = true;
                }

                if ((SfValueEnhGpp3.Default != EnhGpp3Attr) && (SfValueExtGpp3.Default != ExtGpp3Attr))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    returnVal = true;

                }
                // Uses the undoubled GPP3 size, as for the other partitions.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {

                    Int64 genpartSizeconfiguredInByte = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > genpartSizeconfiguredInByte)
                    {
                        errors.Add(new DriverValidationError(149, string.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, genpartSizeconfiguredInByte)));
                        returnVal = true;
                    }

                }
            }
            else
            {
                if (SfValueEnhGpp3.Default != EnhGpp3Attr)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                    returnVal = true;

                }
                if (SfValueExtGpp3.Default != ExtGpp3Attr)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                    returnVal = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(149, "eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it."));
                        returnVal = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(149, "Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }

            }

            #endregion ThirdGeneralPurpose
            //-------------------------------
            #region FourthGeneralPurpose
            Int64 genUserPart4InBytes = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // GPP4 follows the same checks as GPP1, using eCSD[154:152], the eCSD[53] high nibble
            // and eCSD[156] bit 4.
            if (EnhGpp4Attr == SfValueEnhGpp4.Enhanced)
                genUserPart4InBytes = genUserPart4InBytes * 2;

            if (genUserPart4InBytes != 0)
            {


                if (genUserPart4InBytes > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(152, string.Format("eCSD[154:152]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", genUserPart4InBytes, _parms.NumUserPages)));
                    returnVal = true;
                }

                if ((SfValueEnhGpp4.Default != EnhGpp4Attr) && (SfValueExtGpp4.Default != ExtGpp4Attr))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    returnVal = true;

                }
                // Uses the undoubled GPP4 size, as for the other partitions.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {

                    Int64 genpartSizeconfiguredInByte = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > genpartSizeconfiguredInByte)
                    {
                        errors.Add(new DriverValidationError(152, string.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, genpartSizeconfiguredInByte)));
                        returnVal = true;
                    }

                }

            }
            else
            {
                if (SfValueEnhGpp4.Default != EnhGpp4Attr)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                    returnVal = true;

                }
                if (SfValueExtGpp4.Default != ExtGpp4Attr)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                    returnVal = true;
                }


                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(152, "eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it."));
                        returnVal = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(152, "Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }

            }

            #endregion FourthGeneralPurpose

            // Recomputes each partition size with the Enhanced doubling applied inline, so the
            // combined check counts enhanced partitions twice, as the per-partition checks do.
            var enhGpp1AttrTemp = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1);
            var enhGpp2AttrTemp = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1);
            var enhGpp3AttrTemp = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1);
            var enhGpp4AttrTemp = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1);

            // The enhanced user area is added at its undoubled scaled size. For example, a user
            // area of 8192 plus an Enhanced GPP1 of 24576 gives 32768.
            long totalSize = enhUserAreaSizeInchar + enhGpp1AttrTemp + enhGpp2AttrTemp + enhGpp3AttrTemp + enhGpp4AttrTemp;

            // The combined check can fail even when every single area passed its own limit check.
            if( totalSize > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513, string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - "
                    + "Over All Size:{0} - Device Size:{1}", totalSize, _parms.NumUserPages)));
                returnVal = true;
            }
            else
            {
                // On success the leftover capacity is stored for other steps. For example, 1000000
                // - 32768 = 967232. When the limit is exceeded, the previous value is kept.
                _parms.UsableUserPartitionSize = _parms.NumUserPages - totalSize; 
            }

            // Whenever any size is set, a disabled operation produces only an FYI entry. A missing
            // completed bit, however, is a blocking error even when the operation is disabled.
            if (EnhUserDataAreaSize != 0 || GenPurposePartition1Size !=0 || GenPurposePartition2Size != 0 || GenPurposePartition3Size != 0 || GenPurposePartition4Size != 0)
            {
                if (Enabled == false)
                {
                    errors.Add(new DriverValidationError(52, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }
                if (SfValuePartCompleted.Default == PartSettingCompleted)
                {
                    errors.Add(new DriverValidationError(155, "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    returnVal = true;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns false unconditionally and adds nothing to errors. It is virtual, so a derived
        /// class can replace it.
        /// </summary>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion IRun Interface

        #region IOperation Interface
        public byte[] GetData(byte[] dat)
        {
            // Not used for this operation
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            // Not used for this operation
            return null;
        }

        public string Get(string msg)
        {
            // Not used for this operation
            return null;
        }

        /// <summary>
        /// Only algo_read and algo_lfm are recognised; either one sets Enabled and returns ok. Any
        /// other string, including null, returns unknown command and changes nothing.
        /// </summary>
        public string Put(string cmd)
        {
            string retVal = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                retVal = "ok";
            }

            return retVal;
        }
        #endregion IOperation Interface

        #region Private Methods

        
         /// <summary>
         /// Writes 0x01 to eCSD[175] with CMD6 and then checks the switch result. The CMD6, busy
         /// wait, CMD13 pattern here repeats for every write in this class. A true return from
         /// WaitForCardNotBusy is treated as a timeout. Bit 7 of ResponseData[0], the lowest status
         /// byte, is treated as a switch error. Both cases throw ViperException and stop the
         /// sequence.
         /// </summary>
         void SetHighErasegroupDef()
        {
            UInt32 cmdArg = 0x03AF0100;  // ACCESS=3  INDEX=175 VALUE=0x01   CmdSet=0
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1B, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed, string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            // CMD13 is addressed with the card's RCA from _parms. The log below prints the four
            // response bytes from bits 31-24 down to bits 7-0.
            var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

            if ((sendData.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                    this._parms.DutId,
                    sendData.ResponseData[3],
                    sendData.ResponseData[2],
                    sendData.ResponseData[1],
                    sendData.ResponseData[0]);
                throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }

        }


        /// <summary>
        /// Returns true only when all of these equal the job settings: the boot multiple, all four
        /// partition sizes, both extended attribute bytes, the enhanced start, size and attribute
        /// byte, and the completed bit. The first mismatch returns false. The RPMB multiple is not
        /// part of this comparison. The method only reads and logs; it sends nothing to the device.
        /// </summary>
        bool IsChipAlreadyConfigured()
        {
            UInt32 _expBootSizeMultiple = _emmcEcsd.EcsdData[226];

            // The bytes are assembled little-endian. For example, 0x00, 0x20, 0x00, 0x00 at
            // eCSD[136..139] give 0x2000.
            UInt32 _expEnhUserDataStartAddress = (UInt32)(_emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8) + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24));
            UInt32 _expEnhUserDataAreaSize = (UInt32)(_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16));
            UInt32 _expGenPurposePartition1Size = (UInt32)(_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16));
            UInt32 _expGenPurposePartition2Size = (UInt32)(_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16));
            UInt32 _expGenPurposePartition3Size = (UInt32)(_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16));
            UInt32 _expGenPurposePartition4Size = (UInt32)(_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16));

            // Only the five attribute bits of eCSD[156] are kept, so any higher bits set on the
            // device do not affect the comparison.
            byte _expEnhUserAttr = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionAttributeMask);
            byte _expPartSetting = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

            // The enhanced enum values are distinct bits, so adding them equals OR-ing them. For
            // example, EnhUSerAttr Enhanced (0x01) plus EnhGpp2Attr Enhanced (0x04) gives 0x05,
            // the expected eCSD[156] pattern.
            byte enhAttrParameterToSet = (byte)((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr);
            // The same applies to extended attributes: ExtGpp1Attr NonPersistent0X2 (0x02) plus
            // ExtGpp2Attr SystemCode0x1 (0x10) gives 0x12. This is compared with the whole,
            // unmasked eCSD[52] byte.
            byte extGppAttrParameter1to2Set = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr);
            byte extGppAttrParameter3to4Set = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr);

            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ",
                _parms.DutId, extGppAttrParameter1to2Set, extGppAttrParameter3to4Set, enhAttrParameterToSet);

            Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start: {1:X} - Size: {2:X}",
                _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                _parms.DutId, _expGenPurposePartition1Size, _expGenPurposePartition2Size, _expGenPurposePartition3Size, _expGenPurposePartition4Size);


            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ",
                _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53], _expEnhUserAttr);

            Console.WriteLine("DUT{0}  - From device  - Boot Area Multiple: 0x{1:X}", _parms.DutId, _expBootSizeMultiple);

            // BootSizeMultiple is compared here even when ModifyBootAreaSize is false, so a value
            // differing from eCSD[226] sends the run into full programming.
            if ((BootSizeMultiple != _expBootSizeMultiple))
            {
                // No match, update device - continue config
                return false;
            }
            if (GenPurposePartition1Size != _expGenPurposePartition1Size || GenPurposePartition2Size != _expGenPurposePartition2Size
                || GenPurposePartition3Size != _expGenPurposePartition3Size || GenPurposePartition4Size != _expGenPurposePartition4Size)
            {
                // No match, update device - continue config
                return false;
            }
            if ((_emmcEcsd.EcsdData[52] != extGppAttrParameter1to2Set) || (_emmcEcsd.EcsdData[53] != extGppAttrParameter3to4Set))
            {
                // No match, update device - continue config
                return false;
            }
            // Start address and size are compared as raw register values, with no scaling.
            if ((EnhUserDataStartAddress != _expEnhUserDataStartAddress) || (EnhUserDataAreaSize != _expEnhUserDataAreaSize) || (enhAttrParameterToSet != _expEnhUserAttr))
            {
                // No match, update device - continue config
                return false;
            }
            // A device with the completed bit set matches only a job whose PartSettingCompleted is
            // NotifyDevice0x1, and the reverse.
            if ((byte)PartSettingCompleted != _expPartSetting)
            {
                // No match, update device - continue config
                return false;
            }

            Logger.Info("DUT{0}  - Partitions configuration does match job settings ", _parms.DutId);
            return true;

        }

        /// <summary>
        /// Writes each nonzero area with one CMD6 per eCSD byte, lowest byte first. It then writes
        /// the eCSD[156] enhancement byte, and the eCSD[52] and eCSD[53] extended bytes if any is
        /// nonzero. Zero sizes and Default attributes are skipped, so those device bytes keep their
        /// current values. A timeout or switch error throws partway through, and the bytes already
        /// written stay written.
        /// </summary>
        void SetupPartition()
        {
            // A reused buffer for the CMD6 arguments of one field at a time. Each block overwrites
            // only the entries it sends.
            UInt32[] cmdArgArray = new UInt32[] { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };
            int enhPart;
            if (EnhUserDataAreaSize != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

                // Each argument adds one byte of the value in bits 15:8 to the fixed access and
                // index part. For a start of 0x00012345, the four arguments are 0x03884500,
                // 0x03892300, 0x038A0100 and 0x038B0000.
                cmdArgArray[0] = 0x03880000 + ((EnhUserDataStartAddress & 0xFF) << 8);              //ACCESS=3  INDEX=136  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x03890000 + (((EnhUserDataStartAddress >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=137  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x038A0000 + (((EnhUserDataStartAddress >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=138  VALUE=0xXX   CmdSet=0
                cmdArgArray[3] = 0x038B0000 + (((EnhUserDataStartAddress >> 24) & 0xFF) << 8);       //ACCESS=3  INDEX=139  VALUE=0xXX   CmdSet=0

                // The four start-address bytes go out in index order 136 to 139, each confirmed by
                // a busy wait and a CMD13 before the next one is sent.
                for (UInt32 cnt = 0; cnt < 4; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, cnt));
                    }
                }

                // Only three size bytes exist, so bits above 23 of EnhUserDataAreaSize are not
                // sent.
                cmdArgArray[0] = 0x038C0000 + ((EnhUserDataAreaSize & 0xFF) << 8);                   //ACCESS=3  INDEX=140  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x038D0000 + (((EnhUserDataAreaSize >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=141  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x038E0000 + (((EnhUserDataAreaSize >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=142  VALUE=0xXX   CmdSet=0

                for (UInt32 cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        String text = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataAreaSize, cnt);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, text);
                    }
                }
            }

            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);

                // For example, a size of 0x000300 gives arguments 0x038F0000, 0x03900300 and
                // 0x03910000. The zero bytes are still sent.
                cmdArgArray[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xFF) << 8);               //ACCESS=3  INDEX=143  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x03900000 + (((GenPurposePartition1Size >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=144  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x03910000 + (((GenPurposePartition1Size >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=145  VALUE=0xXX   CmdSet=0

                for (UInt32 cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, cnt));
                    }
                }
            }

            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);

                cmdArgArray[0] = 0x03920000 + ((GenPurposePartition2Size & 0xFF) << 8);               //ACCESS=3  INDEX=146  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x03930000 + (((GenPurposePartition2Size >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=147  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x03940000 + (((GenPurposePartition2Size >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=148  VALUE=0xXX   CmdSet=0
                // Logs the three GPP2 arguments in hex before they are sent.
                Logger.Info("  cmd0: {0:X}, cmd1: {1:X}, cmd2: {2:X}", cmdArgArray[0], cmdArgArray[1], cmdArgArray[2]);

                for (UInt32 cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, cnt));
                    }
                }
            }


            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition3Size);

                // Same three-byte encoding as GPP1, at indexes 149 to 151.
                cmdArgArray[0] = 0x03950000 + ((GenPurposePartition3Size & 0xFF) << 8);               //ACCESS=3  INDEX=149  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x03960000 + (((GenPurposePartition3Size >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=150  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x03970000 + (((GenPurposePartition3Size >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=151  VALUE=0xXX   CmdSet=0

                for (UInt32 cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, cnt));
                    }
                }
            }

            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition4Size);

                // Same three-byte encoding as GPP1, at indexes 152 to 154.
                cmdArgArray[0] = 0x03980000 + ((GenPurposePartition4Size & 0xFF) << 8);               //ACCESS=3  INDEX=152  VALUE=0xXX   CmdSet=0
                cmdArgArray[1] = 0x03990000 + (((GenPurposePartition4Size >> 8) & 0xFF) << 8);        //ACCESS=3  INDEX=153  VALUE=0xXX   CmdSet=0
                cmdArgArray[2] = 0x039A0000 + (((GenPurposePartition4Size >> 16) & 0xFF) << 8);       //ACCESS=3  INDEX=154  VALUE=0xXX   CmdSet=0

                for (UInt32 cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[cnt], SdResponseType.R1B, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                            string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }
                    var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    if ((sendData.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            this._parms.DutId,
                            sendData.ResponseData[3],
                            sendData.ResponseData[2],
                            sendData.ResponseData[1],
                            sendData.ResponseData[0]);
                        throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, cnt));
                    }
                }
            }

            // The sum of the five enhanced enums is the bit pattern for eCSD[156]. Multiplying by
            // 0x100 moves it into the value field; for example, 0x05 gives 0x039C0500. A sum of
            // zero sends nothing, so existing enhanced bits are not cleared.
            enhPart = (byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr;
            if (0 != enhPart)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, enhPart);
                cmdArgArray[0] = (UInt32)(0x039C0000 + (enhPart * 0x100));  //ACCESS=3  INDEX=156  VALUE=0xXX   CmdSet=0
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[0], SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                        string.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }
                var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                if ((sendData.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                        this._parms.DutId,
                        sendData.ResponseData[3],
                        sendData.ResponseData[2],
                        sendData.ResponseData[1],
                        sendData.ResponseData[0]);
                    throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }

            // Written only when either nibble is nonzero. The sum of the two enums is the full
            // byte; for example, 0x02 + 0x10 gives argument 0x03341200.
            if (((byte)ExtGpp1Attr != 0) || ((byte)ExtGpp2Attr != 0))
            {
                // The logged value is shifted by 8, so it shows the argument's value field rather
                // than the plain eCSD byte.
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, (((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8));
                cmdArgArray[0] = 0x03340000 + (((uint)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr)) << 8);  //ACCESS=3  INDEX=52  VALUE=0xXX   CmdSet=0
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[0], SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                        string.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }
                var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                if ((sendData.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                        this._parms.DutId,
                        sendData.ResponseData[3],
                        sendData.ResponseData[2],
                        sendData.ResponseData[1],
                        sendData.ResponseData[0]);
                    throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }
            }


            // Same as for eCSD[52], but for eCSD[53] from GPP3 and GPP4. For example, 0x01 + 0x20
            // gives 0x03352100.
            if (((byte)ExtGpp3Attr != 0) || ((byte)ExtGpp4Attr != 0))
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, (((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8));
                cmdArgArray[0] = 0x03350000 + (((uint)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr)) << 8);  //ACCESS=3  INDEX=53  VALUE=0xXX   CmdSet=0
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArgArray[0], SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                        string.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }
                var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                if ((sendData.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                        this._parms.DutId,
                        sendData.ResponseData[3],
                        sendData.ResponseData[2],
                        sendData.ResponseData[1],
                        sendData.ResponseData[0]);
                    throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
                }
            }
        }


        /// <summary>
        /// Sends three arguments with command index 62, in fixed order: the constant in the first
        /// slot, then BootSizeMultiple, then RpmbSizeMultiple. Each is followed by the same busy
        /// wait and CMD13 status check. Run then power cycles and compares eCSD[226] and eCSD[168]
        /// with the two multiples.
        /// </summary>
        void SetupNewBootSize()
        {
            UInt32[] cmdArgArray = new UInt32[] { 0x0000000, 0x00000000, 0x00000000 };

            cmdArgArray[0] = 0x254DDEC4;
            cmdArgArray[1] = BootSizeMultiple;
            cmdArgArray[2] = RpmbSizeMultiple;
            Logger.Info("***SetupNewBootSize: {0:X}, {1:X}, {2:X}", cmdArgArray[0], cmdArgArray[1], cmdArgArray[2]);

            for (UInt32 cnt = 0; cnt < 3; cnt++)
            {
                // The command is given by the number 62 rather than an EmmcCommand member; all
                // three arguments use it.
                _api.SendCommand(62, cmdArgArray[cnt], SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                        string.Format("DUT{0}: CMD6 - Set BootSizeMultiple - Time out error.", _parms.DutId));
                }
                var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                if ((sendData.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                        this._parms.DutId,
                        sendData.ResponseData[3],
                        sendData.ResponseData[2],
                        sendData.ResponseData[1],
                        sendData.ResponseData[0]);
                    string text = string.Format("DUT{0}: CMD6 - Switch error - Setting BootSizeMultiple - Size:{1} - Cnt:{2} ", _parms.DutId, BootSizeMultiple, cnt);
                    throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, text);
                }
            }
        }

        /// <summary>
        /// Sets bit 0 of eCSD[155] and checks the switch result. Unlike the other writes, it does
        /// not log the CMD13 bytes before throwing on a switch error.
        /// </summary>
        void SetPartCompleted()
        {
            UInt32 cmdArg = 0x019B0100; //ACCESS=1  INDEX=155  VALUE=0x01   CmdSet=0
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1B, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.DeviceFailed,
                    string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }
            var sendData = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

            if ((sendData.ResponseData[0] & 0x80) == 0x80)
            {
                String text = string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId);
                throw new ViperException(AlgoFoundation.ErrorCodes.MainframeNotEnoughResources, text);
            }

        }
        /// <summary>
        /// Decodes the given eCSD bytes and throws ViperException with BadData on the first field
        /// that differs from the settings. The order is: boot and RPMB multiples, enhanced user
        /// start, size and attribute, partition sizes, enhanced bits, extended attributes,
        /// completion bit. Boot and RPMB are checked only when ModifyBootAreaSize is set. The
        /// completion bit is checked only when checkCompletionBit is true, which is its default.
        /// </summary>
        void VerifyPartitionSettings(Byte[] ecsdData, bool checkCompletionBit = true)
        {
            int _expBootSizeMultiple = ecsdData[226];
            int _expRpmbSizeMultiple = ecsdData[168];

            // The same little-endian assembly as IsChipAlreadyConfigured, held here in int and
            // long locals.
            int _expEnhUserDataStartAddress = ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);
            int _expEnhUserDataAreaSize = ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16);
            long _expGenPurposePartition1Size = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);
            long _expGenPurposePartition2Size = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);
            long _expGenPurposePartition3Size = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);
            long _expGenPurposePartition4Size = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);

            // Each attribute is masked but not shifted, so it matches the enum cast to byte. For
            // example, eCSD[156] = 0x05 yields 0x01 for the user area and 0x04 for GPP2.
            byte _expEnhUserAttribute = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            byte _expEnhPart1Attribute = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask);
            byte _expEnhPart2Attribute = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask);
            byte _expEnhPart3Attribute = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask);
            byte _expEnhPart4Attribute = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask);

            // Extended attributes keep their nibble position. For example, eCSD[52] = 0x12 yields
            // 0x02 for GPP1 and 0x10 for GPP2, matching NonPersistent0X2 and SystemCode0x1.
            byte _expExtAttributPart1 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            byte _expExtAttributPart2 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            byte _expExtAttributPart3 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte _expExtAttributPart4 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);

            byte _expPartSetting = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);

            Logger.Info("DUT{0}  - From device  - BootSizeMult:0x{1:X}", _parms.DutId, ecsdData[226]);
            Logger.Info("DUT{0}  - From device  - RPMBSizeMult:0x{1:X}", _parms.DutId, ecsdData[168]);
            Logger.Info("DUT{0}  - From device  - Complete Bit:0x{1:X}", _parms.DutId, _expPartSetting);
            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}",
                _parms.DutId, _expGenPurposePartition1Size, _expGenPurposePartition2Size, _expGenPurposePartition3Size, _expGenPurposePartition4Size);

            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ",
                _parms.DutId, ecsdData[52], ecsdData[53], ecsdData[156]);

            //-----------------------------------------------------------------------
            //  Verify boot partition size
            //-----------------------------------------------------------------------
            if (ModifyBootAreaSize && (BootSizeMultiple != _expBootSizeMultiple))
            {
                string text = string.Format("eCSD[226] Boot Partition size does not match - Expected: 0x{0:X2} - from eMMC 0x{1:X2}",
                    BootSizeMultiple, ecsdData[226]);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if (ModifyBootAreaSize && (RpmbSizeMultiple != _expRpmbSizeMultiple))
            {
                string text = string.Format("eCSD[168] RPMB Partition size does not match - Expected: 0x{0:X2} - from eMMC 0x{1:X2}",
                    RpmbSizeMultiple, ecsdData[168]);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            //-----------------------------------------------------------------------
            //  Verify enhanced user data area parms are verified
            //-----------------------------------------------------------------------
            if (EnhUserDataStartAddress != _expEnhUserDataStartAddress)
            {
                string text = string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}",
                    EnhUserDataStartAddress, _expEnhUserDataStartAddress);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }
            if (EnhUserDataAreaSize != _expEnhUserDataAreaSize)
            {
                string text = string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}",
                    EnhUserDataAreaSize, _expEnhUserDataAreaSize);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }
            if ((byte)EnhUSerAttr != _expEnhUserAttribute)
            {
                string text = string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)EnhUSerAttr, _expEnhUserAttribute);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }
            //-----------------------------------------------------------------------
            //  Verify general purpose user partitions parameters are verified
            //-----------------------------------------------------------------------
            if (GenPurposePartition1Size != _expGenPurposePartition1Size)
            {
                string text = string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}",
                    GenPurposePartition1Size, _expGenPurposePartition1Size);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if (GenPurposePartition2Size != _expGenPurposePartition2Size)
            {
                string text = string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}",
                    GenPurposePartition2Size, _expGenPurposePartition2Size);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if (GenPurposePartition3Size != _expGenPurposePartition3Size)
            {
                string text = string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}",
                    GenPurposePartition3Size, _expGenPurposePartition3Size);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if (GenPurposePartition4Size != _expGenPurposePartition4Size)
            {
                string text = string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}",
                    GenPurposePartition4Size, _expGenPurposePartition4Size);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)EnhGpp1Attr != _expEnhPart1Attribute)
            {
                string text = string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)EnhGpp1Attr, _expEnhPart1Attribute);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)EnhGpp2Attr != _expEnhPart2Attribute)
            {
                string text = string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)EnhGpp2Attr, _expEnhPart2Attribute);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)EnhGpp3Attr != _expEnhPart3Attribute)
            {
                string text = string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)EnhGpp3Attr, _expEnhPart3Attribute);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)EnhGpp4Attr != _expEnhPart4Attribute)
            {
                string text = string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)EnhGpp4Attr, _expEnhPart4Attribute);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)ExtGpp1Attr != _expExtAttributPart1)
            {
                string text = string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)ExtGpp1Attr, _expExtAttributPart1);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)ExtGpp2Attr != _expExtAttributPart2)
            {
                string text = string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)ExtGpp2Attr, _expExtAttributPart2);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)ExtGpp3Attr != _expExtAttributPart3)
            {
                string text = string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)ExtGpp3Attr, _expExtAttributPart3);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            if ((byte)ExtGpp4Attr != _expExtAttributPart4)
            {
                string text = string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                    (byte)ExtGpp4Attr, _expExtAttributPart4);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }

            // Run's two callers pass no second argument, so the completed bit is always checked
            // there.
            if (checkCompletionBit && ((byte)PartSettingCompleted != _expPartSetting))
            {
                string text = string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}",
                    (byte)PartSettingCompleted, _expPartSetting);
                throw new ViperException(AlgoFoundation.ErrorCodes.BadData, text);
            }
        }

        /// <summary>
        /// Copies the enhanced user area start, size and attribute from eCSD into the settings.
        /// Returns true when the area has a size or its enhanced bit is set; Run ORs the result
        /// into its enable decision.
        /// </summary>
        bool StoreEnhUserParameter()
        {

            byte enhUserAreaBit = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // Assembles the four bytes little-endian. For example, 0x00, 0x10, 0x00, 0x00 give
            // 0x1000.
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[137] << 8;
            EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[138] << 16;
            EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[139] << 24;

            EnhUserDataAreaSize = _emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize += (uint)_emmcEcsd.EcsdData[141] << 8;
            EnhUserDataAreaSize += (uint)_emmcEcsd.EcsdData[142] << 16;

            if (enhUserAreaBit == 0) EnhUSerAttr = SfValueEnhUser.Default;
            else EnhUSerAttr = SfValueEnhUser.Enhanced;

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, enhUserAreaBit, EnhUSerAttr);

            if (EnhUserDataAreaSize != 0 || EnhUSerAttr == SfValueEnhUser.Enhanced)
            {
                return true;
            }
            return false;
        }

            /// <summary>
            /// Copies the GPP1 size and attributes from eCSD into the settings. Returns true only
            /// for a nonzero size; attribute bits alone do not count. An extended attribute other
            /// than 0, 1 or 2 throws, and the properties already assigned keep their new values.
            /// </summary>
            bool StoreGen1UserParameter()
        {
            byte gen1Ext = (byte)(_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            // Shifted down to 0 or 1 for logging only; the property below is set from the
            // unshifted bit.
            int gen1Enh = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1;

            GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
            GenPurposePartition1Size += (uint)_emmcEcsd.EcsdData[144] << 8;
            GenPurposePartition1Size += (uint)_emmcEcsd.EcsdData[145] << 16;

            // Enhanced maps to 0x02, the register bit, rather than to the shifted value in
            // gen1Enh.
            EnhGpp1Attr = (SfValueEnhGpp1)((((_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) != 0)) ? 0x02 : 0x00);

            // Nibble values 3 to 15 have no enum member and end the load with an exception.
            if (gen1Ext == 0x00) ExtGpp1Attr = SfValueExtGpp1.Default;
            else if (gen1Ext == 0x01) ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
            else if (gen1Ext == 0x02) ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
            else
            {
                string text = string.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", gen1Ext);
                throw new ViperException(AlgoFoundation.ErrorCodes.FileNotFound, text);
            }
            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, gen1Enh, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, gen1Ext, ExtGpp1Attr);

            if (GenPurposePartition1Size != 0)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Same as StoreGen1UserParameter for GPP2, using the high nibble of eCSD[52] and bit 2 of
        /// eCSD[156].
        /// </summary>
        bool StoreGen2UserParameter()
        {
            // The high nibble is shifted down to 0-2 for the range check, while the matching enum
            // members keep the unshifted 0x10 and 0x20.
            byte gen2Ext = (byte)((_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask) >> 4);
            int gen2Enh = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask) >> 2;

            GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
            GenPurposePartition2Size += (uint)_emmcEcsd.EcsdData[147] << 8;
            GenPurposePartition2Size += (uint)_emmcEcsd.EcsdData[148] << 16;

            // Enhanced maps to 0x04, the eCSD[156] bit for GPP2.
            EnhGpp2Attr = (SfValueEnhGpp2)(gen2Enh == 0 ? 0x00 : 0x04);

            if (gen2Ext == 0x00) ExtGpp2Attr = SfValueExtGpp2.Default;
            else if (gen2Ext == 0x01) ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
            else if (gen2Ext == 0x02) ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
            else
            {
                string text = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", gen2Ext);
                throw new ViperException(AlgoFoundation.ErrorCodes.FileNotFound, text);
            }
            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, gen2Enh, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, gen2Ext, ExtGpp2Attr);

            if (GenPurposePartition2Size != 0)
            {
                return true;
            }
            return false;
        }

            /// <summary>
            /// Same as StoreGen1UserParameter for GPP3, using the low nibble of eCSD[53] and bit 3
            /// of eCSD[156].
            /// </summary>
            bool StoreGen3UserParameter()
        {
            byte gen3Ext = (byte)(_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            int gen3Enh = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask) >> 3;

            GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
            GenPurposePartition3Size += (uint)_emmcEcsd.EcsdData[150] << 8;
            GenPurposePartition3Size += (uint)_emmcEcsd.EcsdData[151] << 16;

            // Enhanced maps to 0x08, the eCSD[156] bit for GPP3.
            EnhGpp3Attr = (SfValueEnhGpp3)(gen3Enh == 0 ? 0x00 : 0x08);

            if (gen3Ext == 0x00) ExtGpp3Attr = SfValueExtGpp3.Default;
            else if (gen3Ext == 0x01) ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
            else if (gen3Ext == 0x02) ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
            else
            {
                string text = string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", gen3Ext);
                throw new ViperException(AlgoFoundation.ErrorCodes.FileNotFound, text);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, gen3Enh, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, gen3Ext, ExtGpp3Attr);

            if (GenPurposePartition3Size != 0)
            {
                return true;
            }
            return false;

        }
            /// <summary>
            /// Same as StoreGen1UserParameter for GPP4, using the high nibble of eCSD[53] and bit 4
            /// of eCSD[156].
            /// </summary>
            bool StoreGen4UserParameter()
        {
            // Shifted to 0-2 for the range check; the enum members keep 0x10 and 0x20.
            byte gen4Ext = (byte)((_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4);
            int gen4Enh = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask) >> 4;

            GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
            GenPurposePartition4Size += (uint)_emmcEcsd.EcsdData[153] << 8;
            GenPurposePartition4Size += (uint)_emmcEcsd.EcsdData[154] << 16;

            EnhGpp4Attr = (SfValueEnhGpp4)(gen4Enh == 0 ? 0x00 : 0x10);

            if (gen4Ext == 0x00) ExtGpp4Attr = SfValueExtGpp4.Default;
            else if (gen4Ext == 0x01) ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
            else if (gen4Ext == 0x02) ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
            else
            {
                string text = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", gen4Ext);
                throw new ViperException(AlgoFoundation.ErrorCodes.FileNotFound, text);
            }
            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, gen4Enh, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, gen4Ext, ExtGpp4Attr);

            if (GenPurposePartition4Size != 0)
            {
                return true;
            }
            return false;

        }

        #endregion


        #region Enums

        /// <summary>
        /// The Enhanced values are eCSD[156] bit positions (0x02, 0x04, 0x08 and 0x10 for GPP1 to
        /// GPP4), while the Description text shows each choice as 0x1. Keeping each member a
        /// separate bit is what lets the code add them into one register byte.
        /// </summary>
        public enum SfValueEnhGpp1 : int
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = 0x02
        }
        public enum SfValueEnhGpp2 : int
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = 0x04
        }
        public enum SfValueEnhGpp3 : int
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = 0x08
        }
        public enum SfValueEnhGpp4 : int
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = 0x10
        }

        /// <summary>
        /// Values 1 and 2 in the low nibble, as stored for GPP1 in eCSD[52].
        /// </summary>
        public enum SfValueExtGpp1 : int
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x02
        }
        /// <summary>
        /// High-nibble values 0x10 and 0x20, so this enum's byte cast can be added to
        /// SfValueExtGpp1 to form eCSD[52].
        /// </summary>
        public enum SfValueExtGpp2 : int
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }
        /// <summary>
        /// Low-nibble values, as stored for GPP3 in eCSD[53].
        /// </summary>
        public enum SfValueExtGpp3 : int
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x02
        }
        /// <summary>
        /// High-nibble values, added to SfValueExtGpp3 to form eCSD[53].
        /// </summary>
        public enum SfValueExtGpp4 : int
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// Enhanced is bit 0 of eCSD[156], so the value can be added to the partition enums.
        /// </summary>
        public enum SfValueEnhUser : int
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 0x01
        }

        /// <summary>
        /// The byte cast is compared directly with bit 0 of eCSD[155].
        /// </summary>
        public enum SfValuePartCompleted : int
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00,
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x01
        }
        #endregion
    }
}
