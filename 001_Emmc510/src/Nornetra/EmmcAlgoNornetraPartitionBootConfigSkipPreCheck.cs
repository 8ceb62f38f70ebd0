/*
 * Configures eMMC partitioning on a device under test by writing Extended CSD bytes with CMD6: the
 * enhanced user area start and size, four general-purpose partition sizes, enhanced and extended
 * attributes, an optional larger boot area and the partition-setting-completed bit. Run branches
 * on the job type in the shared EmmcParameters. For an AlterExtendedCsd job it checks device
 * support, skips all writes when the device already matches the configured properties, writes the
 * settings, power-cycles through the three injected IRun steps, then compares eCSD against the
 * properties. Validate checks the configured values against device limits and image sizes before a
 * job and stores the remaining usable user size back into the shared parameters. For a
 * user-support load with no job, the Store methods copy the device's current eCSD values into the
 * properties and switch Enabled on when anything is configured. Each device write follows one
 * pattern: CMD6, busy wait, then CMD13 with a switch-error check.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using System;
using ViperExceptions;

namespace eMMC510.Nornetra
{
    /// <summary>
    /// Implements IRun, where Run drives the device, and IOperation, where Validate, Put and the
    /// data accessors answer the host. The public properties are both the values written to the
    /// device and the values expected back when the device is verified after the power cycle.
    /// </summary>
    [Serializable]
    public class EmmcAlgoNornetraPartitionBootConfigSkipPreCheck : IRun, IOperation
    {
        #region Constants Configured by User

        /// <summary>
        /// Requires all three low bits of eCSD[160] to be set. Run compares the masked byte for
        /// equality with the mask, so a device reporting 0x05 gives masked 0x05, which is not 0x07,
        /// and is rejected.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x07;         // bit 2/1/0 - 0000 0111 - masking for partition support features
        /// <summary>
        /// Covers the five enhanced-attribute bits of eCSD[156]: the user area plus four
        /// general-purpose partitions. IsChipAlreadyConfigured compares this masked byte with the
        /// sum of the five Enh* enum values.
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0x1F;       // bit 0/1/2/3/4 - 0001 1111 - masking of partition attributes
        /// <summary>
        /// Bit 0 of eCSD[155]. Once it is set on the device, Run refuses to write new partition
        /// settings unless the device already matches the job exactly.
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;// bit 0 - masking to check if Partition Setting Completed has been already set to 1

        // enhancement masks
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01; // Enhanced Attribute for user area
        /// <summary>
        /// Each per-bit mask equals the Enhanced value of the matching SfValueEnh* enum.
        /// VerifyPartitionSettings can therefore compare the masked byte with the enum value
        /// directly, without shifting.
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;

        //  ext masks
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;// bit 0-3, gpp1 extended attribut -0000 1111
        /// <summary>
        /// The high-nibble masks are applied without shifting in VerifyPartitionSettings. That is
        /// why SfValueExtGpp2 and SfValueExtGpp4 carry values already shifted into bits 4 to 7
        /// (0x10, 0x20).
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;// bit 4-7, gpp2 extended attribut -1111 0000
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;// bit 0-3, gpp3 extended attribut -0000 1111
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;// bit 4-7, gpp4 extended attribut -1111 0000
        #endregion Constants Configured by User

        #region Private Fields
        /// <summary>
        /// One logger shared by all instances. Per-device messages carry _parms.DutId to tell the
        /// devices apart.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Card interface used for every CMD6, CMD13 and CMD8 exchange in this class.
        /// </summary>
        private readonly ISdApi _api;
        /// <summary>
        /// Shared job parameters: job and load type, DUT id, RCA, busy timeout, device geometry and
        /// image sizes. Validate also writes UsableUserPartitionSize back into it.
        /// </summary>
        private readonly EmmcParameters _parms;
        /// <summary>
        /// Source of the eCSD bytes (EcsdData) read by Run, IsChipAlreadyConfigured,
        /// VerifyPartitionSettings and the Store methods. No method here assigns into EcsdData.
        /// </summary>
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Power-down, power-up and card-init steps, which Run executes in that order after the
        /// completion bit is written, so that the device comes back with its new partition layout.
        /// </summary>
        private readonly IRun _powerDown;
        private readonly IRun _powerUp;
        private readonly IRun _initCard;
        #endregion Private Fields

        #region Constructor/Property/Configured
        /// <summary>
        /// The values of the Enh* enums are bit positions inside eCSD[156] rather than 0 and 1, so
        /// the five selections can be added together into the attribute byte. The Description text
        /// shows the logical flag value instead.
        /// </summary>
        public enum SfValueEnhUser
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 0x01
        }

        /// <summary>
        /// Enhanced = 0x02 is bit 1 of eCSD[156]. The description still reads 0x1 because it names
        /// the flag, not the bit.
        /// </summary>
        public enum SfValueEnhGpp1
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = 0x02
        }

        public enum SfValueEnhGpp2
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = 0x04
        }

        public enum SfValueEnhGpp3
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = 0x08
        }

        /// <summary>
        /// Enhanced = 0x10 is bit 4 of eCSD[156], equal to
        /// ECsd156PartitionEnhancedAttributGpp4Mask.
        /// </summary>
        public enum SfValueEnhGpp4
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = 0x10
        }

        /// <summary>
        /// Extended attribute codes for GPP1 sit in the low nibble of eCSD[52], so the values are
        /// the raw codes 0, 1 and 2.
        /// </summary>
        public enum SfValueExtGpp1
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00, // default
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x02
        }

        /// <summary>
        /// GPP2 shares eCSD[52] with GPP1 but uses the high nibble, so its values are pre-shifted:
        /// code 1 is 0x10 and code 2 is 0x20. Adding ExtGpp1Attr and ExtGpp2Attr yields the whole
        /// byte, for example 0x01 + 0x20 = 0x21.
        /// </summary>
        public enum SfValueExtGpp2
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00, // default
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// Same layout as SfValueExtGpp1, but for the low nibble of eCSD[53].
        /// </summary>
        public enum SfValueExtGpp3
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00, // default
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x02
        }

        /// <summary>
        /// High nibble of eCSD[53], pre-shifted in the same way as SfValueExtGpp2.
        /// </summary>
        public enum SfValueExtGpp4
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00, // default
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// Its numeric value, 0 or 1, is compared directly with bit 0 of eCSD[155] in
        /// IsChipAlreadyConfigured and VerifyPartitionSettings.
        /// </summary>
        public enum SfValuePartCompleted
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00, // default
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x01,
        }
        /// <summary>
        /// Optional, ModifiesDevice and RunSerial are fixed flags reported to the host.
        /// ModifiesDevice is true because Run issues CMD6 writes.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Run never reads Enabled. It is set by Put and by the no-job branch of Run. Validate uses
        /// it to decide whether data in an unsized partition is an error or only a note, and
        /// whether to add the FYI entry.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable",
            Description = "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]",
            Access = ConfigurationAccess.ToolAndBatch)]
        public bool Enabled { get; set; }

        public string Name => "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => true;

        /// <summary>
        /// Read-only text built once in the constructor from the two device factors that scale
        /// every partition size.
        /// </summary>
        [Configurable("Device Info:", Description = "It is providing the values for eCSD[221] and eCSD[224] for the selected device.", Access = ConfigurationAccess.ReadOnly)]
        public string EcsdDeviceInfo { get; set; }

        /// <summary>
        /// Written to eCSD[139:136] as four little-endian bytes. When a size is set, Validate
        /// requires it to be a multiple of one high-capacity unit (1024 times both device factors).
        /// When no size is set, it must be zero.
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", Presentation = ConfigurationPresentation.StringList,
           Description = "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ",
        GroupName = "Enhanced User Data Area setup -")]
        public uint EnhUserDataStartAddress { get; set; }

        /// <summary>
        /// Counted in high-capacity units. Validate converts it to pages by multiplying by 1024 and
        /// both device factors. SetupPartition writes it to eCSD[142:140] as three bytes.
        /// </summary>
        [Configurable("eCSD[143:140] - Enhanced user data area size - ENH_SIZE_MULT (R/W)", Presentation = ConfigurationPresentation.StringList,
            Description = "Multiplied with NUM_PARTITION and HC_WP_GRP_SIZE",
            GroupName = "Enhanced User Data Area setup -", IsFrequentlyUsed = true)]
        public uint EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Must be Enhanced when EnhUserDataAreaSize is nonzero and Default when it is zero.
        /// Validate reports either mismatch as an error.
        /// </summary>
        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[156] - Bit 0: Set enhanced attribute for User Area",
        GroupName = "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }

        /// <summary>
        /// Written as three bytes to eCSD[145:143]. Zero means SetupPartition sends no command for
        /// this partition.
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", Presentation = ConfigurationPresentation.StringList,
            Description = "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
        GroupName = "General Purpose Partition 1 setup -")]
        public uint GenPurposePartition1Size { get; set; }

       /// <summary>
       /// Enhanced and extended attributes are mutually exclusive per partition. Choosing Enhanced
       /// doubles the size that Validate checks against the device.
       /// </summary>
       [Configurable("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1",
        GroupName = "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

        [Configurable("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1",
        GroupName = "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", Presentation = ConfigurationPresentation.StringList,
            Description = "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
        GroupName = "General Purpose Partition 2 setup -")]
        public uint GenPurposePartition2Size { get; set; }

        [Configurable("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2",
        GroupName = "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

        [Configurable("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2",
        GroupName = "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", Presentation = ConfigurationPresentation.StringList,
            Description = "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
        GroupName = "General Purpose Partition 3 setup -")]
        public uint GenPurposePartition3Size { get; set; }

        [Configurable("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)", Presentation = ConfigurationPresentation.EnumList,
             Description = "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3",
        GroupName = "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

        [Configurable("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3",
        GroupName = "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", Presentation = ConfigurationPresentation.StringList,
             Description = "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
        GroupName = "General Purpose Partition 4 setup -")]
        public uint GenPurposePartition4Size { get; set; }

        [Configurable("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)", Presentation = ConfigurationPresentation.EnumList,
               Description = "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4",
        GroupName = "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

        [Configurable("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4",
        GroupName = "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        /// <summary>
        /// When false, the boot size is neither written nor compared with the device. Validate then
        /// insists that BootSizeMultiple stays at its constructor default.
        /// </summary>
        [Configurable("Increase Boot Area Size - Enable:",
            Description = "Increase Boot Area Size",
        GroupName = "Increase Boot Area Size")]
        public bool ModifyBootAreaSize { get; set; }

        [Configurable("Info:", Access = ConfigurationAccess.ReadOnly,
            Description = "BOOT_SIZE_MULTIPLE need to be set in increments of 4, which equals to an increment of 512kByte",
        GroupName = "Increase Boot Area Size")]
        public string BootSizeInfo { get; set; }

        /// <summary>
        /// Counted in units of 256 pages, which is 128 KB with 512-byte pages. Validate requires a
        /// multiple of 4 when the boot size is changed, so each step is 512 KB.
        /// </summary>
        [Configurable("eCSD[127:125] - BOOT_SIZE_MULTIPLE - 0-2", Presentation = ConfigurationPresentation.StringList,
            Description = "eCSD[127:125] - Boot Area Size 1 & 2 = value * 128kByte, in 512kByte increments",
        GroupName = "Increase Boot Area Size")]
        public uint BootSizeMultiple { get; set; }

        /// <summary>
        /// SetPartCompleted writes the bit whatever this value is. The property only decides what
        /// IsChipAlreadyConfigured and the post-write verification expect to read back.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)", Presentation = ConfigurationPresentation.EnumList,
            Description = "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }
        #endregion Constructor/Property/Configured

        #region Constructor
        /// <summary>
        /// Stores the collaborators and gives every configurable property a neutral default. Only
        /// BootSizeMultiple and EcsdDeviceInfo depend on _parms, so _parms must already describe
        /// the device when the instance is built.
        /// </summary>
        public EmmcAlgoNornetraPartitionBootConfigSkipPreCheck(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
                                                              IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            // default values
            ModifyBootAreaSize = false;
            // Converts the current boot partition size from pages to units of 256 pages. For
            // example, 8192 pages gives 32, which is 4 MB with 512-byte pages. Validate recomputes
            // the same expression to detect a change while ModifyBootAreaSize is off.
            BootSizeMultiple = (uint)(_parms.BaseAlgoRef.NumBoot1Pages / 256);
            BootSizeInfo = "BOOT_SIZE_MULTIPLE need to be set in increments of 4, which equals to an increment of 512kByte";
            EnhUserDataStartAddress = 0;
            EnhUserDataAreaSize = 0;
            GenPurposePartition1Size = 0;
            GenPurposePartition2Size = 0;
            GenPurposePartition3Size = 0;
            GenPurposePartition4Size = 0;
            EnhUSerAttr = SfValueEnhUser.Default;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;
            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;
            // The two factors are taken from _parms, not from EcsdData.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
        }
        #endregion Constructor

        #region Interface IRun

        /// <summary>
        /// Runs the operation - Skip the precheck for SR driveInit due to driveInit is run before this driver
        /// </summary>
        public void Run()
        {
            // Dispatches on the job type. Job types not listed here pass through without any
            // action.
            switch (_parms.JobType)
            {
                // Secure erase jobs leave the partition setup untouched and only log.
                case EcsdJobOperation.EraseSecure:
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;

                // Skip the precheck for SR driveInit due to driveInit is run before this driver
                case EcsdJobOperation.AlterExtendedCsd:
                    // All three partition support bits must be set. For example, a device
                    // reporting 0x03 gives masked 0x03, which is not 0x07, and the job stops
                    // before anything is written.
                    if (ECsd160PartitionSupportMask != (_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                    {
                        var message = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", ECsd160PartitionSupportMask, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));

                        // Thrown before any CMD6, so the device is left as it was.
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }

                    // When the device already matches every configured value, including the
                    // completion bit, the job ends here with no writes, power cycle or
                    // verification. This also lets a device whose completion bit is set pass, as
                    // long as it was configured exactly as requested.
                    if (IsChipAlreadyConfigured())
                        break;

                    // Reached only when the device differs from the job. A set completion bit
                    // means the partition settings are already finalised on the device, so the job
                    // fails with DeviceFullyProvisioned instead of writing.
                    if (ECsd155PartitionSettingCompletedMask == (_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                    {
                        var message = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ", 0x00, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));

                        throw new ViperException(ErrorCodes.DeviceFullyProvisioned, message);
                    }

                    // set high erase group definition
                    SetHighErasegroupDef();

                    // apply new settings
                    SetupPartition();

                    // apply new boot size partition setting
                    if (ModifyBootAreaSize)
                        SetupNewBootSize();

                    // notify chip setup is completed
                    SetPartCompleted();

                    // cycle power
                    Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                    // The power cycle follows SetPartCompleted so that the device restarts with
                    // the finalised partition settings. The three steps run in down, up, init
                    // order.
                    _powerDown.Run();
                    _powerUp.Run();
                    // The verification below reads _emmcEcsd.EcsdData rather than issuing its own
                    // CMD8. It therefore sees the new settings only if this init step refreshes
                    // that buffer.
                    _initCard.Run();

                    // verify new partition settings
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);

                    break;
                // For this job the partition settings are not written, only compared with the
                // device. Any mismatch throws ExtendedCsdConfigodeFail.
                case EcsdJobOperation.AlterBkops:
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                // With no job, the device's current partition configuration is loaded into the
                // properties, but only for user-support loads. Other load types leave everything
                // unchanged.
                case EcsdJobOperation.Non:
                    if (_parms.LoadType == LoadOperationFlag.UserSupport) //fix for DriveCal which just doesn't suppor this driver
                    {
                        bool ret = false;

                        // Mirrors the device's completion bit into the property first, because the
                        // enable decision below also depends on it.
                        PartSettingCompleted = (((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask)) == 0) ? SfValuePartCompleted.Default : SfValuePartCompleted.NotifyDevice0x1;

                        // Each Store call overwrites the matching properties from EcsdData and
                        // reports whether that area is configured. All five run as separate
                        // statements, so every property is refreshed. Any of them can throw
                        // NotSupported on an unknown extended attribute code.
                        ret |= StoreEnhUserParameter();
                        ret |= StoreGen1UserParameter();
                        ret |= StoreGen2UserParameter();
                        ret |= StoreGen3UserParameter();
                        ret |= StoreGen4UserParameter();

                        // Enabled ends true when any area has a size, the user area is enhanced,
                        // or the completion bit is set. For example, a blank device with all zero
                        // fields and bit 0 of eCSD[155] clear leaves it false.
                        if ((ret != false) || (PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1))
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
        #endregion Interface IRun

        #region Interface IOperation
        /// <summary>
        /// Returns true when at least one blocking error was added and false otherwise. Entries
        /// added without setting configErr, namely the notes and the FYI, are informational. Checks
        /// run in order: user area, GPP1 to GPP4, boot area, total size, completion bit. Each
        /// failing check adds its own entry rather than stopping.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool configErr = false;

            // Size in pages, where one unit is 1024 pages times both device factors. For example,
            // size 4 with HighCapEraseUnitSize 8 and HighCapWriteProtGroupeSize 1 gives 4 * 1024 *
            // 8 = 32768 pages. This value also feeds the total in usableSize.
            long enhSize = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

            if (enhSize != 0)
            {
                // EnhUserDataAreaMaxSize is compared with the raw unit count, not with the page
                // count.
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    errors.Add(new DriverValidationError(140, $"eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {EnhUserDataAreaSize} - Max Size {_parms.EnhUserDataAreaMaxSize} "));
                    configErr = true;
                }

                // Alignment is checked against one full unit in pages. With factors 8 and 1 the
                // start must be a multiple of 8192.
                if (EnhUserDataStartAddress % (1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize) != 0)
                {
                    errors.Add(new DriverValidationError(140,
                        $"eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize} "));
                    configErr = true;
                }

                // The start is compared with NumUserPages, so it is treated as a page number here.
                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, $"eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{EnhUserDataStartAddress} - Device Size:{_parms.NumUserPages}"));
                    configErr = true;
                }

                // Covers the end of the area. For example, start 8192 plus 32768 pages must not
                // pass NumUserPages.
                if (EnhUserDataStartAddress + enhSize > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140,
                        $"eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{EnhUserDataStartAddress} - Size in Pages:{EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize} - Device Size in Pages:{_parms.NumUserPages} "));
                    configErr = true;
                }

                // A nonzero size without the enhanced bit is rejected. The opposite case is
                // handled in the else branch.
                if (EnhUSerAttr == SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(159,
                        "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                    configErr = true;
                }
            }
            else
            {
                // With no size set, a leftover start address or enhanced bit is an error. This
                // keeps the values written later consistent with an absent user area.
                if (EnhUserDataStartAddress != 0)
                {
                    errors.Add(new DriverValidationError(139,
                        $"eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size"));
                    configErr = true;
                }

                if (EnhUSerAttr != SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(156,
                        "eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. "));
                    configErr = true;
                }
            }

            // Enhanced GPP1 counts twice in the size budget. For example, size 2 with factors 8
            // and 1 gives 16384 pages, or 32768 when Enhanced. The image check below uses the
            // undoubled size.
            long gpp1Size = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize *
                             (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1);

            if (gpp1Size != 0)
            {
                if (gpp1Size > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(143,
                        $"eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{gpp1Size} - Device Size:{_parms.NumUserPages}"));
                    configErr = true;
                }

                // A partition may carry an enhanced or an extended attribute, but not both.
                if ((EnhGpp1Attr != SfValueEnhGpp1.Default) && (ExtGpp1Attr != SfValueExtGpp1.Default))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    configErr = true;
                }

                // Data already assigned to GPP1 must fit into the partition being created. Both
                // sides are compared in pages, without the enhanced doubling.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    var isize = (ulong)(GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize);

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > (long)isize)
                    {
                        errors.Add(new DriverValidationError(143, $"Data in General Purpose Partition 1 of 0x{_parms.BaseAlgoRef.ActualImageSizesGeneralUser1:X} pages exceeds the General Purpose Partition 1 size of 0x{isize:X} pages"));
                        configErr = true;
                    }
                }
            }
            else
            {
                if (EnhGpp1Attr != SfValueEnhGpp1.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                    configErr = true;
                }

                if (ExtGpp1Attr != SfValueExtGpp1.Default)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                    configErr = true;
                }

                // Data for an unsized partition is an error only when this operation is enabled.
                // Otherwise a non-blocking note is added, since the partition may already exist on
                // the device.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(143, $"eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                        configErr = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(143, $"Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // GPP2 to GPP4 repeat the GPP1 checks with their own size, attribute and image fields.
            long gpp2Size = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize *
                             (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1);

            if (gpp2Size != 0)
            {

                if (gpp2Size > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(143,
                        $"eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{gpp2Size} - Device Size:{_parms.NumUserPages}"));
                    configErr = true;
                }

                if ((EnhGpp2Attr != SfValueEnhGpp2.Default) && (ExtGpp2Attr != SfValueExtGpp2.Default))
                {
                    errors.Add(new DriverValidationError(53,
                        "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    var isize = (ulong)(GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize);

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > (long)isize)
                    {
                        errors.Add(new DriverValidationError(146, $"Data in General Purpose Partition 2 of 0x{_parms.BaseAlgoRef.ActualImageSizesGeneralUser2:X} pages exceeds the General Purpose Partition 2 size of 0x{isize:X} pages"));
                        configErr = true;
                    }
                }
            }
            else
            {
                if (EnhGpp2Attr != SfValueEnhGpp2.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                    configErr = true;
                }

                if (ExtGpp2Attr != SfValueExtGpp2.Default)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(146, $"eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it."));
                        configErr = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(146, $"Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            long gpp3Size = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize *
                             (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1);

            if (gpp3Size != 0)
            {
                if (gpp3Size > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(149,
                        $"eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{gpp3Size} - Device Size:{_parms.NumUserPages}"));
                    configErr = true;
                }

                if ((EnhGpp3Attr != SfValueEnhGpp3.Default) && (ExtGpp3Attr != SfValueExtGpp3.Default))
                {
                    errors.Add(new DriverValidationError(54,
                        "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    var isize = (ulong)(GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize);

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > (long)isize)
                    {
                        errors.Add(new DriverValidationError(149, $"Data in General Purpose Partition 3 of 0x{_parms.BaseAlgoRef.ActualImageSizesGeneralUser3:X} pages exceeds the General Purpose Partition 3 size of 0x{isize:X} pages"));
                        configErr = true;
                    }
                }
            }
            else
            {
                if (EnhGpp3Attr != SfValueEnhGpp3.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                    configErr = true;
                }

                if (ExtGpp3Attr != SfValueExtGpp3.Default)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(149, $"eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it."));
                        configErr = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(149, $"Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            long gpp4Size = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize *
                             (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1);

            if (gpp4Size != 0)
            {
                if (gpp4Size > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(152,
                        $"eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{gpp4Size} - Device Size:{_parms.NumUserPages}"));
                    configErr = true;
                }

                if ((EnhGpp4Attr != SfValueEnhGpp4.Default) && (ExtGpp4Attr != SfValueExtGpp4.Default))
                {
                    errors.Add(new DriverValidationError(54,
                        "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    var isize = (ulong)(GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize);

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > (long)isize)
                    {
                        errors.Add(new DriverValidationError(152, $"Data in General Purpose Partition 4 of 0x{_parms.BaseAlgoRef.ActualImageSizesGeneralUser4:X} pages exceeds the General Purpose Partition 4 size of 0x{isize:X} pages"));
                        configErr = true;
                    }
                }
            }
            else
            {
                if (EnhGpp4Attr != SfValueEnhGpp4.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                    configErr = true;
                }

                if (ExtGpp4Attr != SfValueExtGpp4.Default)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(152, $"eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it."));
                        configErr = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(152, $"Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // With boot resizing on, BootSizeMultiple must be a multiple of 4, must not be below
            // the current boot size, and must be at most 0x400.
            if (ModifyBootAreaSize)
            {
                // For example, 0x22 fails and 0x24 passes.
                if ((BootSizeMultiple % 4) != 0)
                {
                    errors.Add(new DriverValidationError(125,
                        $"Boot Size Multiple needs to be in increment of 4 in 512kBytes - Value: 0x{BootSizeMultiple:X}"));
                    configErr = true;
                }

                // Shrinking is refused. The current size, NumBoot1Pages / 256 (for example 32 for
                // 8192 pages), is the lower bound.
                if (BootSizeMultiple < _parms.BaseAlgoRef.NumBoot1Pages / 256)
                {
                    errors.Add(new DriverValidationError(125,
                        $"Boot Size Multiple 0x{BootSizeMultiple:X} can not be smaller than initial size of: 0x{_parms.BaseAlgoRef.NumBoot1Pages / 256:X}"));
                    configErr = true;
                }

                // 0x400 units of 128 KB is 128 MB, the ceiling named in the message.
                if (BootSizeMultiple > 0x400)
                {
                    errors.Add(new DriverValidationError(125,
                        $"BootSizeMultiple exceeds the max size of 0x400 - 128MByte - Value: 0x{BootSizeMultiple:X}"));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesBoot1 != 0)
                {
                    // Converts BootSizeMultiple back to pages, for example 0x40 * 256 = 16384
                    // pages. Both boot images are compared with this same size.
                    var bsize = (ulong)(BootSizeMultiple * 256);

                    if (_parms.BaseAlgoRef.ActualImageSizesBoot1 > (long)bsize)
                    {
                        // Image sizes are in pages. The message multiplies both sides by 512 to
                        // print bytes.
                        errors.Add(new DriverValidationError(125, $"Data in Boot Partition 1 of 0x{_parms.BaseAlgoRef.ActualImageSizesBoot1 * 512:X} exceeds the Boot Partition 1 size of 0x{bsize * 512:X}."));
                        configErr = true;
                    }
                }

                if (_parms.BaseAlgoRef.ActualImageSizesBoot2 != 0)
                {
                    var bsize = (ulong)(BootSizeMultiple * 256);

                    if (_parms.BaseAlgoRef.ActualImageSizesBoot2 > (long)bsize)
                    {
                        errors.Add(new DriverValidationError(125, $"Data in Boot Partition 2 of 0x{_parms.BaseAlgoRef.ActualImageSizesBoot2 * 512:X} exceeds the Boot Partition 2 size of 0x{bsize * 512:X}."));
                        configErr = true;
                    }
                }
            }
            else
            {
                // Without resizing, any change from the constructor default is an error, and the
                // images are checked against the current NumBoot1Pages.
                if (BootSizeMultiple != (uint)(_parms.BaseAlgoRef.NumBoot1Pages / 256))
                {
                    errors.Add(new DriverValidationError(125, $"Boot Size Multiple default was changed but setup is not enabled."));
                    configErr = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesBoot1 != 0)
                {
                    var bsize = _parms.BaseAlgoRef.NumBoot1Pages;

                    if (_parms.BaseAlgoRef.ActualImageSizesBoot1 > bsize)
                    {
                        errors.Add(new DriverValidationError(125, $"Data in Boot Partition 1 of 0x{_parms.BaseAlgoRef.ActualImageSizesBoot1 * 512:X} exceeds the Boot Partition 1 size of 0x{bsize * 512:X}."));
                        configErr = true;
                    }
                }

                // Boot partition 2 is also checked against NumBoot1Pages, so both boot areas are
                // measured with the boot 1 size.
                if (_parms.BaseAlgoRef.ActualImageSizesBoot2 != 0)
                {
                    var bsize = _parms.BaseAlgoRef.NumBoot1Pages;

                    if (_parms.BaseAlgoRef.ActualImageSizesBoot2 > bsize)
                    {
                        errors.Add(new DriverValidationError(125, $"Data in Boot Partition 2 of 0x{_parms.BaseAlgoRef.ActualImageSizesBoot2 * 512:X} exceeds the Boot Partition 2 size of 0x{bsize * 512:X}."));
                        configErr = true;
                    }
                }
            }

            // Sum of all pages taken from the user area, with enhanced GPPs counted double. When
            // the sum exceeds the device, UsableUserPartitionSize keeps its previous value.
            var usableSize = enhSize + gpp1Size + gpp2Size + gpp3Size + gpp4Size;
            if (usableSize > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513,
                    $"Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{usableSize} - Device Size:{_parms.NumUserPages}"));
                configErr = true;
            }
            else
            {
                // For example, 100000 user pages with 32768 taken leaves 67232 published for other
                // operations.
                _parms.UsableUserPartitionSize = _parms.NumUserPages - usableSize;
            }

            // When any partitioning feature is requested, the completion bit must be requested
            // too. A disabled operation only gets the FYI entry, which does not count as an error.
            if ((EnhUserDataAreaSize != 0) ||
                (GenPurposePartition1Size != 0) ||
                (GenPurposePartition2Size != 0) ||
                (GenPurposePartition3Size != 0) ||
                (GenPurposePartition4Size != 0) ||
                (ModifyBootAreaSize != false))
            {
                if (!Enabled)
                    errors.Add(new DriverValidationError(52, $"FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));

                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    // This is the only blocking error in this block. The FYI entry above never
                    // sets configErr.
                    errors.Add(new DriverValidationError(155, "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    configErr = true;
                }        
            }

            return configErr;
        }
        /// <summary>
        /// Adds no entries and reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// GetData, PutData and Get carry no data for this operation and return null whatever the
        /// input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// The host commands algo_read and algo_lfm switch the operation on. Any other text,
        /// including null, returns "unknown command" and leaves Enabled as it is.
        /// </summary>
        public string Put(string cmd)
        {
            string retVal = "unknown command";

            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                retVal = "ok";
            }
            return retVal;
        }
        #endregion Interface IOperation

        #region Private Methods
        /// <summary>
        /// Sends one set-bits CMD6 on the erase group definition byte. Run calls this ahead of
        /// SetupPartition. A busy timeout or a switch error throws, and no partition bytes have
        /// been written at that point.
        /// </summary>
        private void SetHighErasegroupDef()
        {
            {
                // CMD6 argument layout: bits 25:24 are the access mode, 23:16 the eCSD index and
                // 15:8 the value. 0x01AF_0100 is access 01 (set bits), index 0xAF = 175, value
                // 0x01.
                uint comcmd6 = 0x01AF_0100;                   // cmd6 according to nornetra

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6, SdResponseType.Format1B);
                // WaitForCardNotBusy returning true is treated as a timeout here and in every
                // other write of this class.
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set High-density earse group definition - Time out error.");
                }

                // CMD13 status byte 0 holds status bits 7:0. Bit 7 (0x80) is SWITCH_ERROR, which
                // the device sets when it rejected the preceding CMD6.
                var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    // Logs the four status bytes most significant first, so the printed value
                    // reads as the 32-bit card status.
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                    string message = string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId);
                    throw new ViperException(ErrorCodes.InitializeCard, message);
                }
            }
        }
        /// <summary>
        /// Returns true only when the device eCSD already holds exactly the job's values: boot size
        /// (if resizing is on), all four GPP sizes, both extended-attribute bytes, enhanced start,
        /// size and attribute bits, and the completion bit. The first difference returns false. It
        /// reads EcsdData as loaded before Run and prints both sides to the console.
        /// </summary>
        private bool IsChipAlreadyConfigured()
        {
            // Multi-byte eCSD fields are little-endian, with index 125 as the low byte. For
            // example, bytes 0x20, 0x00, 0x00 give 0x20.
            uint bootareasize = (uint)(_emmcEcsd.EcsdData[125] + (_emmcEcsd.EcsdData[126] << 8) + (_emmcEcsd.EcsdData[127] << 16));
            long enhStartArea = _emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8) + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24);
            uint enhSize = (uint)(_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16));
            uint gpp1Size = (uint)(_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16));
            uint gpp2Size = (uint)(_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16));
            uint gpp3Size = (uint)(_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16));
            uint gpp4Size = (uint)(_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16));
            byte enhAttr = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionAttributeMask);
            byte settingComplete = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);
            // The Enh* values are distinct bits, so adding them equals OR-ing them. For example,
            // user Enhanced (0x01) plus GPP3 Enhanced (0x08) gives 0x09, which is compared with
            // eCSD[156] masked to 0x1F.
            byte configEnhUser = (byte)((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr);
            // Because the GPP2 and GPP4 values sit in the high nibble, these sums rebuild the full
            // eCSD[52] and eCSD[53] bytes. They are compared with all eight bits of the device
            // byte.
            byte configExt1_2 = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr);
            byte configExt3_4 = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr);

            // Job values are printed first and device values second, in matching order, so a
            // mismatch can be read off the console.
            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:0x{1:X} - GPP1-Size:0x{2:X} - GPP1-Size:0x{3:X} - GPP1-Size:0x{4:X}", _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size,
                GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1:0x{1:X} - GPP Ext Attribute2:0x{2:X} - Enh Attribute: {3} ", _parms.DutId, configExt1_2, configExt3_4, configEnhUser);
            Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start:0x{1:X} - Size:0x{2:X}", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);
            Console.WriteLine("DUT{0}  - Job settings - Boot Area Multiple: 0x{1:X}", _parms.DutId, BootSizeMultiple);

            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP1-Size:0x{2:X} - GPP1-Size:0x{3:X} - GPP1-Size:0x{4:X}", _parms.DutId, gpp1Size, gpp2Size, gpp3Size, gpp4Size);
            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: 0x{1:X} - GPP Ext Attribute2: 0x{2:X} - Enh Attribute: {3} ", _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53], enhAttr);
            Console.WriteLine("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Complete:{3}", _parms.DutId, enhStartArea, enhSize, settingComplete);
            Console.WriteLine("DUT{0}  - From device  - Boot Area Multiple: 0x{1:X}", _parms.DutId, bootareasize);

            // The boot size is compared only when the job resizes it. Otherwise any device boot
            // size is accepted.
            if (ModifyBootAreaSize)
                if (BootSizeMultiple != bootareasize)
                    return false;

            // GPP sizes are compared in raw units, as held both in the properties and in eCSD.
            if ((GenPurposePartition1Size != gpp1Size) ||
                (GenPurposePartition2Size != gpp2Size) ||
                (GenPurposePartition3Size != gpp3Size) ||
                (GenPurposePartition4Size != gpp4Size))
                return false;

            if ((_emmcEcsd.EcsdData[52] != configExt1_2) || (_emmcEcsd.EcsdData[53] != configExt3_4))
                return false;

            if ((EnhUserDataStartAddress != enhStartArea) ||
                (EnhUserDataAreaSize != enhSize) ||
                (configEnhUser != enhAttr))
                return false;

            // A job asking for the completion bit therefore never matches a device that has not
            // set it yet, and the write path runs.
            if ((byte)PartSettingCompleted != settingComplete)
                return false;

            Logger.Info("DUT{0}  - Partitions configuration does match job settings ", _parms.DutId);
            return true;
        }
        /// <summary>
        /// Sends CMD8 and reads the 512-byte eCSD into _emmcEcsd.EcsdTempData. A failed transfer
        /// throws with ErrorCodes.General.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            var rslt = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);

            if (rslt.Fail)
            {
                throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
            }
        }
        /// <summary>
        /// Writes the layout one eCSD byte per CMD6 in this order: GPP1 to GPP4 sizes, enhanced
        /// start, enhanced size, then eCSD[156], eCSD[52] and eCSD[53]. Areas with size zero and
        /// attribute bytes of zero are skipped, so the device keeps whatever it holds there. The
        /// first failing write throws, and bytes written before it stay written.
        /// </summary>
        private void SetupPartition()
        {
            // Scratch argument buffer reused by every block. It has four slots because the start
            // address has four bytes.
            uint[] comcmd6 = new uint[4];

            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);
                // Each byte of the 24-bit size goes to its own index 143, 144 or 145 (0x8F to
                // 0x91) with access 03 (write byte) and the byte in bits 15:8. For example, size
                // 0x000102 gives 0x038F_0200, 0x0390_0100 and 0x0391_0000.
                comcmd6[0] = 0x038F_0000 + ((GenPurposePartition1Size & 0xFF) << 8);
                comcmd6[1] = 0x0390_0000 + (((GenPurposePartition1Size >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x0391_0000 + (((GenPurposePartition1Size >> 16) & 0xFF) << 8);

                // All three bytes are written, even zero ones, so a size below 256 still sets the
                // upper bytes to zero.
                for (uint i = 0; i < 3; i++)
                {
                    // CMD6 uses an R1b response, so the card stays busy until the byte is
                    // programmed. The busy wait must end before CMD13 reads the status.
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition Size 1 - Time out error.");
                    }
                    // CMD13 is addressed with the card's RCA from _parms. Its response carries the
                    // card status used for the switch-error check.
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);

                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        // Cnt is the loop index, i.e. which byte of the value (0 = low) was
                        // rejected.
                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }
            }

            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);
                // GPP2 size bytes go to eCSD 146 to 148 (0x92 to 0x94).
                comcmd6[0] = 0x0392_0000 + ((GenPurposePartition2Size & 0xFF) << 8);
                comcmd6[1] = 0x0393_0000 + (((GenPurposePartition2Size >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x0394_0000 + (((GenPurposePartition2Size >> 16) & 0xFF) << 8);

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition Size 2 - Time out error.");
                    }
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);

                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }
            }

            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition3Size);
                // GPP3 size bytes go to eCSD 149 to 151 (0x95 to 0x97).
                comcmd6[0] = 0x0395_0000 + ((GenPurposePartition3Size & 0xFF) << 8);
                comcmd6[1] = 0x0396_0000 + (((GenPurposePartition3Size >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x0397_0000 + (((GenPurposePartition3Size >> 16) & 0xFF) << 8);

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition Size 3 - Time out error.");
                    }
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);

                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }
            }

            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition4Size);
                // GPP4 size bytes go to eCSD 152 to 154 (0x98 to 0x9A).
                comcmd6[0] = 0x0398_0000 + ((GenPurposePartition4Size & 0xFF) << 8);
                comcmd6[1] = 0x0399_0000 + (((GenPurposePartition4Size >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x039A_0000 + (((GenPurposePartition4Size >> 16) & 0xFF) << 8);

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition Size 4 - Time out error.");
                    }
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);

                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }
            }

            // Start and size are written only when a size is set. Validate requires the start to
            // be zero in the other case.
            if (EnhUserDataAreaSize != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);
                // The start address is a 32-bit value split over eCSD 136 to 139 (0x88 to 0x8B),
                // low byte first. For example, 0x00012000 gives the bytes 0x00, 0x20, 0x01 and
                // 0x00.
                comcmd6[0] = 0x0388_0000 + ((EnhUserDataStartAddress & 0xFF) << 8);
                comcmd6[1] = 0x0389_0000 + (((EnhUserDataStartAddress >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x038A_0000 + (((EnhUserDataStartAddress >> 16) & 0xFF) << 8);
                comcmd6[3] = 0x038B_0000 + (((EnhUserDataStartAddress >> 24) & 0xFF) << 8);

                for (uint i = 0; i < 4; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set Enhanced User Area Start Address - Time out error.");
                    }
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);

                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }

                // The size is split over eCSD 140 to 142 (0x8C to 0x8E). Slot 3 still holds a
                // start-address argument, but this three-step loop does not send it.
                comcmd6[0] = 0x038C_0000 + ((EnhUserDataAreaSize & 0xFF) << 8);
                comcmd6[1] = 0x038D_0000 + (((EnhUserDataAreaSize >> 8) & 0xFF) << 8);
                comcmd6[2] = 0x038E_0000 + (((EnhUserDataAreaSize >> 16) & 0xFF) << 8);

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set Enhanced User Area Size - Time out error.");
                    }
                    var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                        string message = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataAreaSize, i);
                        throw new ViperException(ErrorCodes.InitializeCard, message);
                    }
                }
            }

            // Set Enhanced Attribute
            var enhPart = (int)EnhGpp1Attr + (int)EnhGpp2Attr + (int)EnhGpp3Attr + (int)EnhGpp4Attr + (int)EnhUSerAttr;
            // The combined byte is written only when at least one enhanced bit is chosen. For
            // example, user and GPP2 give 0x05 and the argument 0x039C_0500.
            if (enhPart != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, enhPart);
                // enhPart * 256 places the combined bit byte into argument bits 15:8 for index 0x9C
                // (156).
                comcmd6[0] = (uint)(0x039C_0000 + (enhPart * 256));

                // One CMD6 covers all five enhanced selections because they share eCSD[156].
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[0], SdResponseType.Format1B);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set Enhancement attributes - Time out error.");
                }

                var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    string message = string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId);
                    throw new ViperException(ErrorCodes.InitializeCard, message);
                }
            }

            // Set Extended attribute
            if (ExtGpp1Attr != 0 || ExtGpp2Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8);
                // ExtGpp1Attr plus ExtGpp2Attr forms the whole of eCSD[52] (index 0x34). For
                // example, SystemCode for GPP1 and NonPersistant for GPP2 give 0x21 and the
                // argument 0x0334_2100.
                comcmd6[0] = (uint)(0x0334_0000 + (((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8));

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[0], SdResponseType.Format1B);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.");
                }

                var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    string message = string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId);
                    throw new ViperException(ErrorCodes.InitializeCard, message);
                }
            }

            // Same for GPP3 and GPP4 into eCSD[53] (index 0x35). The byte is written when either
            // attribute is non-default.
            if (ExtGpp3Attr != 0 || ExtGpp4Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8);
                comcmd6[0] = (uint)(0x0335_0000 + (((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8));

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[0], SdResponseType.Format1B);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.");
                }

                var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    string message = string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId);
                    throw new ViperException(ErrorCodes.InitializeCard, message);
                }
            }
        }
        /// <summary>
        /// Writes BootSizeMultiple to eCSD 125 to 127 (0x7D to 0x7F), low byte first, one CMD6 per
        /// byte with the same busy and switch-error checks. Run calls it only when
        /// ModifyBootAreaSize is true, and before the completion bit is set.
        /// </summary>
        private void SetupNewBootSize()
        {
            uint[] comcmd6 = new uint[3];

            // For example, 0x40 yields 0x037D_4000, 0x037E_0000 and 0x037F_0000. For values up to
            // 0x400 the third byte is zero, but it is still written.
            comcmd6[0] = 0x037D_0000 + ((BootSizeMultiple & 0xFF) << 8);
            comcmd6[1] = 0x037E_0000 + (((BootSizeMultiple >> 8) & 0xFF) << 8);
            comcmd6[2] = 0x037F_0000 + (((BootSizeMultiple >> 16) & 0xFF) << 8);

            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6[i], SdResponseType.Format1B);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set BootSizeMultiple - Time out error.");
                }

                var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    string message = string.Format("DUT{0}: CMD6 - Switch error - Setting BootSizeMultiple - Size:{1} - Cnt:{2} ", _parms.DutId, BootSizeMultiple, i);
                    throw new ViperException(ErrorCodes.InitializeCard, message);
                }
            }
        }
        /// <summary>
        /// Sets bit 0 of eCSD[155] (index 0x9B, access 01 set bits), finalising the partition
        /// settings. Run calls it after every partition and boot write and power-cycles right
        /// after. Unlike the other writers, a switch error here is thrown without logging the CMD13
        /// status.
        /// </summary>
        private void SetPartCompleted()
        {
            uint comcmd6 = 0x019B_0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, comcmd6, SdResponseType.Format1B);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.General, $"DUT{_parms.DutId}: CMD6 - Set Partition Settings Completed - Time out error.");
            }
            var resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Format1);
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                string message = string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId);
                throw new ViperException(ErrorCodes.InitializeCard, message);
            }
        }
        /// <summary>
        /// Decodes the partition fields from the given eCSD bytes and compares them with the
        /// properties in a fixed order. The first mismatch throws ExtendedCsdConfigodeFail with the
        /// expected and device values. Boot size is checked only with ModifyBootAreaSize, and the
        /// completion bit only when checkCompletionBit is true, the default used by both calls in
        /// Run.
        /// </summary>
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            uint bootBankSize = (uint)(ecsdData[125] + (ecsdData[126] << 8) + (ecsdData[127] << 16));
            int enhStartArea = ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);
            uint enhSize = (uint)(ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16));
            long gppSize1 = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);
            long gppSize2 = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);
            long gppSize3 = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);
            long gppSize4 = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);
            // Masked bits keep their position. For example, eCSD[156] = 0x05 gives enhAttr0 = 0x01
            // and enhAttr2 = 0x04, equal to the Enhanced values of the matching enums.
            byte enhAttr0 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            byte enhAttr1 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask);
            byte enhAttr2 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask);
            byte enhAttr3 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask);
            byte enhAttr4 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask);
            byte expAttr1 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            // expAttr2 and expAttr4 stay in the high nibble, matching the pre-shifted
            // SfValueExtGpp2 and SfValueExtGpp4 values such as 0x20.
            byte expAttr2 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            byte expAttr3 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte expAttr4 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);
            byte settingComplete = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);

            // Device values are logged before any check, so the log holds the full state even when
            // a check throws.
            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}", _parms.DutId, enhStartArea, enhSize, enhAttr0, settingComplete);
            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}", _parms.DutId, gppSize1, gppSize2, gppSize3, gppSize4);
            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} - BootSize[127-125]:0x{4:X} ", _parms.DutId, ecsdData[52], ecsdData[53]
                , ecsdData[156], bootBankSize);

            // Check - Enhanced start address
            if (EnhUserDataStartAddress != enhStartArea)
            {
                var message = string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}",
                                            EnhUserDataStartAddress, enhStartArea);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Enhanced user data size
            if (EnhUserDataAreaSize != enhSize)
            {
                var message = string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}",
                                            EnhUserDataAreaSize, enhSize);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Enhanced user data area attribute
            if ((byte)EnhUSerAttr != enhAttr0)
            {
                var message = string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)EnhUSerAttr, enhAttr0);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 1 size
            if (GenPurposePartition1Size != gppSize1)
            {
                var message = string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}",
                                            GenPurposePartition1Size, gppSize1);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 2 size
            if (GenPurposePartition2Size != gppSize2)
            {
                var message = string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}",
                                            GenPurposePartition2Size, gppSize2);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 3 size
            if (GenPurposePartition3Size != gppSize3)
            {
                var message = string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}",
                                            GenPurposePartition3Size, gppSize3);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 4 size
            if (GenPurposePartition4Size != gppSize4)
            {
                var message = string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}",
                                            GenPurposePartition4Size, gppSize4);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 1 attribute
            if ((byte)EnhGpp1Attr != enhAttr1)
            {
                var message = string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)EnhGpp1Attr, enhAttr1);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 2 attribute
            if ((byte)EnhGpp2Attr != enhAttr2)
            {
                var message = string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                               (byte)EnhGpp2Attr, enhAttr2);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 3 attribute
            if ((byte)EnhGpp3Attr != enhAttr3)
            {
                var message = string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)EnhGpp3Attr, enhAttr3);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 4 attribute
            if ((byte)EnhGpp4Attr != enhAttr4)
            {
                var message = string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)EnhGpp4Attr, enhAttr4);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Extended 1 attribute
            if ((byte)ExtGpp1Attr != expAttr1)
            {
                var message = string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)ExtGpp1Attr, expAttr1);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - extended 2 attribute
            if ((byte)ExtGpp2Attr != expAttr2)
            {
                var message = string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)ExtGpp2Attr, expAttr2);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 3 attribute
            if ((byte)ExtGpp3Attr != expAttr3)
            {
                var message = string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)ExtGpp3Attr, expAttr3);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Gpp 4 attribute
            if ((byte)ExtGpp4Attr != expAttr4)
            {
                var message = string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                                            (byte)ExtGpp4Attr, expAttr4);

                throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
            }

            // Check - Boot area bank size
            if (ModifyBootAreaSize)
            {
                // The boot size is compared only when this job changed it.
                if (BootSizeMultiple != bootBankSize)
                {
                    var message = string.Format("eCSD[127-125]:  Boot Size Multiple is not a match - Expected: 0x{0:X} - from eMMC 0x{1:X}",
                                                BootSizeMultiple, bootBankSize);

                    throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
                }
            }

            // Check - Partition setting completed bit
            if (checkCompletionBit)
            {
                // Compares the property (0 or 1) with bit 0 of eCSD[155]. Validate requires
                // NotifyDevice0x1 whenever any partition feature is set.
                if ((byte)PartSettingCompleted != settingComplete)
                {
                    var message = string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}",
                                                (byte)PartSettingCompleted, settingComplete);

                    throw new ViperException(ErrorCodes.ExtendedCsdConfigodeFail, message);
                }
            }
        }
        /// <summary>
        /// Copies the enhanced user start, the size and bit 0 of eCSD[156] from EcsdData into the
        /// properties. Returns true when the device has a size or the enhanced bit set.
        /// </summary>
        private bool StoreEnhUserParameter()
        {
            byte enhAttr = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // Rebuilds the 32-bit little-endian start address from bytes 136 to 139. For example,
            // 0x00, 0x20, 0x01, 0x00 gives 0x12000.
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[137] << 8);
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[138] << 16);
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[139] << 24);

            EnhUserDataAreaSize = _emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize += (uint)(_emmcEcsd.EcsdData[141] << 8);
            EnhUserDataAreaSize += (uint)(_emmcEcsd.EcsdData[142] << 16);

            // Nonzero becomes Enhanced (value 1) and zero becomes Default.
            EnhUSerAttr = (SfValueEnhUser)(enhAttr == 0x00 ? 0 : 1);

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, enhAttr, EnhUSerAttr);

            // An enhanced bit without a size still counts as configured.
            if ((EnhUserDataAreaSize != 0) || (EnhUSerAttr == SfValueEnhUser.Enhanced))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Loads the GPP1 size, enhanced bit and extended code into the properties. Returns true
        /// only for a nonzero size, so an attribute without a size does not count.
        /// </summary>
        private bool StoreGen1UserParameter()
        {
            byte extAttrGpp1 = (byte)(_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            // Shifted to 0 or 1 only for the log line. The property is set from the unshifted mask
            // test below.
            int enhAttrGpp1 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1;

            GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
            GenPurposePartition1Size += (uint)(_emmcEcsd.EcsdData[144] << 8);
            GenPurposePartition1Size += (uint)(_emmcEcsd.EcsdData[145] << 16);

            EnhGpp1Attr = ((_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) != 0) ? SfValueEnhGpp1.Enhanced : SfValueEnhGpp1.Default;

            // Only codes 0 to 2 map to enum values. Any other nibble, for example 0x3, throws
            // NotSupported and stops the no-job load.
            if (extAttrGpp1 == 0x00)
                ExtGpp1Attr = SfValueExtGpp1.Default;
            else if (extAttrGpp1 == 0x01)
                ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
            else if (extAttrGpp1 == 0x02)
                ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
            else
                throw new ViperException(ErrorCodes.NotSupported, $"eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{extAttrGpp1:X} - must be between 0 and 2 ");

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp1, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrGpp1, ExtGpp1Attr);

            if (GenPurposePartition1Size != 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Same as GPP1, but using the high nibble of eCSD[52] and bit 2 of eCSD[156].
        /// </summary>
        private bool StoreGen2UserParameter()
        {
            // Shifted down to the code 0 to 2 for the comparisons, then mapped to the pre-shifted
            // enum. For example, eCSD[52] = 0x21 gives code 2 and NonPersistant0x2 (0x20).
            byte extAttrGpp2 = (byte)((_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask) >> 4);
            int enhAttrGpp2 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask) >> 2;

            GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
            GenPurposePartition2Size += (uint)(_emmcEcsd.EcsdData[147] << 8);
            GenPurposePartition2Size += (uint)(_emmcEcsd.EcsdData[148] << 16);

            EnhGpp2Attr = (enhAttrGpp2 != 0x00) ? SfValueEnhGpp2.Enhanced : SfValueEnhGpp2.Default;

            if (extAttrGpp2 == 0x00)
                ExtGpp2Attr = SfValueExtGpp2.Default;
            else if (extAttrGpp2 == 0x01)
                ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
            else if (extAttrGpp2 == 0x02)
                ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
            else
            {
                var message = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrGpp2);
                throw new ViperException(ErrorCodes.NotSupported, message);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp2, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrGpp2, ExtGpp2Attr);

            if (GenPurposePartition2Size != 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// GPP3 uses the low nibble of eCSD[53] and bit 3 of eCSD[156].
        /// </summary>
        private bool StoreGen3UserParameter()
        {
            byte extAttrGpp3 = (byte)(_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            int enhAttrGpp3 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask) >> 3;

            GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
            GenPurposePartition3Size += (uint)(_emmcEcsd.EcsdData[150] << 8);
            GenPurposePartition3Size += (uint)(_emmcEcsd.EcsdData[151] << 16);

            EnhGpp3Attr = (enhAttrGpp3 != 0) ? SfValueEnhGpp3.Enhanced : SfValueEnhGpp3.Default;

            if (extAttrGpp3 == 0x00)
                ExtGpp3Attr = SfValueExtGpp3.Default;
            else if (extAttrGpp3 == 0x01)
                ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
            else if (extAttrGpp3 == 0x02)
                ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
            else
            {
                var message = string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrGpp3);

                throw new ViperException(ErrorCodes.NotSupported, message);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp3, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrGpp3, ExtGpp3Attr);

            if (GenPurposePartition3Size != 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// GPP4 uses the high nibble of eCSD[53] and bit 4 of eCSD[156].
        /// </summary>
        private bool StoreGen4UserParameter()
        {
            // For example, eCSD[53] = 0x10 gives code 1 and SystemCode0x1 (0x10).
            byte extAttrGpp4 = (byte)((_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4);
            int enhAttrGpp4 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask) >> 4;

            GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
            GenPurposePartition4Size += (uint)(_emmcEcsd.EcsdData[153] << 8);
            GenPurposePartition4Size += (uint)(_emmcEcsd.EcsdData[154] << 16);

            EnhGpp4Attr = (enhAttrGpp4 != 0) ? SfValueEnhGpp4.Enhanced : SfValueEnhGpp4.Default;

            if (extAttrGpp4 == 0x00)
                ExtGpp4Attr = SfValueExtGpp4.Default;
            else if (extAttrGpp4 == 0x01)
                ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
            else if (extAttrGpp4 == 0x02)
                ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
            else
            {
                var message = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrGpp4);

                throw new ViperException(ErrorCodes.NotSupported, message);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp4, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrGpp4, ExtGpp4Attr);

            if (GenPurposePartition4Size != 0)
                return true;
            else
                return false;
        }
        #endregion Private Methods
    }
}
