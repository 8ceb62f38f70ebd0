// Stand-in for the host SDK's driver interface (DataIO.Viper.DriverInterface.Driver): the contracts
// between a programmer host and a driver, with only the members this package calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace DataIO.Viper.DriverInterface
{
    internal static class NamespacePlaceholder { }
}

namespace DataIO.Viper.DriverInterface.Driver.ListDataSource
{
    internal static class NamespacePlaceholder { }
}

namespace DataIO.Viper.DriverInterface.Driver.PropertyEditor
{
    internal static class NamespacePlaceholder { }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    #region Operations

    /// <summary>One step a host can enable, validate and run.</summary>
    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool Optional { get; }
        bool ModifiesDevice { get; }
        bool RunSerial { get; }
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    /// <summary>A runnable step: power, init, register settings, erase.</summary>
    public interface IRun : IOperation
    {
        void Run();
        byte[] PutData(byte[] dat);
    }

    /// <summary>Host to device stream: program (ModifiesDevice) or verify.</summary>
    public interface IConsumeDataV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>Device to host stream: read back.</summary>
    public interface IProduceDataV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>A chunk of consecutive slices; SliceOffset is the page index of its first slice.</summary>
    public interface IMultiSlice
    {
        byte[] Data { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long NumberOfSlices { get; }
        long SliceSizeBytes { get; }
    }

    #endregion

    #region Validation and data

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }

        public override string ToString() => $"{Code}: {Message}";
    }

    /// <summary>The part of a range that holds image data.</summary>
    public class MemorySubRange
    {
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
    }

    /// <summary>One image range loaded by the host into the region at MemoryRegionIndex.</summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
        public List<MemorySubRange> SubRangeIndexes { get; } = new List<MemorySubRange>();
        public Stream UserDataStream { get; set; }
    }

    public static class MemoryRegionV4Features
    {
        public const string MaxDmaTransferSize = "MaxDmaTransferSize";
    }

    #endregion

    #region Operation queue

    /// <summary>
    /// Kind of a queue entry. Each driver file spells the five kinds its own way; the spellings of one
    /// kind share its value.
    /// </summary>
    public enum DriverOperationType
    {
        Run = 1, PreRegionRun = Run, RunStandAlone = Run, OperationRunNet = Run, OpDownloadNoV = Run,
        Erase = 2, EraseRun = Erase, OperationRunEmmc = Erase, OpCustomExecute = Erase,
        Write = 3, ProgRegions = Write, LoadMemoryRegion = Write, SelectNextMemoryRegion = Write, OpAllocateImageToDevice = Write,
        Verify = 4, VerifyRegions = Verify, ProgramMemoryRegion = Verify, SelectNextMemoryRegionVerify = Verify, OpDownloadImageToDevice = Verify,
        Read = 5, ReadRegions = Read, VerifyMemoryRegion = Read, SelectNextMemoryRegions = Read, OpOutstandingUploadIndexes = Read,
    }

    /// <summary>The job a host asks a queue for.</summary>
    public enum ExecutionFlowType
    {
        Program = 1, ProgramVerify = Program, DeviceImage = Program, StandAloneMode = Program, ProgrammingFirst = Program,
        Read = 2, RegionRead = Read, Fill_PLD = Read, ClientMode = Read, ReprogrammingFirst = Read,
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperation(DriverOperationType type, IOperation operation) : this(type, operation, null) { }

        public DriverOperation(DriverOperationType type, int[] regions) : this(type, null, regions) { }

        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public interface IDriverUseCaseDefinitions
    {
        object GetUseCaseMechanism(string key);
        object GetUseCaseObjectTemplate(string key);
    }

    public interface IDriverGetSerialData
    {
        byte[] GetSerialData(long offset, long size, string parameter, out string description);
        bool ValidateSerialDataRange(long offset, long size, string parameter, ref Collection<DriverValidationError> errors);
    }

    #endregion

    #region Settings shown by the host

    /// <summary>Who may see or change a setting. Spellings of one role share a value.</summary>
    [Flags]
    public enum ConfigurationAccess
    {
        None = 0,
        Read = 1, Readable = Read, ReadData = Read, ReadOnly = Read, SystemDefault = Read,
        Write = 2, Writeable = Write, LoadWrite = Write, ScriptWrite = Write, Release = Write,
        ReadWrite = Read | Write,
        Enable = 4, Enabled = Enable, ToolAndBatch = Enable, Test = Enable, TestTime = Enable,
    }

    [Flags]
    public enum ConfigurationPresentation
    {
        None = 0,
        AsHex = 1, Hex = AsHex,
        AutoRefresh = 2,
        StringList = 4,
        EnumList = 8,
    }

    public enum Condition
    {
        Equal, DependentEquals = Equal,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name) { Name = name; }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description) : this(name)
        {
            Access = access;
            Description = description;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation)
            : this(name, access, description) { Presentation = presentation; }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string groupName)
            : this(name, access, description) { GroupName = groupName; }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string groupName, ConfigurationPresentation presentation)
            : this(name, access, description, groupName) { Presentation = presentation; }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, int order)
            : this(name, access, description) { Order = order; }

        public string Name { get; }
        public string Description { get; set; }
        public ConfigurationAccess Access { get; set; }
        public ConfigurationPresentation Presentation { get; set; }
        public string GroupName { get; set; }
        public bool IsFrequentlyUsed { get; set; }
        public int Order { get; set; }
    }

    /// <summary>Shows a setting only while the setting named dependsOnName has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOnName, Condition condition, object value)
        {
            DependsOnName = dependsOnName;
            Condition = condition;
            Value = value;
        }

        public string DependsOnName { get; }
        public Condition Condition { get; }
        public object Value { get; }
    }

    /// <summary>Marks a job "process" option of a driver.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string name, string description, Type valueType)
        {
            Name = name;
            Description = description;
            ValueType = valueType;
        }

        public string Name { get; }
        public string Description { get; }
        public Type ValueType { get; }
    }

    #endregion
}
