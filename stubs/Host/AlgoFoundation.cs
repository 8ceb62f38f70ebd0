// Stand-in for the host SDK's AlgoFoundation: error codes, the small catalogue types drivers use, and the
// PKCS#11 use-case helpers (AlgoUseCaseMech, AlgoUseCaseAttr: mechanisms and EC key templates).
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

namespace AlgoFoundation
{
    using System.Collections.Generic;
    using System.Linq;
    using Net.Pkcs11Interop.Common;
    using Net.Pkcs11Interop.HighLevelAPI;
    using Net.Pkcs11Interop.HighLevelAPI.Factories;

    /// <summary>PKCS#11 mechanisms of the crypto use cases.</summary>
    public static class AlgoUseCaseMech
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        public static IMechanism GetMechanismObject(CKM mechanism)
        {
            return Factories.MechanismFactory.Create(mechanism);
        }
    }

    /// <summary>
    /// PKCS#11 attribute templates of the crypto use cases (EC keys on a named curve). Generated key
    /// pairs are session objects; the signing key is a token object.
    /// </summary>
    public static class AlgoUseCaseAttr
    {
        private static readonly IObjectAttributeFactory Attributes = new Pkcs11InteropFactories().ObjectAttributeFactory;

        public static List<IObjectAttribute> GetPublicKeyAttributes(string curveOid)
        {
            return new List<IObjectAttribute>
            {
                Attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                Attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC),
                Attributes.Create(CKA.CKA_TOKEN, false),
                Attributes.Create(CKA.CKA_VERIFY, true),
                Attributes.Create(CKA.CKA_EC_PARAMS, EncodeOid(curveOid)),
            };
        }

        public static List<IObjectAttribute> GetPrivateKeyAttributes(string curveOid, bool extractable)
        {
            return new List<IObjectAttribute>
            {
                Attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC),
                Attributes.Create(CKA.CKA_TOKEN, false),
                Attributes.Create(CKA.CKA_PRIVATE, true),
                Attributes.Create(CKA.CKA_SENSITIVE, !extractable),
                Attributes.Create(CKA.CKA_EXTRACTABLE, extractable),
                Attributes.Create(CKA.CKA_SIGN, true),
            };
        }

        /// <summary>The token's EC private key that signs: matched by class, type, curve and CKA_SIGN.</summary>
        public static List<IObjectAttribute> GetEccSigningKeyAttributes(string curveOid)
        {
            return new List<IObjectAttribute>
            {
                Attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC),
                Attributes.Create(CKA.CKA_SIGN, true),
                Attributes.Create(CKA.CKA_EC_PARAMS, EncodeOid(curveOid)),
            };
        }

        /// <summary>DER encoding of an object identifier such as 1.2.840.10045.3.1.7.</summary>
        private static byte[] EncodeOid(string oid)
        {
            var arcs = oid.Split('.').Select(ulong.Parse).ToArray();
            var body = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                var base128 = new List<byte> { (byte)(arc & 0x7F) };
                for (var rest = arc >> 7; rest != 0; rest >>= 7)
                    base128.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                body.AddRange(base128);
            }
            return new byte[] { 0x06, (byte)body.Count }.Concat(body).ToArray();
        }
    }
}
