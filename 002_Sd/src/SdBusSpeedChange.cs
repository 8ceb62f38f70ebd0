using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using SdPhy;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Sd
{
    /// <summary/>
    [Serializable]
    public class SdBusSpeedChange : IRun
    {
        #region Private Fields

        private readonly SdParameters _parameters;
        private readonly ISdApi _api;

        #endregion

        #region Constructor
        /// <summary>Constructor</summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public SdBusSpeedChange(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Performs the operation as described by the class.
        /// </summary>
        public void Run()
        {
            // Steps run in this order because the bus width and speed commands need a selected
            // card with a known Rca.
            GetCid();
            GetRca();
            SelectCard();

            ChangeTo4BitBus();

            SwitchFunctionCmd();

            // The host clock, mode and width change only after the card has accepted the new
            // function.
            _api.ClockSpeed = _parameters.ClockSpeed;

            _api.DataMode = _parameters.DataMode;
            _api.DataWidth = _parameters.DataWidth;
            _api.SimulateData = _parameters.Simulate;

            // Tuning runs only at 200M, after the host has been set to that clock.
            if (_parameters.ClockSpeed == SdClock.Speed200M)
                TuneDataSdr200();
        }

        private void GetCid()
        {
            var resp = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdResponseType.R2_136, false);
            _parameters.Cid = resp.ResponseData;
        }

        private void GetRca()
        {
            var response = _api.SendCommand(SdCommand.SendRca, SdResponseType.R6_48, false);
            // Takes the RCA from bytes 2 and 3 into the upper 16 bits, as in the init operation.
            _parameters.Rca = (uint)(response.ResponseData[2] + (response.ResponseData[3] << 8)) << 16;

            response = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.R2_136, false);
            _parameters.Csd = response.ResponseData;
        }

        private void SelectCard()
        {
            var response = _api.SendCommand(SdCommand.SelectCard, _parameters.Rca, SdResponseType.R1b_48, false);
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);

            // The timeout check comes after the busy wait, so a card that never answers still
            // costs the full busy timeout.
            if (response.Status == SdResponseStatus.Timeout)
            { 
                throw new ViperException(ErrorCodes.SdCommandError, "DUT" + _parameters.DutId + ": CMD7 - card timed out during card selection.");    
            }

            var cardIsLocked = (response.ResponseData[3] & 0x02) > 0;
            if (cardIsLocked)
                UnlockCard();
        }

        private void UnlockCard()
        {
            throw new Exception("Card is locked");
        }

        private void ChangeTo4BitBus()
        {
            // APP_CMD with the Rca must come right before the application command that follows it.
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdResponseType.R1_48, false);
            // Argument 0x02 asks for the 4-bit bus width.
            _api.SendCommand(SdAppCommand.SetBusWidth, 0x02, SdResponseType.R1_48, false);
        }

        private void SwitchFunctionCmd()
        {
            var function1Arg = 0u;
            var function2Arg = 0u;

            if (_parameters.DataMode == SdDataMode.GenericSerial)
            {
                switch (_parameters.ClockSpeed)
                {
                    case SdClock.Speed200M: // SDR104
                        // In each value the high byte 0x80 sets switch mode and the low nibble
                        // selects the access mode; the Fs leave the other function groups
                        // unchanged.
                        function2Arg = 0x80FFFFF3; // SD8 100MHz
                        break;
                    case SdClock.Speed100M: // SDR50
                        function2Arg = 0x80FFFFF2; // SD4 50MHz
                        break;
                    case SdClock.Speed50M: // SDR25
                        function2Arg = 0x80FFFFF1; // SD 25MHz
                        break;
                }
            }
            else
            {
                if (_parameters.ClockSpeed == SdClock.Speed50M)
                    function2Arg = 0x80FFFFF4; // DDR50
            }
         
            // Clock and mode pairs not listed here send no SWITCH at all.
            if (function2Arg == 0)
                return;

            var bytes = new byte[512];

            // function1Arg stays zero as written, so this branch never runs.
            if (function1Arg != 0)
            {
                _api.SendCommand(SdCommand.SwitchFunc, function1Arg, SdResponseType.R1_48, false);
                // SWITCH returns a 512-bit status block that must be read out to finish the data
                // phase; its content is discarded.
                _api.ReadPageWithFifoNoCrc(ref bytes, false, 512);
            }
            _api.SendCommand(SdCommand.SwitchFunc, function2Arg, SdResponseType.R1_48, false);
            _api.ReadPageWithFifoNoCrc(ref bytes, false, 512);
        }

        /// <summary>
        /// Modulo that always returns a value in 0..n-1, for example -3 mod 64 is 61 where % would
        /// give -3.
        /// </summary>
        private static int EuclideanModN(int a, int n)
        {
            var r = a % n;
            if (r < 0)
                return r + n;
            else
                return r;
        }
        
        /// <summary>
        /// Shortest distance around a ring of n taps; taps 2 and 62 are 4 apart when n is 64.
        /// </summary>
        private static int DistanceModN(int a, int b, int n = 64)
        {
            var x = EuclideanModN(a - b, n);
            var y = EuclideanModN(b - a, n);
            return Math.Min(x, y);
        }

        /// <summary>
        /// Picks the tap among 0..63 with the largest summed ring distance to the failing taps;
        /// ties keep the lowest tap.
        /// </summary>
        internal static int MaxDistanceFromBadIndices(IEnumerable<int> badIndices)
        {
            // With no failing taps every sum is 0, so tap 0 wins.
            var maxTotalDistance = Int32.MinValue;
            var maxDistanceVal = -1;

            foreach (var val in Enumerable.Range(0, 64))
            {
                var totalDistance = 0;
                foreach (var badIndex in badIndices)
                {
                    totalDistance += DistanceModN(val, badIndex);
                }

                if (totalDistance > maxTotalDistance)
                {
                    maxTotalDistance = totalDistance;
                    maxDistanceVal = val;
                }
            }

            return maxDistanceVal;
        }

        /// <summary>
        /// Sweeps all 64 delay taps, records which taps fail on each of the 8 data lines, then sets
        /// each line to the tap farthest from its failures.
        /// </summary>
        private void TuneDataSdr200()
        {
            var invalidBitIndex = new List<int>[8] { new List<int>(), new List<int>(), new List<int>(),
                new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };

            var bytes = new byte[512];
            var idx = 0;
            var delay = 0;
            var centerTaps = new int[8];
            uint tuningValue = 0;

            for (idx = 0; idx < 64; idx++)
            {
                // Tap indexes 32..63 reuse delays 0..31 with bit 17 set; tap 40 becomes delay 8
                // plus bit 17.
                var delayInTap = (idx >= 32 ? (uint)idx - 32 : (uint)idx);
                bool isUpperTap = idx > 31;

                // The delay sits at bit 10 and up; 0xff puts all eight lines on the same delay
                // during the sweep.
                tuningValue = delayInTap << 10 | 0xff;
                if (isUpperTap) { tuningValue |= (1 << 17); }
                _api.SetTuningValue(tuningValue);

                _api.SendCommand(SdCommand.SendTuningBlock, SdResponseType.R1_48, false);
                _api.ReadPageWithFifoNoCrc(ref bytes, false, 512);

                for (var i = 0; i < 64; i++)
                {
                    for (var j = 0; j < 8; j++)
                    {
                        var expected = TuningBlock[i] & (1 << j);
                        var actual = bytes[i] & (1 << j);
                        // The tap is recorded once per line, and break stops checking the rest of
                        // that byte's bits after the first new failure.
                        if (((actual) != (expected)) && (!invalidBitIndex[j].Contains(idx)))
                        {
                            invalidBitIndex[j].Add(idx);
                            break;
                        }
                    }
                }
            }

            int numTapLt16 = 0;
            int numTapGt48 = 0;
            for (idx = 0; idx < 8; idx++)
            {
                centerTaps[idx] = MaxDistanceFromBadIndices(invalidBitIndex[idx]);
                if (centerTaps[idx] < 16)
                {
                    numTapLt16++;
                }
                if (centerTaps[idx] > 48)
                {
                    numTapGt48++;
                }
            }

            // Lines centered below 16 and above 48 lie on opposite ends of the ring; they are
            // pushed to the same end so the average below is not pulled to the middle.
            if ((numTapLt16 != 0) && (numTapGt48 != 0))
            {
                int shiftTapValue = 0;
                // The side with more lines wins, and a tie goes to tap 0.
                if (numTapGt48 > numTapLt16)
                {
                    shiftTapValue = 63;
                }

                for (idx = 0; idx < 8; idx++)
                {
                    // Values of exactly 32 are never moved by either test.
                    if ((centerTaps[idx] < 32) && (shiftTapValue > 32))
                    {
                        centerTaps[idx] = shiftTapValue;
                    }
                    if ((centerTaps[idx] > 32) && (shiftTapValue < 32))
                    {
                        centerTaps[idx] = shiftTapValue;
                    }
                }
            }

            for (idx = 0; idx < 8; idx++)
            {
                delay = centerTaps[idx];
                tuningValue = 0;
                if (delay > 31)
                {
                    delay -= 32;
                    tuningValue = (1 << 17);
                }
                // Each write holds one line's delay plus a one-hot bit 0..7 naming that line.
                tuningValue |= (uint)(delay << 10) | (uint)(1 << idx);
                _api.SetTuningValue(tuningValue);
            }
            var sum = centerTaps.Sum();
            // Integer average of the 8 taps, for example 263 / 8 = 32, which is then written with
            // bit 8 set.
            var centerTap = sum / 8;
            tuningValue = 0;
            if (centerTap > 31)
            {
                centerTap -= 32;
                tuningValue = (1 << 17);
            }
            tuningValue |= (uint)(centerTap << 10 | (1 << 8));
            _api.SetTuningValue(tuningValue);

        }

        #endregion

        #region IOperation Members
        /// <summary>
        /// When this object is invalid, returns false along with errors explaining why the object is invalid.
        /// </summary>
        /// <param name="errors">Collection containing instances of class DriverValidationError.
        /// These are the object's current list of errors affecting whether the object is Valid or not. 
        /// The current method call may generate new errors and add them to this collection.
        /// </param>
        /// <returns><b>True</b> when entire object structure is valid; <b>False</b> otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether optional operation. is this
        /// </summary>
        /// <value>
        /// true if optional, false if not.
        /// </value>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this object is enabled.
        /// </summary>
        /// <value>
        /// true if enabled, false if not.
        /// </value>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        private bool _enabled = true;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get
            {
                return "Initialize - Bus Speed Change";
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object modifies device.
        /// </summary>
        /// <value>
        /// true if modifies device, false if not.
        /// </value>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether run serial.
        /// </summary>
        /// <value>
        /// true if run serial, false if not.
        /// </value>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The overall test result has passed.
        /// </summary>
        /// <param name="errors">Collection containing instances of class DriverValidationError.
        ///  These are the class's current list of errors affecting whether the class is Valid or not.
        ///  The current method call may generate new errors and add them to this collection.
        /// </param>
        /// <returns><c>true</c> if the object is valid; <c>false</c> otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Gets the specified MSG.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Puts the specified command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        #region Initialize - Bus Speed Change - SD 3.0
        /// <summary>
        /// Expected 64-byte pattern; byte i of each tuning read is compared bit by bit against byte
        /// i here.
        /// </summary>
        private static readonly byte[] TuningBlock = new byte[]
        {
            0xFF, 0x0F, 0xFF, 0x00, 0xFF, 0xCC, 0xC3, 0xCC, 0xC3, 0x3C, 0xCC, 0xFF, 0xFE, 0xFF, 0xFE, 0xEF,
            0xFF, 0xDF, 0xFF, 0xDD, 0xFF, 0xFB, 0xFF, 0xFB, 0xBF, 0xFF, 0x7F, 0xFF, 0x77, 0xF7, 0xBD, 0xEF,
            0xFF, 0xF0, 0xFF, 0xF0, 0x0F, 0xFC, 0xCC, 0x3C, 0xCC, 0x33, 0xCC, 0xCF, 0xFF, 0xEF, 0xFF, 0xEE,
            0xFF, 0xFD, 0xFF, 0xFD, 0xDF, 0xFF, 0xBF, 0xFF, 0xBB, 0xFF, 0xF7, 0xFF, 0xF7, 0x7F, 0x7B, 0xDE
        };
        #endregion
    }
}
