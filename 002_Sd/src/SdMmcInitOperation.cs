using System;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Logger;

namespace Sd
{
    /// <summary>
    /// See SD Specification Part 1 - Physical Layer Specification - Version 5.0 - Figure 4-22
    /// </summary>
    [Serializable]
    public class SdMmcInitOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        /// <summary>
        /// SD init that falls back to MMC (CMD1) when ACMD41 never reports ready; records in the
        /// parameters whether the card is SD.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly SdParameters _parameters;
        private readonly SdPhy.ISdApi _api;
        public bool FpgaBit31Issue { get; set; }
        private readonly byte[] _buffer;

        public SdMmcInitOperation(SdPhy.ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            // big buffer to insure we don't overflow when we read
            _buffer = new byte[4096];
        }

        public void Run()
        {
            _api.ClockSpeed = SdPhy.SdClock.Mhz025;
            _api.DataMode = SdPhy.SdDataMode.Idle;
            // Starts by assuming high capacity so the first ACMD41 asks for it; InitializeCard
            // overwrites this from the card's answer.
            _parameters.SdHc = true;

            Thread.Sleep(1);

            // CMD0 GO_IDLE_STATE Response type - NA
            _api.SendCommand(SdCommand.CMD0GoIdle, SdPhy.SdResponseType.None, false);
            CheckSd20Support();
            // A true result means ACMD41 timed out; the retry runs with SdHc already cleared, so
            // it asks without the capacity bit.
            var needsMmc = InitializeCard();
            if( needsMmc)
                needsMmc = InitializeCard(); // try twice
            if(needsMmc)
            {
                // CMD0 GO_IDLE_STATE Response type - NA
                _api.SendCommand(SdCommand.CMD0GoIdle, SdPhy.SdResponseType.None, false);
                // CMD0 GO_IDLE_STATE Response type - R1
                _api.SendCommand(SdCommand.CMD0GoIdle, 0, SdPhy.SdResponseType.SdStatusResponse, false);
                InitMmc();
                GetCid();
                // MMC cards take the host-assigned RCA; 0x5A0000 puts 0x5A in the upper 16 bits
                // where the RCA argument lives.
                SetRca(0x5A0000);
                var responseCmd13 = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
                Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8}, State: {2}  ", _parameters.Rca, _parameters.GetErrorCodeValue(responseCmd13), _parameters.GetCurrentStateString(responseCmd13));
                SelectCard();
                // 1-Bit
                _api.DataWidth = SdPhy.SdDataWidth.Bits001;
                // MMC stays on a 1-bit bus at the configured MMC clock; no bus-width or high-speed
                // switch is sent.
                _api.ClockSpeed = _parameters.MmcClockSpeed; // speed should be contrianed in the parameters
                _parameters.IsSdCard = false;
                // CMD 13 status
                responseCmd13 = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
                Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8}, State: {2}  ", _parameters.Rca, _parameters.GetErrorCodeValue(responseCmd13), _parameters.GetCurrentStateString(responseCmd13));
            }
            else
            {
                GetCid();
                GetRca();
                SelectCard();
                // Block-addressed cards have a fixed 512-byte block; only byte-addressed cards
                // need CMD16.
                if (!_parameters.SdHc)
                {
                    SetBlockLength();
                }
                if (_parameters.DataWidth == SdPhy.SdDataWidth.Bits004)
                {
                    // Bus width and speed switches are sent to the card first; the host side is
                    // changed only afterwards so both ends agree.
                    ChangeTo4BitBus();
                }
                if (_parameters.ClockSpeed == SdPhy.SdClock.Mhz050)
                {
                    HighSpeedMode();
                }
                _api.ClockSpeed = _parameters.ClockSpeed;
                _api.DataWidth = _parameters.DataWidth;
                _parameters.IsSdCard = true; // state for subsequent operations
            }

            if (_parameters.IsSdCard)
            {
                if (_parameters.SdHc)
                {
                    Logger.Info("--> SD (HS-type) Card found");
                }
                else
                {
                    Logger.Info("--> SD (non-HS) Card found");
                }
            }
            else 
            {
                Logger.Info("--> MMC Card found");
            }
        }

        private void ChangeTo4BitBus()
        {
            // CMD55 Response type - R1
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            //Set Bus Width command - Response type - R1
            _api.SendCommand(SdAppCommand.SetBusWidth, 2, SdPhy.SdResponseType.SdStatusResponse, false);
        }

        private void HighSpeedMode()
        {
            // Switch mode command - Response type - R1(Same as R1 in SD card)
            /* Section 4.3.10.1 of SD Simplified Specification Version 2.0: 
             *   Mode         Group 1      = 2 -> Select High Speed
             *   Access Mode  Group 2(15~0) = F – No Influence (Retention)
             *   Command Set  Group 3(11~8) = F –  No Influence (Retention)
             *   Power Limit  Group 4(7~4)  =  F –  No Influence (Retention)
             *   Driver Stre  Group 5(3~0)  =  F  No Influence(Retention)
             */
            _api.SendCommand(SdCommand.SwitchFunc, 0x80FFFFF1, SdPhy.SdResponseType.SdStatusResponse, false);

            // Read 512 bits (64 Bytes) status data - No response
            var buffer = new byte[512];
            // The switch status block must be drained from the FIFO before the next command,
            // though its contents are not examined.
            _api.ReadPageWithFifoNoCrc(ref buffer, false, 512);
        }

        private void SelectCard()
        {
            // CMD 7 - response type - R1
            _api.SendCommand(SdCommand.SelectCard, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            // CMD7 can leave the card busy; the next command waits until it releases DAT0 or the
            // timeout passes.
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
        }

        private void CommandOne()
        {
            // device is unidentified
            var responseCmd2 = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdPhy.SdResponseType.SdCidResponse, false);
            _parameters.Cid = responseCmd2.ResponseData;
            Console.WriteLine(@"   DUT{0} - CMD2  CID (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}", _parameters.DutId, responseCmd2.ResponseData[15], responseCmd2.ResponseData[14], responseCmd2.ResponseData[13], responseCmd2.ResponseData[12], responseCmd2.ResponseData[11], responseCmd2.ResponseData[10], responseCmd2.ResponseData[9], responseCmd2.ResponseData[8], responseCmd2.ResponseData[7], responseCmd2.ResponseData[6], responseCmd2.ResponseData[5], responseCmd2.ResponseData[4], responseCmd2.ResponseData[3], responseCmd2.ResponseData[2], responseCmd2.ResponseData[1], responseCmd2.ResponseData[0]);
        }

        private void GetCid()
        {
            // CMD2 - Response Type - R2
            var responseCmd2 = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdPhy.SdResponseType.SdCidResponse, false);
            _parameters.Cid = responseCmd2.ResponseData;
            Console.WriteLine(@"   DUT{0} - CMD2  CID (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}", _parameters.DutId, responseCmd2.ResponseData[15], responseCmd2.ResponseData[14], responseCmd2.ResponseData[13], responseCmd2.ResponseData[12], responseCmd2.ResponseData[11], responseCmd2.ResponseData[10], responseCmd2.ResponseData[9], responseCmd2.ResponseData[8], responseCmd2.ResponseData[7], responseCmd2.ResponseData[6], responseCmd2.ResponseData[5], responseCmd2.ResponseData[4], responseCmd2.ResponseData[3], responseCmd2.ResponseData[2], responseCmd2.ResponseData[1], responseCmd2.ResponseData[0]);
        }

        private void GetCsd()
        {
            var responseCmd9 = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdPhy.SdResponseType.SdCidResponse, false);
            _parameters.Csd = responseCmd9.ResponseData;
            Console.WriteLine(@"   DUT{0} - CMD9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}", _parameters.DutId, responseCmd9.ResponseData[15], responseCmd9.ResponseData[14], responseCmd9.ResponseData[13], responseCmd9.ResponseData[12], responseCmd9.ResponseData[11], responseCmd9.ResponseData[10], responseCmd9.ResponseData[9], responseCmd9.ResponseData[8], responseCmd9.ResponseData[7], responseCmd9.ResponseData[6], responseCmd9.ResponseData[5], responseCmd9.ResponseData[4], responseCmd9.ResponseData[3], responseCmd9.ResponseData[2], responseCmd9.ResponseData[1], responseCmd9.ResponseData[0]);
        }

        /// <summary>
        /// Sets the RCA to the provided value.  Some MMC's don't respond to an RCA of 0 when the rca is wanted.
        /// </summary>
        /// <param name="rcaValue"></param>
        private void SetRca(uint rcaValue)
        {
            // CMD3 -  - Response type - R6 - Set the RCA
            var response = _api.SendCommand(SdCommand.SendRca, rcaValue, SdPhy.SdResponseType.Cmd3Response, false);
            Console.WriteLine(@"   DUT{0} - CMD3 RCA - Status (31-0): {1:X8}, State: {2} ", _parameters.DutId, _parameters.GetErrorCodeValue(response), _parameters.GetCurrentStateString(response));

            //-- Store off the new RCA assuming all went OK
            _parameters.Rca = rcaValue;
            // CMD9 - Response type - R2 - Send CSD Register
            var responseCmd9 = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdPhy.SdResponseType.SdCidResponse, false);
            _parameters.Csd = responseCmd9.ResponseData;
            Console.WriteLine(@"   DUT{0} - CMD 9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}", _parameters.DutId, responseCmd9.ResponseData[15], responseCmd9.ResponseData[14], responseCmd9.ResponseData[13], responseCmd9.ResponseData[12], responseCmd9.ResponseData[11], responseCmd9.ResponseData[10], responseCmd9.ResponseData[9], responseCmd9.ResponseData[8], responseCmd9.ResponseData[7], responseCmd9.ResponseData[6], responseCmd9.ResponseData[5], responseCmd9.ResponseData[4], responseCmd9.ResponseData[3], responseCmd9.ResponseData[2], responseCmd9.ResponseData[1], responseCmd9.ResponseData[0]);
        }

        private void GetRca(uint rcaValue = 0)
        {
            // CMD3 - Response type R6 - Send RCA Register
            var response = _api.SendCommand(SdCommand.SendRca, rcaValue, SdPhy.SdResponseType.Cmd3Response, false);
            Console.WriteLine(@"   DUT{0} - CMD3 RCA (127-0): {1:X2} {2:X2} {3:X2} {4:X2}", _parameters.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);

            // R6 carries the new RCA in bytes 3 and 2; it is shifted into the upper 16 bits, the
            // form later commands take as argument. Example: bytes 3=0x12, 2=0x34 give 0x12340000.
            _parameters.Rca = (response.ResponseData[2] + ((uint)response.ResponseData[3] << 8)) << 16;
            // CMD9 - Response type - R2 - Send CSD Register
            var responseCmd9 = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdPhy.SdResponseType.SdCidResponse, false);
            _parameters.Csd = responseCmd9.ResponseData;
            Console.WriteLine(@"   DUT{0} - CMD 9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}", _parameters.DutId, responseCmd9.ResponseData[15], responseCmd9.ResponseData[14], responseCmd9.ResponseData[13], responseCmd9.ResponseData[12], responseCmd9.ResponseData[11], responseCmd9.ResponseData[10], responseCmd9.ResponseData[9], responseCmd9.ResponseData[8], responseCmd9.ResponseData[7], responseCmd9.ResponseData[6], responseCmd9.ResponseData[5], responseCmd9.ResponseData[4], responseCmd9.ResponseData[3], responseCmd9.ResponseData[2], responseCmd9.ResponseData[1], responseCmd9.ResponseData[0]);
        }

        private void SetBlockLength()
        {
            // CMD16 - Response type - R1 - Set block length
            var response = _api.SendCommand(SdCommand.SetBlockLength, 512, SdPhy.SdResponseType.SdStatusResponse, false);
            Console.WriteLine(@"   DUT{0} - CMD16 Set Block Length - Status (31-0): {1:X8}, State: {2} ", _parameters.DutId, _parameters.GetErrorCodeValue(response), _parameters.GetCurrentStateString(response));
        }

        /// <summary>
        /// Reads the SCR register; makes no change to the Dut.
        /// </summary>
        private void GetScr()
        {
            // CMD13 - Get card status. Response type - R1
            // Arg[0] - RCA: 0x000030, Arg[1] - ACA: 0x00000000.
            // Status: (Type: 2, Data: 0x00000900) - Error: 0x00000000.
            var response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            //-- CMD55 - Response type R1
            _api.SendCommand(SdCommand.AppCmd, SdPhy.SdResponseType.SdStatusResponse, true);

            //-- 17 - ACMD51: Response type R1 - 0x00000920
            _api.SendCommand(SdAppCommand.SendScr, 0, SdPhy.SdResponseType.SdStatusResponse, true);

            //-- 13 - CMD13 - Get card status. Response type - R1
            //-- Arg[0] - RCA: 0x000030, Arg[1] - ACA: 0x00000000.
            //-- Status: (Type: 2, Data: 0x00000920) - Error: 0x00000000.
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            //-- 19 - 8 bytes status data - Response: 00 80 01 CA 00 00 00 00 00 00
            byte[] buffer;
            _api.ReadPageWithFifo(out buffer, false, false);
            _parameters.WriteBufferToLogFile("SCR Data: ", buffer, true);

            //-- 20 - CMD12 - Response type - R1
            _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);

            //-- 21 - CMD13 - Response type - R1
            //-- Arg[0] - RCA: 0x000030
            //-- Status: (Type: 2, Data: 0x00001E00) - Error: 0x00000000.
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            //-- 22 - CMD13 - Response type - R1
            //-- Arg[0] - RCA: 0x000030
            //-- Status: (Type: 2, Data: 0x00000900) - Error: 0x00000000.
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdPhy.SdResponseType.SdStatusResponse, false);
            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));
        }

        private bool InitMmc()
        {
            uint ocr = 0x00FF8000;  
            var timeOut = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdPhy.SdResponse response;
            var numTries = 0;
            var timedOut = false;

            // Fails only one iteration after the deadline passes and more than 30 tries were made,
            // so a short timeout still gives at least 31 attempts.
            while(true)
            {
                Thread.Sleep(1);
                response = _api.SendCommand(SdCommand.CMD1SendOpCond, ocr, SdPhy.SdResponseType.R3, true);

                if (response.Status != SdPhy.SdResponseStatus.TimedOut
                    && response.ResponseData != null)
                {
                    if( FpgaBit31Issue == false && (response.ResponseData[3] & 0x80) != 0)
                    {
                        Console.WriteLine(@"   DUT{0} - PASS: OCR ( 31-0): {1:X2}-{2:X2}-{3:X2}-{4:X2} Cnt:{5}", _parameters.DutId,
                            response.ResponseData[3],
                            response.ResponseData[2],
                            response.ResponseData[1],
                            response.ResponseData[0],
                            numTries);

                        // Copies into the existing Ocr array, which must already hold at least 4
                        // bytes.
                        Array.Copy(response.ResponseData, _parameters.Ocr, 4);
                        // OCR bit 30: sector addressing; a device of 2 GB or less is byte addressed.
                        _parameters.SdHc = (response.ResponseData[3] & 0x40) != 0;
                        break; // card is ready for identification, goto card state 2
                    }
                }
                if (timedOut)
                    throw new ViperExceptions.ViperException(
                        AlgoFoundation.ErrorCodes.Timeout,
                        string.Format("DUT{0}: CMD1 - InitCard - Time out error.", _parameters.DutId));

                if (DateTime.Now > timeOut && numTries > 30)
                    timedOut = true;
                numTries++;
            }
            // Only reached after success; failure always throws.
            return false;
        }

        private bool InitializeCard()
        {
            const uint ocrValueSdDefault = 0x00FC0000; //-- Sd default
            var ocrArgument = ocrValueSdDefault;

            if (_parameters.SdHc)
            {
                ocrArgument = 0x50FC0000; //-- Sdhc     
            }

            var numTries = 0;
            var cardReady = false;
            var timeOut = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdPhy.SdResponse response;
            do
            {
                numTries++;
                // CMD55 Response type - R1
                _api.SendCommand(SdCommand.AppCmd, SdPhy.SdResponseType.SdStatusResponse, true);
                // ACMD41 Response type - R3 - Send Operation Condition Register
                response = _api.SendCommand(SdAppCommand.SendOpCond, ocrArgument, SdPhy.SdResponseType.R3, true);
                // The 100 ms pause paces the polls, so a timeout of T ms gives roughly T/100
                // attempts.
                Thread.Sleep(100);
                if (response.Status != SdPhy.SdResponseStatus.TimedOut
                    && response.ResponseData != null)
                {
                    if (FpgaBit31Issue == false &&
                        (response.ResponseData[3] & 0x80) != 0)
                    {
                        Console.WriteLine(@"   DUT{0} - PASS: OCR ( 31-0): {1:X2}-{2:X2}-{3:X2}-{4:X2} Cnt:{5}", _parameters.DutId, 
                            response.ResponseData[3],
                            response.ResponseData[2],
                            response.ResponseData[1],
                            response.ResponseData[0],
                            numTries);

                        Array.Copy(response.ResponseData, _parameters.Ocr, 4);
                        cardReady = true;
                        break; // card is ready for identification, goto card state 2
                    }
                }
            
            } while (DateTime.Now <= timeOut);
            if (FpgaBit31Issue == false || response.Status == SdPhy.SdResponseStatus.TimedOut || response.ResponseData == null)
            {   // timed out & no fpga OCR card busy bug, or no answer to the last ACMD41?
                if (!cardReady)
                {
                    // A timeout is taken as a non-SD card: returns true to request the MMC path
                    // with SdHc cleared.
                    _parameters.SdHc = false;
                    return true;
                }
            }
            // With FpgaBit31Issue set, the loop always reaches the deadline and capacity comes
            // from the final response.
            if ((response.ResponseData[3] & 0x40) == 0x40)
            {
                Logger.Info($@"DUT{_parameters.DutId} - InitalizeCard SdHcDeteced = true");
                _parameters.SdHc = true;
            }
            else
            {
                Logger.Info($@"DUT{_parameters.DutId} - InitalizeCard SdHcDeteced = FALSE");
                _parameters.SdHc = false;
            }
            return false;
        }

        private void CheckSd20Support()
        {
            const uint vhs = 0x1AA;

            SdPhy.SdResponse response = _api.SendCommand(SdCommand.SendIntCond, vhs, SdPhy.SdResponseType.SdCmd8Response, true);

            // Unlike the SD-only path, no CMD8 answer (or one without its four bytes) is allowed
            // here; it marks an SD 1.x or MMC card rather than an error.
            if (response.Status == SdPhy.SdResponseStatus.TimedOut || response.ResponseData == null || response.ResponseData.Length < 4)
            {
                _parameters.Sd20 = false;
                return;
            }

            Console.WriteLine(@"   DUT{0} - SD20 check ( 31-0): {1:X}-{2:X}-{3:X}-{4:X}", _parameters.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);

            if (response.ResponseData.Length > 2 &&
                response.ResponseData[0] == 0xAA &&
                response.ResponseData[1] == 0x1)
            {
                _parameters.Sd20 = true;
            }
            else
            {
                _parameters.Sd20 = false;
            }
        }


        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Initialize";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
