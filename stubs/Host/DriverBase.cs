// Stand-in for the host SDK's driver base (DataIO.Viper.DriverBase.Driver): memory regions and the
// generic driver base that the driver comments call AlgoBase. Only the members this package calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase
{
    internal static class NamespacePlaceholder { }
}

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>A programmable area; its Operations are added in the order write, read, verify.</summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            MinimumProgrammingSize = minimumProgrammingSize;
        }

        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSizeBytes { get; }
        /// <summary>Bytes the host hands to a write in one chunk.</summary>
        public long MinimumProgrammingSize { get; }
        public Collection<IOperation> Operations { get; } = new Collection<IOperation>();
    }

    /// <summary>A region with a feature dictionary (e.g. MemoryRegionV4Features.MaxDmaTransferSize).</summary>
    public class MemoryRegionV4 : MemoryRegionV3
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly, int alignment, IDictionary<string, string> features)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment)
        {
            Features = features ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Features { get; }
    }

    /// <summary>
    /// The generic driver base: catalogue data, the memory model and the step slots a host runs.
    /// </summary>
    [Serializable]
    public abstract class AlgoBase
    {
        #region Catalogue

        public string Name { get; set; }
        public string Keywords { get; set; }
        public int DeviceId { get; set; }
        public int DriverId { get; set; }
        public int Version { get; set; } = 1;
        public int AlgoTypeVersion { get; set; } = 1;
        public int AlgoFlavor { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<int> AdapterIds { get; set; } = new List<int>();
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; } = new List<string>();
        public string DriverFeature { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        /// <summary>Driver id derived from the device id and the version numbers.</summary>
        public int CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return deviceId << 12 | (version & 0xF) << 8 | (algoTypeVersion & 0xF) << 4 | (algoFlavor & 0xF);
        }

        public List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return Split(adapters).Select(int.Parse).ToList();
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return Split(partNames).ToList();
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        #endregion

        #region Run context

        /// <summary>Socket number of the device.</summary>
        public int DutId { get; set; }
        public bool SimulateDevice { get; set; }

        #endregion

        #region Memory model

        public byte BlankState { get; set; } = 0xFF;
        /// <summary>Bytes of one programming chunk.</summary>
        public long MinimumProgrammingPageSize { get; set; } = 65536;
        public Collection<IMemoryRegion> MemoryRegions { get; } = new Collection<IMemoryRegion>();
        public Collection<MemoryRange> MemoryRanges { get; } = new Collection<MemoryRange>();

        /// <summary>
        /// Checks every loaded range against its region: the index must name a region and the range must
        /// fit inside it. Returns true when an error was added.
        /// </summary>
        public bool OverallValidate(ref Collection<DriverValidationError> errors)
        {
            int before = errors.Count;
            foreach (var range in MemoryRanges)
            {
                if (range.MemoryRegionIndex < 0 || range.MemoryRegionIndex >= MemoryRegions.Count)
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.InvalidDriverRegionNumber,
                        $"Memory range names region {range.MemoryRegionIndex}, the driver has {MemoryRegions.Count} regions."));
                    continue;
                }

                var region = MemoryRegions[range.MemoryRegionIndex];
                long regionBytes = region.NumberOfSlices * region.SliceSizeBytes;
                if (range.StartByteOffset < 0 || range.StartByteOffset + range.ByteLength > regionBytes)
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.MemoryOutOfBounds,
                        $"Memory range 0x{range.StartByteOffset:X}+0x{range.ByteLength:X} does not fit into region '{region.Name}' of 0x{regionBytes:X} bytes."));
                }
            }
            return errors.Count > before;
        }

        #endregion

        #region Step slots

        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }

        #endregion

        #region Host calls

        /// <summary>Builds the operations; called once before Validate.</summary>
        public abstract void Init();

        /// <summary>Checks the job; true when an error was added.</summary>
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public virtual string Put(string cmd)
        {
            return "unknown command";
        }

        public virtual string CollectDeviceInfo()
        {
            return null;
        }

        #endregion
    }
}
