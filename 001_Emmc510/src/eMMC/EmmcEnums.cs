using System.ComponentModel;

namespace eMMC
{
    /// <summary>
    /// How the eCSD settings of a job are processed (the eMMC twin of Sd.CsdJobOperation). The driver
    /// and operation files spell each role their own way; the spellings of one role share its value.
    /// </summary>
    public enum EcsdJobOperation
    {
        [Description("Ignore all eCSD settings.")]
        LoadConfigNotRequired = 0x10,
        LoadSetupDevice = LoadConfigNotRequired, InSingleConfig = LoadConfigNotRequired, EraseSecure = LoadConfigNotRequired,
        InitializationScreenInitialData = LoadConfigNotRequired,

        [Description("Program and Verify all enabled eCSD settings with job settings.")]
        LoadAndConfigure = 0x20,
        SetupDevice = LoadAndConfigure, InMulitConfigNewDevice = LoadAndConfigure, AlterExtendedCsd = LoadAndConfigure,
        InitializationScreenUpdateData = LoadAndConfigure, EmmcEcsdSetProgVerify = LoadAndConfigure,
        DeviceProgram = LoadAndConfigure, Programming = LoadAndConfigure, MemoryAreaWrite = LoadAndConfigure,

        [Description("Verify only all enabled eCSD settings with job settings.")]
        VerifyOnly = 0x30,
        VerifyDevice = VerifyOnly, InSingleValidateNewDevice = VerifyOnly, AlterBkops = VerifyOnly,
        TestScreenUpdateData = VerifyOnly, EmmcEcsdSetVerify = VerifyOnly, DeviceVerify = VerifyOnly, Verify = VerifyOnly,
        MemoryAreaProgram = VerifyOnly,

        [Description("Please make a selection from the list above - How to process eCSD.")]
        ReadOnly = 0xFF,
        LoadSetupSettings = ReadOnly, NotInUse = ReadOnly, Non = ReadOnly, UnknownOrDoNothing = ReadOnly,
        EmmcEcsdAccessRead = ReadOnly, Undefined = ReadOnly, None = ReadOnly, Idle = ReadOnly, Unknown = ReadOnly,
        JobTypeNone = ReadOnly, Dummy = ReadOnly, SKIP = ReadOnly, Read = ReadOnly, MemoryAreaRead = ReadOnly,
        UnknownOperation = ReadOnly,
    }

    /// <summary>What a read job loads: region data only, or also the master's settings (LFM).</summary>
    public enum LoadOperationFlag
    {
        OperationNotSet = 0,

        LocalLoad = 1,
        LoadFromUser = LocalLoad, LoadTypeToc = LocalLoad, Read = LocalLoad, ReadImage = LocalLoad,
        ReadDeviceNoInit = LocalLoad, ReadFromDevice = LocalLoad, LoadFlagFidoRead = LocalLoad, USER_AREA = LocalLoad,
        LoadRequestFromSocket = LocalLoad, SD_Card = LocalLoad, Srd = LocalLoad,

        LoadFromMaster = 2,
        LOAD_FROM_MASTER = LoadFromMaster, Load_From_Master = LoadFromMaster, Lfm = LoadFromMaster,
        LoadFromGpp = LoadFromMaster, Normal = LoadFromMaster, ForceRead = LoadFromMaster, LoadFlagLfmRead = LoadFromMaster,
        LoadEcsdAndCoFromExtCsd = LoadFromMaster, LoadOperationMasterRun = LoadFromMaster, EcsdMultiFile = LoadFromMaster,
        UserSupport = LoadFromMaster, WriteScreen = LoadFromMaster, EmmcCommit = LoadFromMaster,
    }

    /// <summary>eMMC version; the value is EXT_CSD_REV (eCSD[192]).</summary>
    public enum eMMCVersionType
    {
        [Description("eMMC 5.0")]
        eMmc50 = 7,

        [Description("eMMC 5.1")]
        v510 = 8,
        v0510 = v510, eMMC510 = v510, eMMCv510 = v510, Emmc510 = v510, Emmc51 = v510, eMMC51 = v510, eMMCV51 = v510,
        eMMCVersion_510 = v510, Version510 = v510, v51v52 = v510, Emmc510_MMC5_0 = v510,
    }

    /// <summary>
    /// Erase method: the low byte selects the method (1 erase, 2 trim, 3 discard, 4 secure erase,
    /// 5 secure trim, 6-8 = 1-3 plus sanitize), the upper bytes the chunk size (0 = whole partition).
    /// </summary>
    public enum EmmcEraseMethod : uint
    {
        [Description("Erase")]
        Full = 0x01, EmmcErase500 = Full, EraseWith00 = Full,
        [Description("Trim")]
        Trim = 0x02, EmmcTrim = Trim, EraseMethod2 = Trim,
        [Description("Discard")]
        DiscardOneStep = 0x03,
        [Description("Secure Erase")]
        Secure = 0x04, Sec = Secure,
        [Description("Secure Trim")]
        SecureTrim1 = 0x05,
        [Description("Erase and Sanitize")]
        Combined = 0x06,
        [Description("Erase in chunks of 0x10000 units")]
        EraseUnitV3 = 0x00010001,
    }

    public enum EmmcNandMemoryType
    {
        NotSet, Tlc, Sdc,
    }

    /// <summary>Position of a region in MemoryRegions.</summary>
    public enum EmmcJobRegionIndex
    {
        EmmcRegUserData = 0, EmmcRegBoot1Region = 1, EmmcRegBoot2Region = 2, EmmcRegGeneralPartition1Region = 3,
        EmmcRegGeneralPartition2Region = 4, EmmcRegGeneralPartition3Region = 5, EmmcRegGeneralPartition4Region = 6,
        EmmcRegFirmwareUpdateRegion = 7,
    }

    /// <summary>Position of a region in MemoryRegions, as the operation queues name it.</summary>
    public enum MemoryRegionIndexMemoryUsingOperationQueue
    {
        User = 0, Boot1 = 1, Boot2 = 2, GeneralUser1 = 3, GeneralUser2 = 4, GeneralUser3 = 5, GeneralUser4 = 6,
        FirmwareUpdate = 7,
    }

    /// <summary>JobProcessEnum values of the Micron queue: 0 program and verify, 1 verify only.</summary>
    public enum DriverProcessType
    {
        DriverProcessNormal = 0, DriverProcessCryogenicCopy = 1,
    }

    /// <summary>JobBceProcessEnum values: 1 erases before programming.</summary>
    public enum ProcessJobEnum
    {
        None = 0, Erase = 1,
    }

    public enum JobBceProcessBitMask
    {
        None = 0, ProcEraseEn = 1,
    }

    /// <summary>CMD6 access field.</summary>
    public enum SwitchModeFlag
    {
        WriteEcsdByte = 3,
    }

    /// <summary>Command codes of the eMMC operations.</summary>
    public static class EmmcCommand
    {
        public const byte Cmd6SwitchFunc = 0x06;
        public const byte Cmd8SendExtCsd = 0x08;
        public const byte Cmd12StopTrans = 0x0C;
        public const byte Cmd13SendStatus = 0x0D;
    }
}
