// Stand-in for the host SDK's AlgoFoundation: error codes and the small catalogue types drivers use.
using System;

namespace AlgoFoundation
{
    /// <summary>
    /// Error codes of ViperException and DriverValidationError. The driver files spell one cause in
    /// different ways; the spellings of one cause share its value.
    /// </summary>
    public enum ErrorCodes
    {
        General = 1, DeviceFailed = General, Timeout = General, TimeoutError = General, TestTimeOut = General,
        OperationTimedOut = General, Time_Out = General,
        SomethingIsWrong = 2, BadData = SomethingIsWrong, ExtendedCsdConfigodeFail = SomethingIsWrong,
        EmmcSpecError = SomethingIsWrong, Md200RegContentMisMatch = SomethingIsWrong, VerifyFailed = SomethingIsWrong,
        ViolationOfTest = SomethingIsWrong, InvalidArgument = SomethingIsWrong,
        InitializeCard = 3, MainframeNotEnoughResources = InitializeCard, EmmcSwitchError = InitializeCard,
        ChecksumBad = InitializeCard, Cmd_Rejected = InitializeCard,
        DeviceFullyProvisioned = 4, EccMultiBitFailure = DeviceFullyProvisioned,
        NotSupported = 5, FileNotFound = NotSupported,
        NotFound = 6, InvalidParameters = NotFound,
        IllegalSyntax = 7, InvalidArguments = IllegalSyntax, InputParameterWrong = IllegalSyntax,
        ProgrammingError = IllegalSyntax, RegionNotSelected = IllegalSyntax,
        InvalidUserSetting = 8, InvalidDriverRegionNumber = InvalidUserSetting,
        InvalidParameterValue = 9,
        FailParseFile = 10,
        CardTimedOut = 11,
        IncorrectDeviceType = 12,
        ChipIdMismatch = 13,
        InvalidCardStatus = 14,
        SdCommandError = 15,
        SdEraseError = 16,
        FUNCTION_COMMAND_ERROR = 17,
        CACHE_BUFF_WRITING_ERROR = 18,
        VoltageSwitchSequenceFailed = 19,
        Fatal_Error = 20,
        Erase_Error = 21,
        AlorithmFailed = 22,
        AlgoTestReferenceNotSet = 23,
        MemoryOutOfBounds = 32,
        AlgoValidationVerificationEmmc510Only = 111,
    }

    /// <summary>Validation codes beside ErrorCodes.</summary>
    public enum ValidationError
    {
        VendorSpecific = 111,
    }

    public enum ManufacturerList
    {
        Custom, FORESEE, Kingston, Kioxia, Macronix, Micron, Samsung, SanDisk, Scy,
    }

    public enum DriverFamilyFlag
    {
        None, Emmc510, eMMC510 = Emmc510,
    }

    public enum DriverReleaseStatus
    {
        Production, Internal,
    }

    /// <summary>Name and version of the algorithm package a driver belongs to.</summary>
    [Serializable]
    public class AlgoVersioning
    {
        public AlgoVersioning(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }
}
