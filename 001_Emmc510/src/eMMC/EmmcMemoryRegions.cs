using System;
using DataIO.Viper.DriverBase.Driver;

namespace eMMC
{
    /// <summary>A hardware partition other than the user area; PartitionAccess is its PARTITION_CONFIG[2:0].</summary>
    public abstract class EmmcPartitionMemoryRegion : MemoryRegionV3
    {
        protected EmmcPartitionMemoryRegion(byte partitionAccess, string name, long numberOfSlices, long sliceSizeBytes,
            long startAddress, byte blankState, long minimumProgrammingSize, bool readOnly, int alignment)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment)
        {
            PartitionAccess = partitionAccess;
        }

        public byte PartitionAccess { get; }
    }

    public class EmmcBoot1MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcBoot1MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(1, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcBoot2MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcBoot2MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(2, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser1MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser1MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(4, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser2MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser2MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(5, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser3MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser3MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(6, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser4MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser4MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(7, name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }
}
