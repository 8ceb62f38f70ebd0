/*
 * Brings an eMMC device out of reset and into the transfer state at the configured bus width,
 * unless simulation is switched on. Run drops the clock to 400 kHz and sends CMD0 five times. It
 * then calls the identification and setup steps in a fixed order, each a single command through
 * the shared ISdApi. The steps leave CID, RCA and the sector-addressing flag in the shared
 * SdParameters object for later operations. The IOperation members are fixed answers and touch no
 * device state.
 */
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using SdPhy;
using System;

namespace Sd
{
    /// <summary/>
    [Serializable]
    public class EmmcInitOperation : IRun
    {
        private ISdApi _api;
        /// <summary>
        /// Shared with the other operations: read for voltage, timeouts, data mode and width, and
        /// written with Cid, Rca and SdHc so later steps see the card's identity.
        /// </summary>
        private SdParameters _parms;

        public EmmcInitOperation(ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
        }

        #region IRun Members

        /// <summary/>
        public void Run()
        {
            // In simulation Run sends nothing at all, so Cid, Rca and SdHc keep whatever the
            // parameters already held.
            if (!_parms.Simulate)
            {
                // Set target FPGA clock speed for SD initialization...
                _api.ClockSpeed = SdClock.Speed400k;

                // Ensure Data Mode is 'Generic Serial'
                _api.DataMode = SdDataMode.GenericSerial;

                // Perform a number of CMD0 'go_idle' attempts to reset PHY for subsequent operations...
                for (int i = 0; i < 5; i++)
                    _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.None);

                // The order follows the device state machine: CMD1 until ready, CMD2 for identity,
                // CMD3 for an address, then CMD7 selects by that address before the two CMD6
                // switches, which need the transfer state.
                InitCard();
                GetCid();
                GetRca();
                GetCsd();
                SelectCard();
                SetHighSpeedMode();
                SetBusMode();
            }
        }

        private void SetHighSpeedMode()
        {
            // eMMC CMD6 argument: access 3 (write byte) in bits 24–25, EXT_CSD index 0xB9 (185,
            // HS_TIMING) in bits 16–23, value 1 in bits 8–15, giving 0x03B90100.
            _api.SendCommand(SdCommand.SwitchFunc, ((uint)0x03 << 24) + ((uint)0xB9 << 16) + ((uint)0x01 << 8) + ((uint)0x00 << 0), SdResponseType.R1b_48, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
        }

        private void SetBusMode()
        {
            // Same CMD6 layout, writing EXT_CSD byte 0xB7 (183, BUS_WIDTH). GenericSerial with
            // Byte8 gives 0x03B70200 (value 2). Spi with Byte8 adds bit 10, giving 0x03B70600
            // (value 6). Any width other than Byte8 sets bit 8 instead (value 1, or 5 with Spi).
            uint value = ((uint)0x03 << 24) + ((uint)0xB7 << 16);

            if (_parms.DataMode == SdDataMode.Spi) value += ((uint)0x01 << 10);
            if (_parms.DataWidth == SdDataWidth.Byte8) value += ((uint)0x01 << 9);
            else value += ((uint)0x01 << 8);

            _api.SendCommand(SdCommand.SwitchFunc, value, SdResponseType.R1b_48, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
        }

        private void GetCsd()
        {
            // The CSD reply is not kept; Csd in the parameters is left as it was.
            _api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2_136, false);
        }

        private void GetCid()
        {
            // The argument is whatever Rca holds at this point, which is 0 on a fresh SdParameters
            // because GetRca runs afterwards.
            var resp = _api.SendCommand(SdCommand.CMD2SendCid, _parms.Rca, SdResponseType.R2_136, false);
            _parms.Cid = resp.ResponseData;
        }

        #region Card Init & Identification Functions

        private void InitCard()
        {
            // OCR bit 30 asks for sector addressing; the voltage window bits are added below.
            uint vccArg = ((uint)1 << 30); 
            switch (_parms.IoVoltage)
            {
                case SdVoltage.Volt33:
                    // 0x1FF shifted by 15 sets OCR bits 15–23.
                    vccArg |= ((uint)0x1FF << 15); // __OCR__Include 3.3 Volt
                    break;
                case SdVoltage.Volt180:
                    vccArg |= ((uint)0x01 << 7); // OCR: Include 1.8 Volt (1.7 – 1.95)
                    break;
                default:
                    throw new Exception("Unsupported IoVoltage");
            }
            
            DateTime initTimeout = DateTime.Now + TimeSpan.FromMilliseconds(_parms.InitTimeoutMs);
            int loopCount = 0;
            bool didWarning = false;
            while (true)
            {
                var resp = _api.SendCommand(SdCommand.CMD1SendOpCond, vccArg, SdResponseType.R3_48, true);
                // ResponseData[3] is the top byte of the 32-bit OCR, so 0x80 tests bit 31, which
                // the card sets once power-up is complete.
                if ((resp.Status != SdResponseStatus.Timeout) && (resp.ResponseData != null) && ((resp.ResponseData[3] & 0x80) != 0)) // Card has completed its power-up 
                {
                    // OCR bit 30: sector addressing; a device of 2 GB or less is byte addressed.
                    _parms.SdHc = (resp.ResponseData[3] & 0x40) != 0;
                    break; // SUCCESS!
                }
                else
                {
                    // Attempts run back to back with no delay. A failure only turns fatal after
                    // the deadline has passed and loopCount is above 10. That marks the warning,
                    // and the next failure throws, so at least 13 CMD1 attempts and InitTimeoutMs
                    // (3000 ms by default) pass first.
                    if (didWarning)
                        throw new Exception("Sd card timed out during initalize");

                    if (DateTime.Now > initTimeout)
                    {
                        if (loopCount > 10)
                        {
                            didWarning = true;
                        }
                    }

                    loopCount++;
                }
            }
        }

        private void GetRca()
        {
            var response = _api.SendCommand(SdCommand.SendRca, SdResponseType.R1_48, false);
            // Response bytes 2 and 3 form the RCA, which is moved into the top 16 bits where CMD7,
            // CMD9 and CMD13 expect it. For example, bytes 2 = 0x01 and 3 = 0x00 give 0x00010000.
            _parms.Rca = (uint)(response.ResponseData[2] + (response.ResponseData[3] << 8)) << 16;

            _api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2_136, false);
        }
  
        private void GetStatus()
        {
            var response = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1_48, false);
            // ResponseData[1] holds status bits 8–15, so shifting by 1 and masking 4 bits yields
            // bits 9–12, the current state (4 means Tran).
            var currentState = (response.ResponseData[1] >> 1) & 0x0f; // Bits 9-12
            Console.WriteLine("CMD13 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}", response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0], currentState);
        }

        #endregion

        #region Card Management Functions

        private void SelectCard()
        {
            // CMD7 with the RCA moves the device from stand-by to transfer; R1b means it may hold
            // busy, hence the wait.
            _api.SendCommand(SdCommand.SelectCard, _parms.Rca, SdResponseType.R1b_48, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
        }

        #endregion

        #endregion

        #region IOperation Members

        /// <summary/>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary/>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary/>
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

        /// <summary/>
        public string Name
        {
            get
            {
                return "Emmc Initialize";
            }
        }

        /// <summary/>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary/>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary/>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary/>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary/>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary/>
        public string Get(string msg)
        {
            return null;
        }
        
        /// <summary/>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
