/*
 * Runs one programming job against a simulated card kept in a folder. Parse fills the option
 * fields, and RunJob then uses them in a fixed sequence: it loads the driver type by name and sets
 * driver properties; it attaches the simulated API and runs Init; it opens the card, sets
 * operation properties, turns the region files into memory ranges and validates. The job itself is
 * either the driver's own operation queue or the host's default order, always between PowerUp and
 * PowerDown. _step remembers the last step printed so a failure can name it. _serialPlaced keeps
 * serial data from being written twice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using eMMC;
using Emmc500;
using Emmc510;
using Net.Pkcs11Interop.HighLevelAPI;
using Sd;
using SdPhy;
using SdPhy.Simulation;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// The host's part of a job: loads a driver by class name, gives it the simulated card, configures
    /// the job, runs it in the host's order and reports PASS or FAIL.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// CreateDriver loads these assemblies by name in this order, and the first matching class
        /// wins.
        /// </summary>
        private static readonly string[] DriverAssemblies = { "Sd", "Emmc510" };

        private readonly TextWriter _out;
        private string _driverClass;
        private string _job;
        private string _card;
        private bool _erase;
        private string _ecsd;
        /// <summary>
        /// Bytes is -1 when no count was given. File is null for regions that CoverSerialRange adds
        /// only to hold serial data. An index may repeat, so the job loops use Distinct.
        /// </summary>
        private readonly List<(int Index, string File, long Bytes)> _regions = new List<(int, string, long)>();
        /// <summary>
        /// Target is a driver property, "DriverObject.Property" for a class-typed driver property,
        /// or "OperationClass.Property".
        /// </summary>
        private readonly List<(string Target, string Value)> _settings = new List<(string, string)>();
        private readonly List<(string Name, int Region, long Offset, long Size)> _serial = new List<(string, int, long, long)>();
        /// <summary>
        /// Set by the first PlaceSerialData call, so a queue with several Write entries places
        /// serial data only once.
        /// </summary>
        private bool _serialPlaced;
        private BasicSdDriver _driver;
        private SimSdApi _api;
        /// <summary>
        /// Null until the first step is printed; Run then leaves the prefix off the FAIL line.
        /// </summary>
        private string _step;

        /// <summary>
        /// Runs once before any Host exists. Returning IntPtr.Zero for every other name lets the
        /// runtime's default loading handle those libraries.
        /// </summary>
        static Host()
        {
            // The machine's part: Debian ships the dynamic loader that Pkcs11Interop asks for only as
            // libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
        }

        private Host(TextWriter output)
        {
            _out = output;
        }

        /// <summary>Runs one job; 0 for PASS, 1 for FAIL, 2 for a wrong command line.</summary>
        public static int Run(string[] args, TextWriter output)
        {
            var host = new Host(output);
            // Parse returns null when the command line is usable, otherwise a message for the
            // usage text and exit code 2.
            string usage = host.Parse(args);
            if (usage != null)
            {
                output.WriteLine(usage);
                output.WriteLine("usage: <DriverClass> program|verify|read|lfm|report|provision --card DIR [--region N=FILE[:BYTES]]... [--erase] " +
                                 "[--serial NAME=N@OFFSET:SIZE]... " +
                                 "[--ecsd program|verify|ignore] [--set [Operation.]Property=Value]...");
                return 2;
            }
            try
            {
                // RunJob returns null for PASS, or a reason such as a validation failure;
                // exceptions take the catch path instead.
                string failure = host.RunJob();
                output.WriteLine(failure == null ? "PASS" : "FAIL: " + failure);
                return failure == null ? 0 : 1;
            }
            catch (Exception e)
            {
                // Exceptions from members called by reflection, such as Activator.CreateInstance
                // or PropertyInfo.SetValue, arrive wrapped in TargetInvocationException.
                // Unwrapping prints the driver's own message.
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                // Only a ViperException adds its numeric error code, written as "[error code N] ".
                string code = error is ViperException viper ? $"[error code {(int)viper.ErrorCode}] " : string.Empty;
                string step = host._step == null ? string.Empty : host._step + ": ";
                output.WriteLine($"FAIL: {step}{code}{error.Message}");
                return 1;
            }
        }

        #region Command line

        private string Parse(string[] args)
        {
            // The driver class and the job are positional and must come first; options start at
            // args[2].
            if (args.Length < 2)
                return "missing driver class or job";
            _driverClass = args[0];
            _job = args[1];
            if (!new[] { "program", "verify", "read", "lfm", "report", "provision" }.Contains(_job))
                return "unknown job " + _job;
            for (int i = 2; i < args.Length; i++)
            {
                // value is the next argument, or null at the end. Every option that takes a value
                // advances i past it, so a trailing "--card" leaves _card null and fails the final
                // check.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--card":
                        _card = value;
                        i++;
                        break;
                    case "--erase":
                        _erase = true;
                        break;
                    case "--ecsd":
                        _ecsd = value;
                        i++;
                        break;
                    case "--region":
                        var region = ParseRegion(value);
                        if (region.File == null)
                            return "bad --region " + value;
                        _regions.Add(region);
                        i++;
                        break;
                    case "--serial":
                        var serial = ParseSerial(value);
                        if (serial.Name == null)
                            return "bad --serial " + value;
                        _serial.Add(serial);
                        i++;
                        break;
                    case "--set":
                        // eq <= 0 rejects a missing value, text without '=', and an empty name.
                        // The split is at the first '=', so "Pattern=a=b" sets Pattern to "a=b".
                        int eq = value?.IndexOf('=') ?? -1;
                        if (eq <= 0)
                            return "bad --set " + value;
                        _settings.Add((value.Substring(0, eq), value.Substring(eq + 1)));
                        i++;
                        break;
                    default:
                        return "unknown option " + args[i];
                }
            }
            // --card is the only required option; every other option has a default.
            return _card == null ? "missing --card DIR" : null;
        }

        /// <summary>NAME=N@OFFSET:SIZE: serial data NAME goes to region N at that byte offset.</summary>
        private static (string Name, int Region, long Offset, long Size) ParseSerial(string text)
        {
            // Splitting on all three separators turns "SN=0@4096:16" into SN, 0, 4096, 16. A name
            // that contains '=', '@' or ':' changes the count and is rejected, and null text is
            // rejected too.
            var parts = (text ?? string.Empty).Split('=', '@', ':');
            if (parts.Length != 4 || !int.TryParse(parts[1], out int region) || !long.TryParse(parts[2], out long offset)
                || !long.TryParse(parts[3], out long size))
                return (null, 0, 0, 0);
            return (parts[0], region, offset, size);
        }

        /// <summary>N=FILE or N=FILE:BYTES (the byte count of a read).</summary>
        private static (int Index, string File, long Bytes) ParseRegion(string text)
        {
            int eq = text?.IndexOf('=') ?? -1;
            if (eq <= 0 || !int.TryParse(text.Substring(0, eq), out int index))
                return (0, null, 0);
            string file = text.Substring(eq + 1);
            long bytes = -1;
            // Only the last ':' counts, and only if a number follows it. So "0=C:\img.bin" keeps
            // the whole path, and "1=out.bin:4096" becomes out.bin with 4096 bytes.
            int colon = file.LastIndexOf(':');
            if (colon > 0 && long.TryParse(file.Substring(colon + 1), out long parsed))
            {
                bytes = parsed;
                file = file.Substring(0, colon);
            }
            return (index, file, bytes);
        }

        #endregion

        #region Job

        private string RunJob()
        {
            _driver = CreateDriver();
            _out.WriteLine($"Driver {_driver.GetType().Name}: {_driver.Name} (id 0x{_driver.DriverId:X})");

            // provision takes a value from a second job enum. verify and report are verify only.
            // Every other job, including read and lfm, is program-and-verify here; read and lfm
            // then take the read path below.
            _driver.JobProcessEnum = _job == "provision" ? JobProgVerifyProcessSentrix.SentriXProgrammingVerify
                : _job == "verify" || _job == "report" ? JobProgVerifyProcess.VerifyOnly : JobProgVerifyProcess.ProgrammingVerify;
            if (_erase)
                _driver.JobBceProcessEnum = JobBceProcess.Erase;
            // Without --ecsd a job that is not a read ignores the eCSD settings.
            bool read = _job == "read" || _job == "lfm";
            // A read job without --ecsd leaves the driver's own EcsdJobOperation untouched.
            if (_driver is EmmcAlgo500 && (_ecsd != null || !read))
                SetEcsdRole();
            // A driver property, or a property of a driver's object such as EmmcAlgoTorsafenData.
            foreach (var setting in _settings.Where(s => !s.Target.Contains('.')))
                SetProperty(_driver, setting.Target, setting.Value);
            foreach (var setting in _settings.Where(s => IsDriverObject(s.Target)))
            {
                string[] parts = setting.Target.Split('.', 2);
                // The part before the first dot names a driver property of class type. The
                // property is set on the object that property returns, not on the driver.
                SetProperty(_driver.GetType().GetProperty(parts[0]).GetValue(_driver), parts[1], setting.Value);
            }

            // The API is given to the driver before Init, but the card is attached only after
            // Init.
            _api = new SimSdApi(null);
            _driver.SdApi = _api;
            _driver.Init();
            _api.Card = OpenCard();

            foreach (var setting in _settings.Where(s => s.Target.Contains('.') && !IsDriverObject(s.Target)))
            {
                string[] parts = setting.Target.Split('.', 2);
                // The operations of that class, else those derived from it.
                var ops = AllOperations().Where(o => o.GetType().Name == parts[0]).ToList();
                if (ops.Count == 0)
                    ops = AllOperations().Where(o => IsA(o.GetType(), parts[0])).ToList();
                if (ops.Count == 0)
                    throw new ArgumentException($"The driver has no operation {parts[0]}");
                ops.ForEach(op => SetProperty(op, parts[1], setting.Value));
            }

            // Ranges are built after every --set, so settings of PageSize or BlankState already
            // shape the padding.
            LoadRanges(read);

            var errors = new Collection<DriverValidationError>();
            // A driver that does not implement IDriverGetSerialData fails the job at this cast if
            // --serial was given; Run reports the exception.
            bool failed = _driver.Validate(ref errors);
            foreach (var (name, region, offset, size) in _serial)
                failed |= ((IDriverGetSerialData)_driver).ValidateSerialDataRange(offset, size, name, ref errors);
            // Every entry is printed; a Validate that returns true stops the job.
            foreach (var error in errors)
                _out.WriteLine("Validate: " + error);
            if (failed)
                return "validation error(s), nothing run";

            // Read jobs send "algo_read" or "algo_lfm" to the driver's Put before anything runs,
            // and print what it returns.
            if (read)
                _out.WriteLine($"Put(\"algo_{_job}\") -> {_driver.Put("algo_" + _job)}");
            if (_driver is IDriverOperationQueue queueDriver)
                RunQueue(queueDriver, read);
            else
                RunDefaultOrder(read);
            // Printed after the run, so values the operations took during the job are shown.
            if (_job == "lfm")
                PrintSettings();
            if (_job == "report" || _job == "provision")
                _out.WriteLine("Report: " + _driver.CollectDeviceInfo());
            // null means PASS to Run.
            return null;
        }

        /// <summary>
        /// The host's order for a driver without a queue: PowerUp, PreRegionOperations, the erase when
        /// chosen, PreRegionOperationsSet2, each region's write then verify (or read), the post steps, PowerDown.
        /// </summary>
        private void RunDefaultOrder(bool read)
        {
            RunPowered(() =>
            {
                _driver.PreRegionOperations.ForEach(op => RunStep(op));
                // Erasing is skipped for read jobs even with --erase.
                if (_erase && !read)
                {
                    if (_driver.EraseOperation == null)
                        _out.WriteLine("Erase: the driver has no erase operation");
                    else
                        RunStep(_driver.EraseOperation);
                }
                _driver.PreRegionOperationsSet2.ForEach(op => RunStep(op));
                // Each region runs once, however often its index was given. A program job writes
                // and then verifies; verify, report and provision only verify.
                foreach (int index in _regions.Select(r => r.Index).Distinct())
                {
                    if (read)
                        ReadRegion(index);
                    else
                    {
                        if (_job == "program")
                            ConsumeRegion(index, true);
                        ConsumeRegion(index, false);
                    }
                }
                _driver.PostRegionOperations.ForEach(op => RunStep(op));
                _driver.PostRegionOperationsSet2.ForEach(op => RunStep(op));
            });
        }

        /// <summary>
        /// A driver with its own order: the queue of the program flow (JobProcessEnum 0 program and
        /// verify, 1 verify only) or of the read flow, for the regions given, run entry by entry.
        /// </summary>
        private void RunQueue(IDriverOperationQueue driver, bool read)
        {
            // The driver builds the queue for only the regions named on the command line.
            var regions = _regions.Select(r => r.Index).Distinct().ToArray();
            var queue = driver.ConstructOperationQueue(read ? ExecutionFlowType.Read : ExecutionFlowType.Program, regions);
            // Prints the queue as, for example, "Run, Write[0,1], Verify[0,1]".
            _out.WriteLine($"Queue: {string.Join(", ", queue.Select(e => e.Type + (e.Regions == null ? "" : "[" + string.Join(",", e.Regions) + "]")))}");
            RunPowered(() =>
            {
                foreach (var entry in queue)
                {
                    switch (entry.Type)
                    {
                        case DriverOperationType.Run:
                        case DriverOperationType.Erase:
                            // queued is true, so an entry runs even when its operation's Enabled
                            // is false.
                            RunStep((IRun)entry.Operation, true);
                            break;
                        case DriverOperationType.Write:
                            // Serial data goes into the images just before the first Write entry
                            // programs them.
                            PlaceSerialData();
                            Array.ForEach(entry.Regions, index => ConsumeRegion(index, true));
                            break;
                        case DriverOperationType.Verify:
                            Array.ForEach(entry.Regions, index => ConsumeRegion(index, false));
                            break;
                        case DriverOperationType.Read:
                            Array.ForEach(entry.Regions, ReadRegion);
                            break;
                    }
                }
            });
        }

        /// <summary>PowerUp, the job, PowerDown; on a failure the power is removed all the same.</summary>
        private void RunPowered(Action job)
        {
            // poweredDown becomes true only after PowerDown succeeds. If the job or PowerDown
            // throws, finally cuts VCC directly and the exception still reaches Run.
            bool poweredDown = false;
            RunStep(_driver.PowerUp);
            try
            {
                job();
                RunStep(_driver.PowerDown);
                poweredDown = true;
            }
            finally
            {
                if (!poweredDown)
                    _api.VccPowerDown();
            }
        }

        /// <summary>Prints the step and keeps it for the FAIL line.</summary>
        private void Step(string what, string target)
        {
            _step = $"{what}: {target}";
            _out.WriteLine(_step);
        }

        /// <summary>Runs an enabled step; a queue's entry runs as the driver queued it.</summary>
        private void RunStep(IRun op, bool queued = false)
        {
            // Null steps are skipped, and so are disabled ones unless the queue asked for them.
            if (op == null || !(op.Enabled || queued))
                return;
            Step("Run", op.Name);
            op.Run();
        }

        #endregion

        #region Regions

        /// <summary>Each --region file is one range from the start of its region, padded to whole pages.</summary>
        private void LoadRanges(bool read)
        {
            // Every range starts at byte 0 of its region.
            foreach (var (index, file, bytes) in _regions)
            {
                var range = new MemoryRange { MemoryRegionIndex = index, StartByteOffset = 0 };
                long page = _driver.PageSize;
                if (read)
                {
                    // A read takes the given byte count or, without one, the whole region.
                    // Example: with 512-byte pages, 1000 bytes give ByteLength 1024 with a
                    // sub-range of 1000.
                    long length = bytes >= 0 ? bytes : RegionBytes(index);
                    range.ByteLength = (length + page - 1) / page * page;
                    range.SubRangeIndexes.Add(new MemorySubRange { ByteLength = length });
                    range.UserDataStream = new MemoryStream();
                }
                else
                {
                    byte[] data = File.ReadAllBytes(file);
                    // A 1000-byte file with 512-byte pages becomes 1024 bytes. Bytes 1000 to 1023
                    // hold BlankState, and the sub-range keeps the true 1000. An empty file gives
                    // a range of length 0.
                    var padded = new byte[(data.Length + page - 1) / page * page];
                    Array.Fill(padded, _driver.BlankState);
                    data.CopyTo(padded, 0);
                    range.ByteLength = padded.Length;
                    range.SubRangeIndexes.Add(new MemorySubRange { ByteLength = data.Length });
                    range.UserDataStream = new MemoryStream(padded);
                }
                _driver.MemoryRanges.Add(range);
            }
            // Serial ranges may reach past a file's end or into a region with no file, so those
            // images are grown here.
            foreach (var (name, region, offset, size) in _serial)
                CoverSerialRange(region, offset + size);
        }

        /// <summary>The region's image reaches at least to end, padded with the blank value.</summary>
        private void CoverSerialRange(int region, long end)
        {
            var range = _driver.MemoryRanges.FirstOrDefault(r => r.MemoryRegionIndex == region);
            if (range == null)
            {
                // A region named only by --serial gets an empty image. Its _regions entry has a
                // null file, so ConsumeRegion programs it and ReadRegion skips it.
                range = new MemoryRange { MemoryRegionIndex = region, UserDataStream = new MemoryStream() };
                range.SubRangeIndexes.Add(new MemorySubRange());
                _driver.MemoryRanges.Add(range);
                _regions.Add((region, null, -1));
            }
            // ByteLength is already page-padded, so a serial range inside the padding needs no
            // growth.
            if (range.ByteLength >= end)
                return;
            long page = _driver.PageSize;
            var data = ((MemoryStream)range.UserDataStream).ToArray();
            // Example: with 512-byte pages, end = 4112 gives a 4608-byte image. The old bytes stay
            // at the start and the rest is BlankState.
            var padded = new byte[(end + page - 1) / page * page];
            Array.Fill(padded, _driver.BlankState);
            data.CopyTo(padded, 0);
            range.UserDataStream = new MemoryStream(padded);
            range.ByteLength = padded.Length;
            // The sub-range ends exactly at the serial data's end, not at the page boundary.
            range.SubRangeIndexes[0].ByteLength = end;
        }

        /// <summary>
        /// The host's part of serial data: the bytes the driver made for this device go into the image
        /// at their ranges before the regions are programmed.
        /// </summary>
        private void PlaceSerialData()
        {
            if (_serialPlaced)
                return;
            _serialPlaced = true;
            foreach (var (name, region, offset, size) in _serial)
            {
                var data = ((IDriverGetSerialData)_driver).GetSerialData(offset, size, name, out string description);
                _out.WriteLine($"Serial data: {description} ({data.Length} bytes) -> region {region} @ {offset}");
                // The range always exists, because LoadRanges called CoverSerialRange for every
                // --serial entry, and its stream reaches offset + size.
                var stream = _driver.MemoryRanges.First(r => r.MemoryRegionIndex == region).UserDataStream;
                stream.Position = offset;
                // At most size bytes are written, even if the driver returns more.
                stream.Write(data, 0, (int)Math.Min(data.Length, size));
            }
        }

        private long RegionBytes(int index)
        {
            // An index outside MemoryRegions counts as 0 bytes.
            var region = index >= 0 && index < _driver.MemoryRegions.Count ? _driver.MemoryRegions[index] : null;
            return region == null ? 0 : region.NumberOfSlices * region.SliceSizeBytes;
        }

        /// <summary>Program (write) or verify every range of the region, one chunk of slices at a time.</summary>
        private void ConsumeRegion(int index, bool write)
        {
            var region = (MemoryRegionV3)_driver.MemoryRegions[index];
            // The first IConsumeDataV3 with ModifiesDevice true programs the region; the one with
            // false verifies it.
            var op = region.Operations.OfType<IConsumeDataV3>().FirstOrDefault(o => o.ModifiesDevice == write);
            // The region is skipped silently when it has no such operation, the operation is
            // disabled, or no range exists for it.
            if (op == null || !op.Enabled || !_driver.MemoryRanges.Any(r => r.MemoryRegionIndex == index))
                return;
            Step(op.Name, region.Name);
            foreach (var range in _driver.MemoryRanges.Where(r => r.MemoryRegionIndex == index))
            {
                // The reader leaves the stream open, and the position is reset, so a verify after
                // a program reads the same image again from byte 0.
                var reader = new BinaryReader(range.UserDataStream, System.Text.Encoding.UTF8, true);
                range.UserDataStream.Position = 0;
                // first is the slice index where the range begins; every chunk's SliceOffset
                // counts from it.
                long first = range.StartByteOffset / op.SliceSize;
                op.BeginRange(region, first);
                foreach (var (offset, slices) in Chunks(region, range, op.SliceSize))
                {
                    var slice = new MultiSlice(reader.ReadBytes((int)(slices * op.SliceSize)), slices, first + offset);
                    // The chunk's bytes are staged in the simulated API before BeginWrite. Each
                    // range runs BeginRange, then BeginWrite and EndWrite per chunk, then
                    // EndRange.
                    _api.StageHostData(slice.Data);
                    op.BeginWrite(slice);
                    op.EndWrite(slice);
                }
                op.EndRange(null);
            }
        }

        /// <summary>Reads every range of the region back into its --region file.</summary>
        private void ReadRegion(int index)
        {
            var region = (MemoryRegionV3)_driver.MemoryRegions[index];
            // First throws when the region has no IProduceDataV3, and Run reports that as FAIL.
            var op = region.Operations.OfType<IProduceDataV3>().First();
            var file = _regions.FirstOrDefault(r => r.Index == index).File;
            if (file == null)
                return;
            Step(op.Name, $"{region.Name} -> {file}");
            // The output file is created again, which overwrites an existing file.
            using var output = File.Create(file);
            foreach (var range in _driver.MemoryRanges.Where(r => r.MemoryRegionIndex == index))
            {
                long first = range.StartByteOffset / op.SliceSize;
                // remaining is the requested byte count, so page padding is not written. Example:
                // 1000 bytes read as two 512-byte slices write only 1000 bytes.
                long remaining = range.SubRangeIndexes.Sum(s => s.ByteLength);
                op.BeginRange(region, first);
                foreach (var (offset, slices) in Chunks(region, range, op.SliceSize))
                {
                    var slice = new MultiSlice(new byte[slices * op.SliceSize], slices, first + offset);
                    op.Read(slice);
                    int take = (int)Math.Min(remaining, slice.Data.Length);
                    output.Write(slice.Data, 0, take);
                    remaining -= take;
                }
                op.EndRange(null);
            }
        }

        /// <summary>Chunks of MinimumProgrammingSize bytes, capped by the region's DMA feature.</summary>
        private static IEnumerable<(long Offset, long Slices)> Chunks(MemoryRegionV3 region, MemoryRange range, long sliceSize)
        {
            // MaxDmaTransferSize is text parsed as a decimal number. Example: slice 512,
            // MinimumProgrammingSize 4096 and DMA 65536 give 4096-byte chunks of 8 slices, so
            // ByteLength 10240 yields (0,8), (8,8), (16,4).
            long chunk = Math.Max(sliceSize, region.MinimumProgrammingSize);
            if (region is MemoryRegionV4 v4 && v4.Features.TryGetValue(MemoryRegionV4Features.MaxDmaTransferSize, out var max))
                chunk = Math.Min(chunk, long.Parse(max));
            long total = range.ByteLength / sliceSize;
            // Every chunk holds at least one slice, even when the DMA cap is smaller than a slice.
            long perChunk = Math.Max(1, chunk / sliceSize);
            for (long offset = 0; offset < total; offset += perChunk)
                yield return (offset, Math.Min(perChunk, total - offset));
        }

        /// <summary>
        /// SliceOffset is absolute within the region: the range's first slice plus the chunk's
        /// offset.
        /// </summary>
        private class MultiSlice : IMultiSlice
        {
            public MultiSlice(byte[] data, long numberOfSlices, long sliceOffset)
            {
                Data = data;
                NumberOfSlices = numberOfSlices;
                SliceOffset = sliceOffset;
            }

            public byte[] Data { get; }
            public long NumberOfSlices { get; }
            public long SliceOffset { get; }
        }

        #endregion

        #region Driver, card and settings

        private BasicSdDriver CreateDriver()
        {
            // Only concrete BasicSdDriver subclasses match, by simple name. The class needs a
            // public parameterless constructor for Activator.CreateInstance.
            var type = DriverAssemblies.Select(Assembly.Load).SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == _driverClass && typeof(BasicSdDriver).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new ArgumentException($"No driver class {_driverClass}");
            return (BasicSdDriver)Activator.CreateInstance(type);
        }

        /// <summary>The card kept in the folder, or a new one that plays the driver's part.</summary>
        private SimCard OpenCard()
        {
            // A folder with saved state reopens the same card, so a run can verify or read what an
            // earlier run programmed.
            if (SimCard.ReadState(_card) != null)
                return SimCard.Open(_card);
            if (!_driver.IsSdCard)
                return NewEmmcCard();
            var cid = new byte[16];
            cid[15] = _driver.ChipId[0];
            // The SD CID takes ChipId[0] and ChipId[2..6], so ChipId needs at least seven bytes.
            Array.Copy(_driver.ChipId, 2, cid, 8, 5);
            cid[0] = 0x01;
            var card = new SimSdCard(_card, new SdCardProfile
            {
                Sectors = _driver.NumUserPages,
                HighCapacity = _driver.SdHc,
                Cid = cid,
                ErasedValue = _driver.BlankState,
            });
            // Saved at once, so the next run finds the state and reopens this card.
            card.Save();
            return card;
        }

        /// <summary>The settings the enabled operations hold, as a load from master took them over.</summary>
        private void PrintSettings()
        {
            foreach (var op in AllOperations().Where(o => o.Enabled))
            {
                // Only configurable properties other than Enabled are listed, and an operation
                // with none prints nothing.
                var values = op.GetType().GetProperties()
                    .Where(p => p.Name != "Enabled" && p.GetCustomAttribute<ConfigurableAttribute>() != null)
                    .Select(p => $"{p.Name}={p.GetValue(op)}").ToList();
                if (values.Count > 0)
                    _out.WriteLine($"LFM: {op.GetType().Name} Enabled: {string.Join(", ", values)}");
            }
        }

        /// <summary>An eMMC device with the driver's identity: CID from ChipId, geometry and eCSD defaults.</summary>
        private SimCard NewEmmcCard()
        {
            // emmc is null for drivers that are not EmmcAlgo500, and those get the fixed profile
            // in the first Create call.
            var emmc = _driver as EmmcAlgo500;
            // A driver for several parts gets the first of them in the socket.
            var variant = (_driver as EmmcAlgoSuperAlgo)?.EmmcDeviceParameter[0];
            var chipId = variant?.ChipId ?? _driver.ChipId;
            var cid = new byte[16];
            cid[15] = chipId[0];
            cid[14] = 0x01;
            cid[13] = chipId[1];
            // Up to six bytes from chipId[2] go into cid[12] downward and stop at chipId's end. A
            // 5-byte chipId fills cid[12], cid[11] and cid[10].
            for (int i = 0; i < 6 && 2 + i < chipId.Length; i++)
                cid[12 - i] = chipId[2 + i];
            cid[6] = 0x10;
            // Bytes 2 to 5 come from the hash of the folder's full path, so cards in different
            // folders get different CIDs.
            BitConverter.GetBytes(Path.GetFullPath(_card).GetHashCode()).CopyTo(cid, 2);
            cid[1] = 0xC5;
            cid[0] = 0x01;
            var profile = emmc == null
                ? EmmcCardProfile.Create(cid, _driver.NumUserPages, 0, 0x20, 0, 1, 1, 0, 8, 0, _driver.BlankState)
                : EmmcCardProfile.Create(cid, variant?.NumUserPages ?? emmc.NumUserPages, (variant?.NumBoot1Pages ?? emmc.NumBoot1Pages) / 256,
                    emmc.NumRpmbPages == 0 ? 0x20 : emmc.NumRpmbPages / 256, variant?.EnhUserDataAreaMaxSize ?? emmc.EnhanceUserAreaMaxSize,
                    emmc.HighCapWriteProtGroupeSize, emmc.HighCapEraseUnitSize, variant?.MaxPreLoadSize ?? emmc.MaxPreLoadingDataSize,
                    (byte)emmc.EmmcVersion, emmc.WriteReliabilitySettingDefaultValue, emmc.BlankState);
            // The vendor features of the part's maker.
            profile.BootResize = _driver.Manufacturer == ManufacturerList.SanDisk;
            // Micron parts report their status, take the version from the header of a Pearl FFU
            // image and size the boot areas from eCSD[127:125]; Samsung parts take the version from
            // the first 8 bytes of the image.
            profile.StatusReport = _driver.Manufacturer == ManufacturerList.Micron;
            if (_driver.Manufacturer == ManufacturerList.Micron)
            {
                profile.FirmwareVersionOffset = 44;
                profile.FirmwareVersionLength = 4;
                profile.ExtendedBootSize = true;
            }
            if (_driver.Manufacturer == ManufacturerList.Samsung)
                profile.ExtCsd[254] = 0x63;
            // False for drivers that are not EmmcAlgo500, since a null comparison never equals
            // Sdc.
            profile.SmartSlc = emmc?.EmmcNandMemType == EmmcNandMemoryType.Sdc;
            if (_driver.Manufacturer == ManufacturerList.Kioxia)
                profile.VendorRegisters = EmmcCardProfile.HealthyVendorRegisters();
            var card = new SimEmmcCard(_card, profile);
            card.Save();
            return card;
        }

        /// <summary>
        /// Without --ecsd the role is LoadConfigNotRequired. Other text throws, and Run reports
        /// that as FAIL with exit code 1, not 2.
        /// </summary>
        private void SetEcsdRole()
        {
            ((EmmcAlgo500)_driver).EcsdJobOperation = (_ecsd ?? "ignore") switch
            {
                "program" => EcsdJobOperation.LoadAndConfigure,
                "verify" => EcsdJobOperation.VerifyOnly,
                "ignore" => EcsdJobOperation.LoadConfigNotRequired,
                _ => throw new ArgumentException("--ecsd takes program, verify or ignore"),
            };
        }

        private IEnumerable<IOperation> AllOperations()
        {
            // The set is rebuilt on every call, in this order: the four operation lists, then
            // erase, PowerUp and PowerDown, then the operations of every MemoryRegionV3; null
            // entries are dropped.
            var lists = new[] { _driver.PreRegionOperations, _driver.PreRegionOperationsSet2,
                _driver.PostRegionOperations, _driver.PostRegionOperationsSet2 };
            return lists.SelectMany(l => l).Cast<IOperation>()
                .Concat(new IOperation[] { _driver.EraseOperation, _driver.PowerUp, _driver.PowerDown })
                .Concat(_driver.MemoryRegions.OfType<MemoryRegionV3>().SelectMany(r => r.Operations))
                .Where(o => o != null);
        }

        private bool IsDriverObject(string target)
        {
            int dot = target.IndexOf('.');
            // True only when the text before the first dot names a driver property whose type is a
            // class.
            return dot > 0 && _driver.GetType().GetProperty(target.Substring(0, dot))?.PropertyType.IsClass == true;
        }

        private static bool IsA(Type type, string name)
        {
            // The type itself counts, and only simple names are compared, never namespaces.
            for (; type != null; type = type.BaseType)
                if (type.Name == name)
                    return true;
            return false;
        }

        /// <summary>Sets an instance property from text: numbers (0x for hex), bool, enum names, strings, bytes as hex pairs (01-02).</summary>
        private void SetProperty(object target, string name, string text)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Only public instance properties with a setter qualify; a missing or read-only one
            // throws.
            if (property == null || !property.CanWrite)
                throw new ArgumentException($"{target.GetType().Name} has no settable property {name}");
            var type = property.PropertyType;
            object value;
            // The checks run in this order: enum names (case-insensitive), string, bool, byte[] as
            // hex pairs such as "01-02", "0x" hex, then invariant-culture text. "0x10" into an int
            // gives 16; "0x1FF" into a byte overflows and throws.
            if (type.IsEnum)
                value = Enum.Parse(type, text, true);
            else if (type == typeof(string))
                value = text;
            else if (type == typeof(bool))
                value = bool.Parse(text);
            else if (type == typeof(byte[]))
                value = text.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
            else if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = Convert.ChangeType(ulong.Parse(text.Substring(2), NumberStyles.HexNumber), type);
            else
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            property.SetValue(target, value);
            // Byte arrays are echoed as "01-02"; every other value is echoed with its ToString.
            _out.WriteLine($"Set {target.GetType().Name}.{name} = {(value is byte[] bytes ? BitConverter.ToString(bytes) : value)}");
        }

        #endregion
    }
}
