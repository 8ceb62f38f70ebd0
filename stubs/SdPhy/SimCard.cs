// Device stand-in: the common mechanics of a simulated SD/MMC card behind SimSdApi (card status,
// states, the data streams of CMD17/18/24/25/12, sparse sector storage, erase). Its state is
// kept in a folder so that separate runs see the same card.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SdPhy.Simulation
{
    /// <summary>Card states as CURRENT_STATE of the card status (bits 12:9).</summary>
    public enum CardState
    {
        Idle = 0, Ready = 1, Ident = 2, Stby = 3, Tran = 4, Data = 5, Rcv = 6, Ina = 15,
    }

    /// <summary>Sectors of one area; sectors never written read as the erased value.</summary>
    public class SparseArea
    {
        private readonly Dictionary<long, byte[]> _sectors = new Dictionary<long, byte[]>();

        public SparseArea(long sectors, byte erasedValue)
        {
            Sectors = sectors;
            ErasedValue = erasedValue;
        }

        public long Sectors { get; set; }
        public byte ErasedValue { get; }
        /// <summary>Sectors written and not erased since.</summary>
        public int Count => _sectors.Count;

        public byte[] Read(long sector)
        {
            if (_sectors.TryGetValue(sector, out var data))
                return (byte[])data.Clone();
            var blank = new byte[SimCard.BlockSize];
            if (ErasedValue != 0)
                Array.Fill(blank, ErasedValue);
            return blank;
        }

        public void Write(long sector, byte[] data)
        {
            var copy = new byte[SimCard.BlockSize];
            Array.Copy(data, copy, Math.Min(data.Length, copy.Length));
            _sectors[sector] = copy;
        }

        /// <summary>Erases first..last inclusive; only the stored sectors are visited.</summary>
        public void Erase(long first, long last)
        {
            foreach (var key in _sectors.Keys.Where(k => k >= first && k <= last).ToList())
                _sectors.Remove(key);
        }

        public void Save(string path)
        {
            using var writer = new BinaryWriter(File.Create(path));
            foreach (var pair in _sectors.OrderBy(p => p.Key))
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
        }

        public void Load(string path)
        {
            _sectors.Clear();
            if (!File.Exists(path))
                return;
            using var reader = new BinaryReader(File.OpenRead(path));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
                _sectors[reader.ReadInt64()] = reader.ReadBytes(SimCard.BlockSize);
        }
    }

    /// <summary>What a simulated card has in common, SD or eMMC.</summary>
    public abstract class SimCard
    {
        public const int BlockSize = 512;

        #region Card status bits
        public const uint OutOfRange = 1u << 31;
        public const uint BlockLenError = 1u << 29;
        public const uint EraseSeqError = 1u << 28;
        public const uint IllegalCommand = 1u << 22;
        public const uint ReadyForData = 1u << 8;
        public const uint SwitchError = 1u << 7;
        public const uint AppCmd = 1u << 5;
        #endregion

        private readonly Queue<byte[]> _out = new Queue<byte[]>();
        private long _pointer;
        private bool _singleBlock;
        private SparseArea _streamArea;
        private long _eraseStart = -1, _eraseEnd = -1;

        protected SimCard(string folder)
        {
            Folder = folder;
        }

        /// <summary>Folder that holds the card's state; null keeps it in memory only.</summary>
        public string Folder { get; }
        public bool Powered { get; private set; }
        public CardState State { get; protected set; } = CardState.Idle;
        public uint Rca { get; protected set; }
        /// <summary>Status bits reported once with the next response.</summary>
        protected uint Latched { get; set; }
        /// <summary>Sector addressing (SDHC / eMMC sector mode) instead of byte addressing.</summary>
        protected abstract bool SectorAddressing { get; }

        #region Host side

        /// <summary>Handles one command; null means the card gives no response.</summary>
        public byte[] Command(byte index, uint argument)
        {
            if (!Powered)
                return null;
            var reply = Handle(index, argument);
            if (reply == null && !Silent(index))
                Latched |= IllegalCommand;
            return reply;
        }

        /// <summary>The next block the card sends to the host, or null when it sends none.</summary>
        public byte[] NextOutBlock()
        {
            if (_out.Count > 0)
                return _out.Dequeue();
            if (State != CardState.Data || _streamArea == null)
                return null;
            if (_pointer >= _streamArea.Sectors)
            {
                Latched |= OutOfRange;
                return null;
            }
            var block = _streamArea.Read(_pointer++);
            if (_singleBlock)
                State = CardState.Tran;
            return block;
        }

        /// <summary>Takes one block from the host; false when the card rejects it.</summary>
        public bool InBlock(byte[] block)
        {
            if (!Powered || State != CardState.Rcv)
                return false;
            if (_streamArea == null)
                return AcceptVendorBlock(block);
            if (_pointer >= _streamArea.Sectors)
            {
                Latched |= OutOfRange;
                return false;
            }
            _streamArea.Write(_pointer++, block);
            if (_singleBlock)
            {
                State = CardState.Tran;
                Save();
            }
            return true;
        }

        public virtual void PowerOn()
        {
            if (Powered)
                return;
            Powered = true;
            Reset();
        }

        public virtual void PowerOff()
        {
            if (!Powered)
                return;
            Powered = false;
            Save();
        }

        /// <summary>True while the card drives the named host pin low.</summary>
        public virtual bool PinLow(string pin) => false;

        /// <summary>The host restarted the clock with the given I/O voltage.</summary>
        public virtual void ClockStarted(float vio) { }

        /// <summary>False when the card's bus speed mode does not carry data at the host clock.</summary>
        public virtual bool RunsAt(SdClock clock) => true;

        #endregion

        #region For the card types

        protected abstract byte[] Handle(byte index, uint argument);

        /// <summary>Commands the card ignores without latching ILLEGAL_COMMAND.</summary>
        protected virtual bool Silent(byte index) => index == 0;

        /// <summary>A block the card takes outside a sector stream (vendor commands).</summary>
        protected virtual bool AcceptVendorBlock(byte[] block) => false;

        /// <summary>Back to idle, as CMD0 or power-up do.</summary>
        protected virtual void Reset()
        {
            State = CardState.Idle;
            Rca = 0;
            Latched = 0;
            _out.Clear();
            _streamArea = null;
            _eraseStart = _eraseEnd = -1;
        }

        protected uint Status()
        {
            return (uint)State << 9 | Latched | ReadyForData;
        }

        /// <summary>R1: the status before the command changes the state; latched bits are cleared.</summary>
        protected byte[] R1(uint extra = 0)
        {
            var status = Status() | extra;
            Latched = 0;
            return BitConverter.GetBytes(status);
        }

        protected void Queue(byte[] block)
        {
            _out.Enqueue(block);
        }

        protected bool Addressed(uint argument) => argument >> 16 == Rca >> 16;

        /// <summary>CMD7: selects the addressed card (stby to tran); another RCA deselects it.</summary>
        protected byte[] Select(uint argument)
        {
            if (!Addressed(argument))
            {
                if (State == CardState.Tran)
                    State = CardState.Stby;
                return null;
            }
            if (State != CardState.Stby && State != CardState.Tran)
                return null;
            var reply = R1();
            State = CardState.Tran;
            return reply;
        }

        protected long Sector(uint argument) => SectorAddressing ? argument : argument / BlockSize;

        /// <summary>CMD17/18 (read) and CMD24/25 (write) on the given area.</summary>
        protected byte[] StartStream(SparseArea area, uint argument, bool write, bool single)
        {
            if (State != CardState.Tran)
                return null;
            long sector = Sector(argument);
            if (sector >= area.Sectors)
                return R1(OutOfRange);
            var reply = R1();
            _streamArea = area;
            _pointer = sector;
            _singleBlock = single;
            State = write ? CardState.Rcv : CardState.Data;
            return reply;
        }

        /// <summary>Opens a vendor block transfer: the blocks go to AcceptVendorBlock.</summary>
        protected byte[] StartVendorWrite()
        {
            var reply = R1();
            _streamArea = null;
            _singleBlock = true;
            State = CardState.Rcv;
            return reply;
        }

        /// <summary>CMD12: ends a stream; after a write the card is saved.</summary>
        protected byte[] StopStream()
        {
            if (State != CardState.Data && State != CardState.Rcv)
                return null;
            var reply = R1();
            bool wrote = State == CardState.Rcv;
            State = CardState.Tran;
            _out.Clear();
            if (wrote)
                Save();
            return reply;
        }

        /// <summary>CMD32/35 (start) and CMD33/36 (end) of an erase range.</summary>
        protected byte[] EraseBound(SparseArea area, uint argument, bool start)
        {
            if (State != CardState.Tran)
                return null;
            long sector = Sector(argument);
            if (sector >= area.Sectors)
                return R1(OutOfRange);
            if (start)
                _eraseStart = sector;
            else
                _eraseEnd = sector;
            return R1();
        }

        /// <summary>CMD38: erases the range set before, else ERASE_SEQ_ERROR.</summary>
        protected byte[] EraseRange(SparseArea area)
        {
            if (State != CardState.Tran)
                return null;
            if (_eraseStart < 0 || _eraseEnd < _eraseStart)
            {
                _eraseStart = _eraseEnd = -1;
                return R1(EraseSeqError);
            }
            var reply = R1();
            area.Erase(_eraseStart, _eraseEnd);
            _eraseStart = _eraseEnd = -1;
            Save();
            return reply;
        }

        #endregion

        #region State folder

        /// <summary>The serialisable identity and persistent registers of the card.</summary>
        protected abstract object Profile { get; }
        protected abstract IEnumerable<KeyValuePair<string, SparseArea>> Areas { get; }

        public void Save()
        {
            if (Folder == null)
                return;
            Directory.CreateDirectory(Folder);
            var state = new JObject { ["Kind"] = GetType().Name, ["Profile"] = JObject.FromObject(Profile) };
            File.WriteAllText(Path.Combine(Folder, "card.json"), state.ToString());
            foreach (var area in Areas)
                area.Value.Save(Path.Combine(Folder, area.Key + ".sectors"));
        }

        protected void LoadAreas()
        {
            foreach (var area in Areas)
                area.Value.Load(Path.Combine(Folder, area.Key + ".sectors"));
        }

        /// <summary>Kind and profile of the card kept in folder, or null when it holds none.</summary>
        public static JObject ReadState(string folder)
        {
            var path = Path.Combine(folder, "card.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        /// <summary>Opens the card kept in folder.</summary>
        public static SimCard Open(string folder)
        {
            var state = ReadState(folder) ?? throw new FileNotFoundException("No simulated card in " + folder);
            switch ((string)state["Kind"])
            {
                case nameof(SimSdCard):
                    return new SimSdCard(folder, state["Profile"].ToObject<SdCardProfile>());
                case nameof(SimEmmcCard):
                    return new SimEmmcCard(folder, state["Profile"].ToObject<EmmcCardProfile>());
                default:
                    throw new InvalidDataException("Unknown card kind " + state["Kind"]);
            }
        }

        #endregion
    }
}
