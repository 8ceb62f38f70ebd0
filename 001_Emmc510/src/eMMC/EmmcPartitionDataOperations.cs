/*
 * Builds the boot and general purpose partition operations from the generic write, read and verify
 * operations by wrapping each range in a partition selection. EmmcPartitionAccess holds the
 * PARTITION_ACCESS value. Outside simulation it sets those bits of eCSD[179] with CMD6 before a
 * range starts and clears them after it ends. Each of the three wrapper classes creates one and
 * passes in its base BeginRange and EndRange as lambdas. The concrete classes at the end only fix
 * the value: 1 and 2 for the boot partitions, 4 to 7 for GP1 to GP4.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Selects a hardware partition through PARTITION_CONFIG[2:0] (eCSD[179], set bits) before a range
    /// and returns to the user area (clear bits) after it; BOOT_ACK and BOOT_PARTITION_ENABLE stay.
    /// </summary>
    [Serializable]
    internal class EmmcPartitionAccess
    {
        private const byte ECsd179Index = 179;
        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;
        /// <summary>
        /// This value goes straight into the bit mask of both switches. For example, 4 selects GP1
        /// and 7 selects GP4; a value of 8 or more would also reach bit 3 and above, the boot
        /// fields of eCSD[179].
        /// </summary>
        private readonly byte _partitionAccess;

        public EmmcPartitionAccess(ISdApi api, EmmcParameters parms, byte partitionAccess)
        {
            _api = api;
            _parms = parms;
            _partitionAccess = partitionAccess;
        }

        /// <summary>Selects the partition, then begins the range.</summary>
        public void BeginRange(Action beginRange)
        {
            if (!_parms.Simulate)
            {
                // Set-bits access ORs the value in, so it selects the intended partition only if
                // bits 2:0 are 0 beforehand. If boot 1 (1) were still selected, selecting GP1 (4)
                // would give 5, which is GP2. The switch comes before beginRange so that the first
                // transfer already addresses the partition.
                EmmcSwitch.Switch(_api, _parms, EmmcEcsdOperation.Cmd6AccessSetBits, ECsd179Index, _partitionAccess, 0, $"Selection Partition:'{_partitionAccess}' - This partition might not be setup");
            }
            beginRange();
        }

        /// <summary>Ends the range, then returns to the user area.</summary>
        public void EndRange(Action endRange)
        {
            // The range ends first, so its last transfer still goes to the partition. If endRange
            // throws, the clear below does not run and the partition stays selected.
            endRange();
            if (!_parms.Simulate)
            {
                // Clearing the same bits returns bits 2:0 to 0, the user area, and leaves BOOT_ACK
                // and BOOT_PARTITION_ENABLE untouched.
                EmmcSwitch.Switch(_api, _parms, EmmcEcsdOperation.Cmd6AccessClearBits, ECsd179Index, _partitionAccess, 0, $"Un-Select Partition:'{_partitionAccess}'");
            }
        }
    }

    /// <summary>Programs a boot or general purpose partition.</summary>
    [Serializable]
    public class EmmcPartitionWriteOperation : EmmcWriteOperation, IConsumeDataV3
    {
        private readonly EmmcPartitionAccess _partition;

        public EmmcPartitionWriteOperation(ISdApi api, EmmcParameters parms, byte partitionAccess) : base(api, parms)
        {
            // Each operation owns its own EmmcPartitionAccess, so the write, read and verify
            // operations of one partition share no state.
            _partition = new EmmcPartitionAccess(api, parms, partitionAccess);
        }

        /// <summary>
        /// This method hides the base one with new. A call through an EmmcWriteOperation-typed
        /// reference runs the base method without selecting the partition.
        /// </summary>
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // The lambda defers base.BeginRange so that EmmcPartitionAccess can switch the
            // partition first.
            _partition.BeginRange(() => base.BeginRange(region, startSliceIndex));
        }

        public new void EndRange(int[] rangeCrc)
        {
            _partition.EndRange(() => base.EndRange(rangeCrc));
        }
    }

    /// <summary>Reads a boot or general purpose partition back.</summary>
    [Serializable]
    public class EmmcPartitionReadOperation : EmmcReadOperation, IProduceDataV3
    {
        private readonly EmmcPartitionAccess _partition;

        public EmmcPartitionReadOperation(ISdApi api, EmmcParameters parms, byte partitionAccess) : base(api, parms)
        {
            _partition = new EmmcPartitionAccess(api, parms, partitionAccess);
        }

        /// <summary>
        /// As in the write wrapper, the partition is selected before the read range begins, and the
        /// user area is restored after the range ends.
        /// </summary>
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _partition.BeginRange(() => base.BeginRange(region, startSliceIndex));
        }

        public new void EndRange(int[] rangeCrc)
        {
            _partition.EndRange(() => base.EndRange(rangeCrc));
        }
    }

    /// <summary>Verifies a boot or general purpose partition.</summary>
    [Serializable]
    public class EmmcPartitionVerifyOperation : EmmcVerifyOperation, IConsumeDataV3
    {
        private readonly EmmcPartitionAccess _partition;

        public EmmcPartitionVerifyOperation(ISdApi api, EmmcParameters parms, byte partitionAccess) : base(api, parms)
        {
            _partition = new EmmcPartitionAccess(api, parms, partitionAccess);
        }

        /// <summary>
        /// Verification runs inside the same selection, so its transfers address the partition
        /// rather than the user area at the same addresses.
        /// </summary>
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _partition.BeginRange(() => base.BeginRange(region, startSliceIndex));
        }

        public new void EndRange(int[] rangeCrc)
        {
            _partition.EndRange(() => base.EndRange(rangeCrc));
        }
    }

    #region Boot and general purpose partition operations

    [Serializable]
    public class EmmcBoot1WriteOperation : EmmcPartitionWriteOperation
    {
        /// <summary>
        /// Boot 1 uses access value 1; the boot 2 classes below use 2.
        /// </summary>
        public EmmcBoot1WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1) { }
    }

    [Serializable]
    public class EmmcBoot1ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcBoot1ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1) { }
    }

    [Serializable]
    public class EmmcBoot1VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcBoot1VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1) { }
    }

    [Serializable]
    public class EmmcBoot2WriteOperation : EmmcPartitionWriteOperation
    {
        public EmmcBoot2WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2) { }
    }

    [Serializable]
    public class EmmcBoot2ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcBoot2ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2) { }
    }

    [Serializable]
    public class EmmcBoot2VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcBoot2VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2) { }
    }

    [Serializable]
    public class EmmcGeneralUser1WriteOperation : EmmcPartitionWriteOperation
    {
        /// <summary>
        /// General purpose partitions start at 4; no class here uses value 3.
        /// </summary>
        public EmmcGeneralUser1WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4) { }
    }

    [Serializable]
    public class EmmcGeneralUser1ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcGeneralUser1ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4) { }
    }

    [Serializable]
    public class EmmcGeneralUser1VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcGeneralUser1VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4) { }
    }

    [Serializable]
    public class EmmcGeneralUser2WriteOperation : EmmcPartitionWriteOperation
    {
        public EmmcGeneralUser2WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5) { }
    }

    [Serializable]
    public class EmmcGeneralUser2ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcGeneralUser2ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5) { }
    }

    [Serializable]
    public class EmmcGeneralUser2VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcGeneralUser2VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5) { }
    }

    [Serializable]
    public class EmmcGeneralUser3WriteOperation : EmmcPartitionWriteOperation
    {
        public EmmcGeneralUser3WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6) { }
    }

    [Serializable]
    public class EmmcGeneralUser3ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcGeneralUser3ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6) { }
    }

    [Serializable]
    public class EmmcGeneralUser3VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcGeneralUser3VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6) { }
    }

    [Serializable]
    public class EmmcGeneralUser4WriteOperation : EmmcPartitionWriteOperation
    {
        /// <summary>
        /// GP4 uses 7, the highest value that fits in bits 2:0.
        /// </summary>
        public EmmcGeneralUser4WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7) { }
    }

    [Serializable]
    public class EmmcGeneralUser4ReadOperation : EmmcPartitionReadOperation
    {
        public EmmcGeneralUser4ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7) { }
    }

    [Serializable]
    public class EmmcGeneralUser4VerifyOperation : EmmcPartitionVerifyOperation
    {
        public EmmcGeneralUser4VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7) { }
    }

    #endregion
}
