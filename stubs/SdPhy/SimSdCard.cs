// Device stand-in: a simulated SD card (SD 2.0 with optional UHS-I 1.8 V switch, or an SD 1.x card)
// that answers the commands of the SD bus operations. The plainest model of the SD physical layer.
using System;
using System.Collections.Generic;

namespace SdPhy.Simulation
{
    /// <summary>Identity and options of a simulated SD card.</summary>
    public class SdCardProfile
    {
        public long Sectors { get; set; } = 0x00760000;
        public bool HighCapacity { get; set; } = true;
        /// <summary>Accepts the 1.8 V switch (S18A).</summary>
        public bool Uhs { get; set; } = true;
        /// <summary>An SD 1.x card: CMD8 is not answered.</summary>
        public bool Sd1x { get; set; }
        /// <summary>The card never finishes power-up: ACMD41 stays busy.</summary>
        public bool NeverReady { get; set; }
        public byte[] Cid { get; set; } = new byte[16];
        public byte ErasedValue { get; set; }
    }

    public class SimSdCard : SimCard
    {
        private const int PollsUntilReady = 2;
        private const uint OcrVoltageWindow = 0x00FF8000;

        /// <summary>The 64-byte tuning pattern the card sends for CMD19.</summary>
        private static readonly byte[] TuningPattern =
        {
            0xFF, 0x0F, 0xFF, 0x00, 0xFF, 0xCC, 0xC3, 0xCC, 0xC3, 0x3C, 0xCC, 0xFF, 0xFE, 0xFF, 0xFE, 0xEF,
            0xFF, 0xDF, 0xFF, 0xDD, 0xFF, 0xFB, 0xFF, 0xFB, 0xBF, 0xFF, 0x7F, 0xFF, 0x77, 0xF7, 0xBD, 0xEF,
            0xFF, 0xF0, 0xFF, 0xF0, 0x0F, 0xFC, 0xCC, 0x3C, 0xCC, 0x33, 0xCC, 0xCF, 0xFF, 0xEF, 0xFF, 0xEE,
            0xFF, 0xFD, 0xFF, 0xFD, 0xDF, 0xFF, 0xBF, 0xFF, 0xBB, 0xFF, 0xF7, 0xFF, 0xF7, 0x7F, 0x7B, 0xDE,
        };

        private readonly SdCardProfile _profile;
        private readonly SparseArea _user;
        private bool _appCmd;
        private int _polls;
        private bool _s18Accepted;
        private bool _switchingVoltage;
        /// <summary>Function group 1 of CMD6: 0 default, 1 high speed, 2 SDR50, 3 SDR104, 4 DDR50.</summary>
        private uint _busSpeed;

        public SimSdCard(string folder, SdCardProfile profile) : base(folder)
        {
            _profile = profile;
            _user = new SparseArea(profile.Sectors, profile.ErasedValue);
            if (folder != null)
                LoadAreas();
        }

        /// <summary>I/O signalling switched to 1.8 V.</summary>
        public bool LowVoltageSignalling { get; private set; }

        protected override bool SectorAddressing => _profile.HighCapacity;
        protected override object Profile => _profile;
        protected override IEnumerable<KeyValuePair<string, SparseArea>> Areas
        {
            get { yield return new KeyValuePair<string, SparseArea>("user", _user); }
        }

        protected override void Reset()
        {
            base.Reset();
            _appCmd = false;
            _polls = 0;
            _s18Accepted = false;
            _switchingVoltage = false;
            _busSpeed = 0;
        }

        public override void PowerOn()
        {
            LowVoltageSignalling = false;
            base.PowerOn();
        }

        public override bool PinLow(string pin) => _switchingVoltage;

        /// <summary>The 200M clock (SDR104) carries data only in the SDR104 mode.</summary>
        public override bool RunsAt(SdClock clock) => clock != SdClock.Speed200M || _busSpeed == 3;

        public override void ClockStarted(float vio)
        {
            if (_switchingVoltage && vio < 2.0f)
            {
                _switchingVoltage = false;
                LowVoltageSignalling = true;
            }
        }

        protected override byte[] Handle(byte index, uint argument)
        {
            bool app = _appCmd;
            _appCmd = false;
            if (app)
            {
                switch (index)
                {
                    case 41: return SendOpCond(argument);
                    case 6:
                        // ACMD6 answers in the Tran state, but this stub ignores its argument, the
                        // bus width, while under the SD standard a card switches its data bus to
                        // the width the host asks for.
                        return State == CardState.Tran ? R1(AppCmd) : null;
                }
            }

            switch (index)
            {
                case 0:
                    Reset();
                    return null;
                case 8:
                    if (_profile.Sd1x || State != CardState.Idle)
                        return null;
                    return new byte[] { (byte)argument, (byte)(argument >> 8 & 0xF), 0, 0 };
                case 55:
                    if (State == CardState.Ina || (State != CardState.Idle && !Addressed(argument)))
                        return null;
                    _appCmd = true;
                    return R1(AppCmd);
                case 11:
                    if (State != CardState.Ready || !_s18Accepted)
                        return null;
                    _switchingVoltage = true;
                    return R1() ;
                case 2:
                    if (State != CardState.Ready)
                        return null;
                    State = CardState.Ident;
                    return (byte[])_profile.Cid.Clone();
                case 3:
                    if (State != CardState.Ident && State != CardState.Stby)
                        return null;
                    var r6 = Status();
                    // The RCA is fixed on every CMD3 here, while under the SD standard a card
                    // publishes a new RCA each time CMD3 is sent.
                    Rca = 0xAAAA0000;
                    State = CardState.Stby;
                    return BitConverter.GetBytes(Rca | (r6 & 0x1FFF));
                case 9:
                    return State == CardState.Stby && Addressed(argument) ? Csd() : null;
                case 7:
                    return Select(argument);
                case 13:
                    return State != CardState.Idle && Addressed(argument) ? R1() : null;
                case 16:
                    if (State != CardState.Tran)
                        return null;
                    return R1(!_profile.HighCapacity && argument != BlockSize ? BlockLenError : 0);
                case 6:
                    if (State != CardState.Tran)
                        return null;
                    // The UHS-I modes (SDR50, SDR104, DDR50) only at 1.8 V signalling; 0xF: not switched.
                    uint function = argument & 0xF;
                    if (function >= 2 && function <= 4 && !LowVoltageSignalling)
                        function = 0xF;
                    else if ((argument & 0x80000000) != 0 && function != 0xF)
                        _busSpeed = function;
                    // Only the function group 1 result is filled in this 64-byte switch status,
                    // and groups 2 to 6 of the argument are ignored; the current and support
                    // fields a real card reports stay zero in this stub.
                    var switchStatus = new byte[64];
                    switchStatus[16] = (byte)function;
                    Queue(switchStatus);
                    return R1();
                case 19:
                    if (State != CardState.Tran)
                        return null;
                    Queue((byte[])TuningPattern.Clone());
                    return R1();
                case 17: return StartStream(_user, argument, false, true);
                case 18: return StartStream(_user, argument, false, false);
                case 24: return StartStream(_user, argument, true, true);
                case 25: return StartStream(_user, argument, true, false);
                case 12: return StopStream();
                case 32: return EraseBound(_user, argument, true);
                case 33: return EraseBound(_user, argument, false);
                case 38: return EraseRange(_user);
                default:
                    return null;
            }
        }

        /// <summary>ACMD41: power-up; ready after a few polls when the host's request fits the card.</summary>
        private byte[] SendOpCond(uint argument)
        {
            if (State != CardState.Idle && State != CardState.Ready)
                return null;
            if ((argument & OcrVoltageWindow) == 0)
            {
                State = CardState.Ina;
                return null;
            }
            bool hcs = (argument & 0x40000000) != 0;
            uint ocr = OcrVoltageWindow;
            bool ready = !_profile.NeverReady && ++_polls >= PollsUntilReady && (hcs || !_profile.HighCapacity);
            if (ready)
            {
                ocr |= 0x80000000;
                if (_profile.HighCapacity)
                    ocr |= 0x40000000;
                _s18Accepted = _profile.Uhs && hcs && (argument & 0x01000000) != 0;
                if (_s18Accepted)
                    ocr |= 0x01000000;
                State = CardState.Ready;
            }
            return BitConverter.GetBytes(ocr);
        }

        /// <summary>CSD version 2.0: C_SIZE = capacity / 512 KiB - 1.</summary>
        private byte[] Csd()
        {
            // This stub sets only CSD_STRUCTURE and C_SIZE, always as CSD version 2.0 even when
            // HighCapacity is false; under the SD standard a standard-capacity card carries CSD
            // version 1.0, and a real CSD fills its other fields, such as TRAN_SPEED and
            // READ_BL_LEN.
            var csd = new byte[16];
            long cSize = _profile.Sectors / 1024 - 1;
            csd[15] = 0x40;
            csd[7] = (byte)(cSize >> 16 & 0x3F);
            csd[6] = (byte)(cSize >> 8);
            csd[5] = (byte)cSize;
            return csd;
        }
    }
}
