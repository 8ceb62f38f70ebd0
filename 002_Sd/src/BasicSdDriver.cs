using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    /// <summary>
    /// SD card driver and base of the eMMC drivers: the SD/MMC bus settings, the operation lists a host
    /// runs and the helpers that hand settings and commands down to the operations.
    /// </summary>
    [Serializable]
    public class BasicSdDriver : AlgoBase
    {
        #region Constructors

        /// <summary>Constructor</summary>
        public BasicSdDriver()
        {
            Name = "SD Card (SDHC/SDXC, UHS-I)";
            Keywords = "SD, SDHC, SDXC";
            DeviceId = 0x00005D00;
            Manufacturer = AlgoFoundation.ManufacturerList.Custom;
            MemorySize = "3.7GByte";
            DevicePackage = "SD Card";
            DriverFeature = "User Data Area";

            PageSize = 512;
            NumUserPages = 0x00760000;
            MinimumProgrammingPageSize = 65536;
            BlankState = 0x00;
            ChipId = new byte[8] { 0x03, 0x00, 0x53, 0x44, 0x30, 0x30, 0x34, 0x47 };

            IsSdCard = true;
            SdHc = true;
            DataWidth = SdDataWidth.Bits004;
            DataMode = SdDataMode.GenericSerial;
            ClockSpeed = SdClock.SD50Mhz;
            IoVoltage = SdVoltage.Volt33;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            EraseTimeoutMs = 20000;

            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcess.None;

            // Must stay after DeviceId is assigned, because the id is derived from it.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
        }

        #endregion Constructors

        #region Public Properties

        [XmlIgnore]
        public ISdApi SdApi { get; set; }

        /// <summary>Captures the property values when Init runs.</summary>
        [XmlIgnore]
        public SdParameters Parameters { get; set; }

        [XmlIgnore]
        public MemoryRegionV3 User { get; set; }

        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        /// <summary>False for an MMC/eMMC device on the SD bus.</summary>
        public bool IsSdCard { get; set; }
        /// <summary>High capacity card; selects the SD 2.0 init chain.</summary>
        public bool SdHc { get; set; }
        public bool IsHsType { get; set; }
        public bool SkipClockPin { get; set; }
        /// <summary>Set by the host when the TurboBoost (double speed) license is available.</summary>
        public static bool DoubleSpeedLicense { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdClock ClockSpeed { get; set; }
        public SdVoltage IoVoltage { get; set; }
        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }
        public long EraseTimeoutMs { get; set; }

        [ProcessAttributes("Job Process", "Programming and verify, or verify only", typeof(JobProgVerifyProcess))]
        public Enum JobProcessEnum { get; set; }

        [ProcessAttributes("Job Erase Process", "Full chip erase before programming", typeof(JobBceProcess))]
        public Enum JobBceProcessEnum { get; set; }

        [XmlIgnore]
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();

        [XmlIgnore]
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        #endregion Public Properties

        #region Driver

        /// <summary>
        /// Builds the SD operations. The init chain follows the parameters: an MMC device gets the eMMC
        /// init, a high capacity card the SD 2.0 init with the 1.8 V switch and the bus speed change,
        /// any other card the SD init that falls back to MMC.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            Parameters = new SdParameters()
            {
                SdHc = SdHc,
                PageSize = PageSize,
                DataWidth = DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = IoVoltage,
                IsHsType = IsHsType,
                IsSdCard = IsSdCard,
                ChipId = ChipId,
                NumUserPages = NumUserPages,
                SizeInPages = NumUserPages,
                DutId = DutId,
            };

            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize);
            MemoryRegions.Add(User);

            PowerUp = new SdPowerUpOperation(SdApi);
            PowerDown = new SdPowerDownOperation(SdApi, Parameters);
            EraseOperation = new SdEraseOperation(SdApi, Parameters);

            if (!Parameters.IsSdCard)
            {
                PreRegionOperations.Add(new EmmcInitOperation(SdApi, Parameters));
            }
            else if (Parameters.SdHc)
            {
                // The 1.8 V switch is requested for the clocks that need it; SdInitOperation stops the
                // clock after CMD11, SdVoltChange raises VIO, SdVoltChangeP2 restarts the clock.
                bool useSdr = ClockSpeed == SdClock.SD50Mhz || ClockSpeed == SdClock.SD100Mhz || ClockSpeed == SdClock.Speed200M;
                PreRegionOperations.Add(new SdInitOperation(SdApi, Parameters, useSdr));
                PreRegionOperations.Add(new SdVoltChange(SdApi, Parameters));
                PreRegionOperations.Add(new SdVoltChangeP2(SdApi, Parameters));
                PreRegionOperations.Add(new SdBusSpeedChange(SdApi, Parameters));
            }
            else
            {
                PreRegionOperations.Add(new SdMmcInitOperation(SdApi, Parameters));
            }

            User.Operations.Add(new SdWriteOperation(SdApi, Parameters));
            User.Operations.Add(new SdReadOperation(SdApi, Parameters));
            User.Operations.Add(new SdVerifyOperation(SdApi, Parameters));

            // The settle delay is the last step before the power down.
            PostRegionOperationsSet2.Add(new SdDelayOperation(SdApi));
        }

        /// <summary>Called before the job runs; true when an error was added.</summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool hasError = OverallValidate(ref errors);

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2))
            {
                hasError = true;
            }
            return hasError;
        }

        public override string Put(string cmd)
        {
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Parameters.WriteToLog($"Setup for device '{cmd}' operation");
                Parameters.JobType = CsdJobOperation.DefaultReadLfmSelection;
                HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                    PostRegionOperationsSet2);
                return "ok";
            }
            return base.Put(cmd);
        }

        #endregion Driver

        #region Operation helpers

        /// <summary>
        /// Validates every operation of the four lists and the erase operation; true when an error was
        /// added. An entry that only informs (FYI, Note, Info) is no error.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, List<IRun> pre, List<IRun> pre2,
            List<IRun> post, List<IRun> post2)
        {
            bool hasError = false;
            foreach (var op in AllOperations(pre, pre2, post, post2))
            {
                int before = errors.Count;
                bool result = op.Validate(errors);
                // The eMMC operations return true when they added an error, and false after a note.
                // The SD operations return true when valid and add no notes: an entry of theirs is an error.
                hasError |= op.GetType().Assembly == typeof(BasicSdDriver).Assembly ? errors.Count > before : result;
            }
            return hasError;
        }

        /// <summary>
        /// Hands a string command (algo_read, algo_lfm) to every operation; "ok" when one took it.
        /// </summary>
        public string HandDownStringCommand(string cmd, List<IRun> pre, List<IRun> pre2, List<IRun> post,
            List<IRun> post2)
        {
            string result = "unknown command";
            foreach (var op in AllOperations(pre, pre2, post, post2))
            {
                if (op.Put(cmd) == "ok")
                {
                    result = "ok";
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the data size of the images to the operations with the PutData command 1:
        /// [cmdId u32][size u32 = 12][value u32], little endian. True when an operation refused it.
        /// </summary>
        public bool ProvideDataToPreRegionOperation(ref Collection<DriverValidationError> errors, long dataSizeInPages,
            List<IRun> operations)
        {
            var packet = new byte[12];
            BitConverter.GetBytes(1u).CopyTo(packet, 0);
            BitConverter.GetBytes(12u).CopyTo(packet, 4);
            BitConverter.GetBytes((uint)dataSizeInPages).CopyTo(packet, 8);

            bool hasError = false;
            foreach (var op in operations)
            {
                var reply = op.PutData(packet);
                if (reply != null && reply.Length > 0 && reply[0] != 0)
                {
                    errors.Add(new DriverValidationError((int)AlgoFoundation.ErrorCodes.InvalidParameterValue,
                        $"DUT{DutId}: {op.Name} refused the data size of {dataSizeInPages} pages."));
                    hasError = true;
                }
            }
            return hasError;
        }

        private IEnumerable<IRun> AllOperations(List<IRun> pre, List<IRun> pre2, List<IRun> post, List<IRun> post2)
        {
            foreach (var list in new[] { pre, pre2, post, post2 })
            {
                foreach (var op in list)
                {
                    yield return op;
                }
            }
            if (EraseOperation != null)
            {
                yield return EraseOperation;
            }
        }

        #endregion Operation helpers
    }
}
