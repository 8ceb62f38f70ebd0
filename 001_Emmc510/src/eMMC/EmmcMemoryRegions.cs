/*
 * Declares six memory-region types that add no behavior to MemoryRegionV3. Each constructor
 * forwards every argument unchanged, so a region's slice count and size, start address, blank
 * value, minimum programming size, read-only flag and alignment come entirely from the caller.
 * Only the concrete type tells the regions apart.
 */
using System;
using DataIO.Viper.DriverBase.Driver;

namespace eMMC
{
    // The boot and general purpose partitions; the type tells StoreCurrentImageSizes which partition a
    // range belongs to.

    public class EmmcBoot1MemoryRegion : MemoryRegionV3
    {
        /// <summary>
        /// readOnly defaults to false and alignment to 0 when the caller omits them, and the same
        /// holds for all six types.
        /// </summary>
        public EmmcBoot1MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    /// <summary>
    /// This type forwards its arguments exactly like the boot 1 type; being a separate class is the
    /// only thing that keeps boot 2 ranges apart from boot 1 ranges.
    /// </summary>
    public class EmmcBoot2MemoryRegion : MemoryRegionV3
    {
        public EmmcBoot2MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    /// <summary>
    /// The four general purpose types follow the same pattern. Constructing the wrong one for a
    /// partition would attribute its image size to another partition.
    /// </summary>
    public class EmmcGeneralUser1MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser1MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser2MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser2MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser3MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser3MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }

    public class EmmcGeneralUser4MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser4MemoryRegion(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minimumProgrammingSize, bool readOnly = false, int alignment = 0)
            : base(name, numberOfSlices, sliceSizeBytes, startAddress, blankState, minimumProgrammingSize, readOnly, alignment) { }
    }
}
