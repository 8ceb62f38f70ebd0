// Device stand-in: a simulated eMMC 5.1 device behind SimSdApi. Identification, the extended CSD with
// the CMD6 rules the operations rely on (SWITCH_ERROR), the hardware partitions selected through
// PARTITION_CONFIG[2:0], the partition commit at power cycle, erase, trim and sanitize. The plainest
// model of the device that answers what the drivers send.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SdPhy.Simulation
{
    /// <summary>Identity and persistent registers of a simulated eMMC device.</summary>
    public class EmmcCardProfile
    {
        public byte[] Cid { get; set; } = new byte[16];
        /// <summary>The extended CSD as it persists across power cycles.</summary>
        public byte[] ExtCsd { get; set; } = new byte[512];
        /// <summary>User area sectors before any partitioning.</summary>
        public long BaseSectors { get; set; }
        /// <summary>PARTITION_SETTING_COMPLETED took effect: the layout bytes are read-only.</summary>
        public bool PartitionsCommitted { get; set; }

        #region Vendor features of some parts

        /// <summary>Boot and RPMB sizes can be changed with the CMD62 sequence (key, boot, RPMB).</summary>
        public bool BootResize { get; set; }
        /// <summary>Boot and RPMB size multiples written with CMD62, applied at the next power cycle.</summary>
        public int[] PendingBootResize { get; set; }
        /// <summary>A size multiple in eCSD[127:125] larger than BOOT_SIZE_MULT sizes both boot areas from the next power-up.</summary>
        public bool ExtendedBootSize { get; set; }
        /// <summary>SmartSLC part: writing more user sectors than eCSD[21:18] moves it to TLC mode, eCSD[100] = 1.</summary>
        public bool SmartSlc { get; set; }
        /// <summary>Register area (16 pages of 512 bytes) that the CMD56 vendor mode streams; null without that mode.</summary>
        public byte[] VendorRegisters { get; set; }
        /// <summary>CMD56 in read mode (argument 1) sends a status report.</summary>
        public bool StatusReport { get; set; }
        /// <summary>Erases (CMD38) the device has seen, reported in its status report.</summary>
        public int EraseCount { get; set; }
        /// <summary>Where an FFU image carries the firmware version the device reports after the install.</summary>
        public int FirmwareVersionOffset { get; set; }
        public int FirmwareVersionLength { get; set; } = 8;

        /// <summary>A register area whose pages 0, 14 and 15 hold the values of a healthy device.</summary>
        public static byte[] HealthyVendorRegisters()
        {
            var registers = new byte[16 * 512];
            Array.Fill(registers, (byte)0xFF, 0x114, 8);
            Array.Fill(registers, (byte)0xFF, 0x130, 20);
            registers[0x1A5] = 0x01;
            return registers;
        }

        #endregion

        /// <summary>A device of the given geometry with the eCSD defaults of an eMMC 5.1 part.</summary>
        public static EmmcCardProfile Create(byte[] cid, long userSectors, long bootSizeMult, long rpmbSizeMult,
            long maxEnhSizeMult, long hcWpGrpSize, long hcEraseGrpSize, long maxPreLoadSectors, byte extCsdRev,
            byte writeReliability, byte erasedValue)
        {
            var ecsd = new byte[512];
            BitConverter.GetBytes((uint)maxPreLoadSectors).CopyTo(ecsd, 18);
            ecsd[16] = 0x0F;
            ecsd[17] = 0x03;
            ecsd[157] = (byte)maxEnhSizeMult;
            ecsd[158] = (byte)(maxEnhSizeMult >> 8);
            ecsd[159] = (byte)(maxEnhSizeMult >> 16);
            ecsd[160] = 0x07;
            ecsd[166] = 0x05;
            ecsd[167] = writeReliability;
            ecsd[168] = (byte)rpmbSizeMult;
            ecsd[181] = (byte)(erasedValue == 0 ? 0 : 1);
            ecsd[192] = extCsdRev;
            ecsd[196] = 0x57;
            BitConverter.GetBytes((uint)userSectors).CopyTo(ecsd, 212);
            ecsd[221] = (byte)hcWpGrpSize;
            ecsd[224] = (byte)hcEraseGrpSize;
            ecsd[226] = (byte)bootSizeMult;
            ecsd[231] = 0x55;
            ecsd[247] = 0x0A;
            ecsd[248] = 0x0A;
            ecsd[493] = 0x01;
            ecsd[502] = 0x01;
            return new EmmcCardProfile { Cid = cid, ExtCsd = ecsd, BaseSectors = userSectors };
        }
    }

    public class SimEmmcCard : SimCard
    {
        private const int PollsUntilReady = 2;
        private const uint Ocr = 0x40FF8080;
        /// <summary>Devices above 2 GB are sector addressed.</summary>
        private const long ByteModeLimit = 0x400000;

        private static readonly int[] VolatileBytes = { 30, 33, 34, 165, 175, 183, 185, 187 };
        private static readonly int[] ReadOnlyBytes = { 18, 19, 20, 21, 157, 158, 159, 160, 166, 168, 174, 181, 226 };
        private const uint BootResizeKey = 0x254DDEC4;
        private const int TlcModeIndex = 100;
        private static readonly byte[] VendorModeKey = { 0x0F, 0, 0, 0, 0x15, 0x47, 0x54, 0xDE };

        private readonly EmmcCardProfile _profile;
        private readonly SparseArea[] _areas = new SparseArea[8];
        /// <summary>The FFU download area.</summary>
        private readonly SparseArea _ffu = new SparseArea(0x10000, 0);
        private int _polls;
        private int _bootResizeStep;
        private int[] _bootResize;
        private bool _vendorMode;
        private byte[] _vendorReply;

        public SimEmmcCard(string folder, EmmcCardProfile profile) : base(folder)
        {
            _profile = profile;
            byte erased = (byte)(Ecsd[181] == 0 ? 0x00 : 0xFF);
            for (int i = 0; i < _areas.Length; i++)
                _areas[i] = new SparseArea(0, erased);
            SizeAreas();
            if (folder != null)
                LoadAreas();
        }

        /// <summary>The device's extended CSD as it is now.</summary>
        public byte[] Ecsd => _profile.ExtCsd;

        protected override bool SectorAddressing => _profile.BaseSectors > ByteModeLimit;
        protected override object Profile => _profile;

        protected override IEnumerable<KeyValuePair<string, SparseArea>> Areas
        {
            get
            {
                var names = new[] { "user", "boot1", "boot2", "rpmb", "gp1", "gp2", "gp3", "gp4" };
                return names.Select((name, i) => new KeyValuePair<string, SparseArea>(name, _areas[i]))
                    .Append(new KeyValuePair<string, SparseArea>("ffu", _ffu));
            }
        }

        /// <summary>The area PARTITION_CONFIG[2:0] selects.</summary>
        private SparseArea Selected => _areas[Ecsd[179] & 0x07];

        #region Power

        public override void PowerOn()
        {
            base.PowerOn();
            // The power-on write protection ends with the power cycle.
            Ecsd[173] &= 0xFE;
            UpdateWpStatus();
        }

        public override void PowerOff()
        {
            if (!Powered)
                return;
            CommitPartitions();
            InstallFirmware();
            if (_profile.PendingBootResize != null)
            {
                Ecsd[226] = (byte)_profile.PendingBootResize[0];
                Ecsd[168] = (byte)_profile.PendingBootResize[1];
                _profile.PendingBootResize = null;
            }
            SizeAreas();
            base.PowerOff();
        }

        protected override void Reset()
        {
            base.Reset();
            _polls = 0;
            _bootResizeStep = 0;
            _vendorMode = false;
            _vendorReply = null;
            foreach (int index in VolatileBytes)
                Ecsd[index] = 0;
            Ecsd[179] &= 0xF8;
        }

        /// <summary>
        /// PARTITION_SETTING_COMPLETED takes effect at the power cycle: the GP areas are created and the
        /// user area shrinks by them and the enhanced user area. Without it, the layout is dropped.
        /// </summary>
        private void CommitPartitions()
        {
            if (_profile.PartitionsCommitted)
                return;
            if ((Ecsd[155] & 0x01) == 0)
            {
                Array.Clear(Ecsd, 52, 2);
                Array.Clear(Ecsd, 136, 21);
                return;
            }
            long unit = GpUnit;
            long used = Multiple(140) * unit;
            for (int gp = 0; gp < 4; gp++)
                used += Multiple(143 + gp * 3) * unit * ((Ecsd[156] & (2 << gp)) != 0 ? 2 : 1);
            BitConverter.GetBytes((uint)(_profile.BaseSectors - used)).CopyTo(Ecsd, 212);
            _profile.PartitionsCommitted = true;
        }

        /// <summary>An FFU image downloaded before the power cycle becomes the device's firmware.</summary>
        private void InstallFirmware()
        {
            if (_ffu.Count == 0)
                return;
            var header = _ffu.Read(0);
            Array.Clear(Ecsd, 254, 8);
            Array.Copy(header, _profile.FirmwareVersionOffset, Ecsd, 254, _profile.FirmwareVersionLength);
            Ecsd[26] = 0;
            _ffu.Erase(0, _ffu.Sectors);
        }

        private long GpUnit => (long)Ecsd[221] * Ecsd[224] * 1024;

        private long Multiple(int index) => Ecsd[index] | Ecsd[index + 1] << 8 | Ecsd[index + 2] << 16;

        private void SizeAreas()
        {
            _areas[0].Sectors = BitConverter.ToUInt32(Ecsd, 212);
            // The rule defined for this stand-in: BOOT_SIZE_MULT, eCSD[226], is one byte and cannot hold
            // the larger boot areas of an ExtendedBootSize part, which takes them from eCSD[127:125].
            long bootMultiple = _profile.ExtendedBootSize ? Math.Max(Ecsd[226], Multiple(125)) : Ecsd[226];
            _areas[1].Sectors = _areas[2].Sectors = bootMultiple * 256L;
            _areas[3].Sectors = Ecsd[168] * 256L;
            for (int gp = 0; gp < 4; gp++)
                _areas[4 + gp].Sectors = _profile.PartitionsCommitted ? Multiple(143 + gp * 3) * GpUnit : 0;
        }

        #endregion

        #region Commands

        protected override byte[] Handle(byte index, uint argument)
        {
            switch (index)
            {
                case 0:
                    if (State != CardState.Ina)
                        Reset();
                    return null;
                case 1: return SendOpCond(argument);
                case 2:
                    if (State != CardState.Ready)
                        return null;
                    State = CardState.Ident;
                    return (byte[])_profile.Cid.Clone();
                case 3:
                    if (State != CardState.Ident)
                        return null;
                    var r1 = R1();
                    Rca = argument & 0xFFFF0000;
                    State = CardState.Stby;
                    return r1;
                case 9:
                    return State == CardState.Stby && Addressed(argument) ? Csd() : null;
                case 7: return Select(argument);
                case 13:
                    return State >= CardState.Stby && State != CardState.Ina && Addressed(argument) ? R1() : null;
                case 6: return Switch(argument);
                case 8:
                    if (State != CardState.Tran)
                        return null;
                    Queue((byte[])Ecsd.Clone());
                    return R1();
                case 16:
                    return State == CardState.Tran ? R1(argument != BlockSize ? BlockLenError : 0) : null;
                case 23:
                    return State == CardState.Tran ? R1() : null;
                case 17: return StartStream(Selected, argument, false, true);
                case 18:
                    if (_vendorMode && State == CardState.Tran)
                    {
                        for (int page = 0; page < 16; page++)
                            Queue(_profile.VendorRegisters.Skip(page * BlockSize).Take(BlockSize).ToArray());
                        var reply = R1();
                        State = CardState.Data;
                        return reply;
                    }
                    return StartStream(Selected, argument, false, false);
                case 24: return StartStream(FfuMode ? _ffu : Selected, argument, true, true);
                case 25: return StartStream(FfuMode ? _ffu : Selected, argument, true, false);
                case 12:
                    bool wrote = State == CardState.Rcv;
                    var stop = StopStream();
                    if (wrote && _profile.SmartSlc && _areas[0].Count > BitConverter.ToUInt32(Ecsd, 18))
                        Ecsd[TlcModeIndex] = 1;
                    return stop;
                case 56: return GeneralCommand(argument);
                case 62: return BootResizeStep(argument);
                case 35: return EraseBound(Selected, argument, true);
                case 36: return EraseBound(Selected, argument, false);
                case 38:
                    _profile.EraseCount++;
                    return EraseRange(Selected);
                default:
                    return null;
            }
        }

        /// <summary>MODE_CONFIG, eCSD[30] = 1: writes go to the FFU download area.</summary>
        private bool FfuMode => Ecsd[30] == 0x01;

        /// <summary>
        /// CMD56. Register check: arg 0 takes the key block, arg 1 sends the reply. Status report:
        /// arg 1 sends "SSR", version 1, the user sectors holding data, the PSA state and the erase count.
        /// </summary>
        private byte[] GeneralCommand(uint argument)
        {
            if (State != CardState.Tran)
                return null;
            if (_profile.VendorRegisters == null)
            {
                if (!_profile.StatusReport || argument != 1)
                    return null;
                var report = new byte[BlockSize];
                new byte[] { 0x53, 0x53, 0x52, 0x01 }.CopyTo(report, 0);
                BitConverter.GetBytes(_areas[0].Count).CopyTo(report, 4);
                report[8] = Ecsd[133];
                BitConverter.GetBytes(_profile.EraseCount).CopyTo(report, 12);
                var r1 = R1();
                Queue(report);
                return r1;
            }
            if (argument == 0)
                return StartVendorWrite();
            var reply = R1();
            if (_vendorReply != null)
                Queue(_vendorReply);
            return reply;
        }

        protected override bool AcceptVendorBlock(byte[] block)
        {
            _vendorMode = block.Take(VendorModeKey.Length).SequenceEqual(VendorModeKey);
            _vendorReply = new byte[BlockSize];
            _vendorReply[0] = 0x0F;
            _vendorReply[3] = (byte)(_vendorMode ? 0xA0 : 0x00);
            State = CardState.Tran;
            return true;
        }

        /// <summary>CMD62: the key, then the boot and the RPMB size multiple; a wrong step is a SWITCH_ERROR.</summary>
        private byte[] BootResizeStep(uint argument)
        {
            if (!_profile.BootResize || State != CardState.Tran)
                return null;
            var reply = R1();
            if (_bootResizeStep == 0 && argument != BootResizeKey || argument > 0xFF && _bootResizeStep > 0)
            {
                _bootResizeStep = 0;
                Latched |= SwitchError;
                return reply;
            }
            if (_bootResizeStep == 0)
                _bootResize = new int[2];
            else
                _bootResize[_bootResizeStep - 1] = (int)argument;
            if (++_bootResizeStep == 3)
            {
                _profile.PendingBootResize = _bootResize;
                _bootResizeStep = 0;
            }
            return reply;
        }

        /// <summary>CMD1: ready after a few polls when the host's voltage window fits the device.</summary>
        private byte[] SendOpCond(uint argument)
        {
            if (State != CardState.Idle && State != CardState.Ready)
                return null;
            if ((argument & Ocr & 0x00FF8080) == 0)
            {
                State = CardState.Ina;
                return null;
            }
            uint ocr = SectorAddressing ? Ocr : Ocr & ~0x40000000u;
            if (++_polls >= PollsUntilReady)
            {
                ocr |= 0x80000000;
                State = CardState.Ready;
            }
            return BitConverter.GetBytes(ocr);
        }

        private static byte[] Csd()
        {
            var csd = new byte[16];
            csd[15] = 0xD0;
            return csd;
        }

        /// <summary>CMD6 SWITCH: access 1 set bits, 2 clear bits, 3 write byte; a refused write latches SWITCH_ERROR.</summary>
        private byte[] Switch(uint argument)
        {
            if (State != CardState.Tran)
                return null;
            var reply = R1();
            int access = (int)(argument >> 24) & 0x3;
            int index = (int)(argument >> 16) & 0xFF;
            byte value = (byte)(argument >> 8);
            if (access == 0)
                return reply;
            byte old = Ecsd[index];
            byte next = access == 1 ? (byte)(old | value) : access == 2 ? (byte)(old & ~value) : value;
            if (!Accepts(index, next))
            {
                Latched |= SwitchError;
                return reply;
            }
            switch (index)
            {
                case 16:
                    next = (byte)(old & 0x0F | next & 0x30);
                    break;
                case 17:
                    next = (byte)(old & 0x0F | next & 0x70);
                    break;
                case 165:
                    // Sanitize: the erased ranges are already clean; the start byte clears.
                    next = 0;
                    break;
            }
            Ecsd[index] = next;
            if (index == 173)
                UpdateWpStatus();
            return reply;
        }

        private bool Accepts(int index, byte value)
        {
            if (index >= 192 || ReadOnlyBytes.Contains(index))
                return false;
            bool layout = index == 52 || index == 53 || (index >= 136 && index <= 156);
            if (layout && _profile.PartitionsCommitted)
                return false;
            if (index == 133 && value > 3)
                return false;
            if (index == 179)
                return _areas[value & 0x07].Sectors > 0 || (value & 0x07) == 0;
            return true;
        }

        /// <summary>BOOT_WP_STATUS, 2 bits per boot area: 1 power-on, 2 permanent protection.</summary>
        private void UpdateWpStatus()
        {
            byte area = (byte)((Ecsd[173] & 0x04) != 0 ? 2 : (Ecsd[173] & 0x01) != 0 ? 1 : 0);
            Ecsd[174] = (byte)(area << 2 | area);
        }

        #endregion
    }
}
