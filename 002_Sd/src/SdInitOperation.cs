/*
 * Brings one SD card from idle to ready. Run lowers the clock and sends CMD0. CheckSd20Support
 * then requires a valid CMD8 echo, and InitializeCard polls CMD55 + ACMD41 until the card reports
 * ready. The returned OCR is stored in the shared SdParameters, and its capacity bit can turn SdHc
 * on there. With a fast configured clock and a card that accepts the 1.8 V request, SwitchVoltage
 * sends CMD11, checks five interface pins and stops the clock. Each failed check throws a
 * ViperException naming the DUT, which ends the run at that step.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Sd
{
    [Serializable]
    public class SdInitOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        /// <summary>
        /// Shared with other operations: this class reads SdHc, ClockSpeed, InitTimeoutMs and DutId
        /// from it, and writes Ocr, Sd20 and SdHc back.
        /// </summary>
        private readonly SdParameters _parameters;
        private readonly SdPhy.ISdApi _api;
        /// <summary>
        /// Picks the ACMD41 argument when SdHc is set: true sends 0x51FC0000, the only argument
        /// here with bit 24 set, which the UHS-I check below requires; false sends 0x50FC0000.
        /// </summary>
        private bool _useSdr;
        /// <summary>
        /// When true, bit 31 of the ACMD41 answer is ignored. The poll then never breaks early and
        /// always runs to the deadline, and the card's last answer is used as it stands.
        /// </summary>
        public bool FpgaBit31Issue { get; set; }

        public SdInitOperation(SdPhy.ISdApi api, SdParameters parameters, bool useSdr=false)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            _useSdr = useSdr;
        }

        /// <summary>
        /// The steps run in a fixed order and each throws on failure, so a card that fails CMD8
        /// never reaches the ACMD41 poll.
        /// </summary>
        public void Run()
        {
            _api.ClockSpeed = SdPhy.SdClock.Mhz025;
            Thread.Sleep(1);

            // CMD0 GO_IDLE_STATE Response type - NA
            _api.SendCommand(SdCommand.CMD0GoIdle, SdPhy.SdResponseType.None, false);
            CheckSd20Support();
            InitializeCard();
        }

        /// <summary>
        /// Repeats CMD55 + ACMD41 until OCR bit 31 is seen or InitTimeoutMs has passed. Because
        /// this is a do-while loop, one round is always sent, even with a zero timeout. Example:
        /// with 1000 ms and a card that becomes ready on the fifth round, Ocr is stored, "Cnt:5" is
        /// logged and the loop breaks.
        /// </summary>
        private void InitializeCard()
        {
            // Without SdHc the request stays 0x00FC0000, whose bit 24 is clear, so the voltage
            // switch below cannot be reached.
            const uint ocrValueSdDefault = 0x00FC0000; //-- Sd default
            var ocrArgument = ocrValueSdDefault;

            if (_parameters.SdHc)
            {
                ocrArgument = _useSdr ? 0x51FC0000u : 0x50FC0000u; //-- Sdhc
                Console.WriteLine(@"   DUT{0} - OCR: {1:X8}", _parameters.DutId, ocrArgument);
            }

            var numTries = 0;
            var cardReady = false;
            // The deadline is fixed once from the wall clock; time spent inside each command
            // counts against it.
            var timeOut = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdPhy.SdResponse response;
            do
            {
                numTries++;
                // CMD55 Response type - R1
                _api.SendCommand(SdCommand.AppCmd, SdPhy.SdResponseType.SdStatusResponse, true);
                // ACMD41
                response = _api.SendCommand(SdAppCommand.SendOpCond, ocrArgument, SdPhy.SdResponseType.R3, true);

                // A timed-out or empty answer is not an error here; the loop just tries again
                // until the deadline.
                if (response.Status != SdPhy.SdResponseStatus.TimedOut
                    && response.ResponseData != null)
                {
                    // Byte 3 holds OCR bits 31-24, as the log line prints it, so 0x80 tests bit
                    // 31.
                    if (FpgaBit31Issue == false &&
                        (response.ResponseData[3] & 0x80) != 0)
                    {
                        Console.WriteLine(@"   DUT{0} - ACMD41  OCR (31-0): {1:X}-{2:X}-{3:X}-{4:X} Cnt:{5:X}", _parameters.DutId,
                            response.ResponseData[3],
                            response.ResponseData[2],
                            response.ResponseData[1],
                            response.ResponseData[0],
                            numTries);

                        _parameters.Ocr = response.ResponseData;
                        cardReady = true;
                        break;
                    }
                }

            } while (DateTime.Now <= timeOut);

            // timed out & no fpga OCR card busy bug, or no answer to the last ACMD41?
            if ((FpgaBit31Issue == false || response.Status == SdPhy.SdResponseStatus.TimedOut || response.ResponseData == null) && !cardReady)
            {
                // Thrown when no ready answer arrived. In normal mode that means bit 31 was never
                // seen. With FpgaBit31Issue set, it means the last answer timed out or was empty;
                // a valid last answer lets the method continue even though readiness was never
                // confirmed.
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CardTimedOut, $"DUT{_parameters.DutId}: ACMD41 - card timed out during initialize.");
            }

            // Got response from card - SDHC/SDXC bit set?
            if ((response.ResponseData[3] & 0x40) == 0x40)
            {
                // OCR bit 30 (0x40 in byte 3) turns SdHc on even if standard capacity was
                // requested; the read operation uses this flag to choose block addressing.
                _parameters.SdHc = true;
                Console.WriteLine(@"   DUT{0} - Card is SDHC/SDXC", _parameters.DutId);

                //-- Test for UHS-I support?
                if (((_parameters.ClockSpeed == SdPhy.SdClock.SD50Mhz) || (_parameters.ClockSpeed == SdPhy.SdClock.SD100Mhz) || (_parameters.ClockSpeed == SdPhy.SdClock.Speed200M)) && (((ocrArgument & 0x1000000) != 0) && (response.ResponseData[3] & 0x01) == 0x01))
                {
                    //-- Now we must Switch voltage to test for UHS-I support
                    Console.WriteLine(@"   DUT{0} - Switching Voltage", _parameters.DutId);

                    // Runs only when all three conditions hold: ClockSpeed is SD50Mhz, SD100Mhz or
                    // Speed200M; the argument had bit 24 set; and bit 0 of byte 3 (OCR bit 24) is
                    // set in the reply. Example: with _useSdr false the argument is 0x50FC0000,
                    // and 0x50FC0000 & 0x1000000 is 0, so no switch happens at any clock.
                    SwitchVoltage();
                }
            }
            else if (_parameters.SdHc == true)
            {
                // Reached only when SdHc was already set before the poll and the card lacks the
                // capacity bit. A standard card with SdHc false passes through with no change.
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.IncorrectDeviceType, string.Format("DUT{0}: ACMD41 - card isn't SDHC/SDXC.", _parameters.DutId));
            }
        }

        /// <summary>
        /// Switch the voltage from 3.3V to 1.8V and determine if the device supports UHS-I or not.
        /// This is only valid for SDHC and SDXC cards only.
        /// </summary>
        private void SwitchVoltage()
        {
            //-- Send CMD 11
            Console.WriteLine(@"   DUT{0} - Sending CMD11", _parameters.DutId);
            // CMD11
            var response = _api.SendCommand(SdCommand.VoltSwitch, SdPhy.SdResponseType.SdStatusResponse, false);

            // CMD11 must be answered; a timeout aborts before any pin is read.
            if (response.Status == SdPhy.SdResponseStatus.TimedOut)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CardTimedOut, $"DUT{_parameters.DutId}: CMD11 - card timed out during voltage switch.");
            }

            if ((response.ResponseData[1] & 1) != 1)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.IncorrectDeviceType, $"DUT{_parameters.DutId}: CMD11 - Not ready for data after response.");
            }

            //-- 3.) Check DAT[3:0]=0000b, Cmd=High for at least 1ms
            //-- Scan all EXM bits to see if the card is pulling them down, which would invalidate our response. 
            var signalsToCheck = new[] { "EX9", "EX10", "EX11", "EX12", "EX17" };
            // Each pin is read once, in list order. The first one that reads high throws, and the
            // clock is then left running.
            foreach (var interfacePin in signalsToCheck)
            {
                if (_api.ReadPin(interfacePin))
                {
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VoltageSwitchSequenceFailed, $"DUT{_parameters.DutId}: Voltage Switch Sequence - Step #3 failed (CMD/DATA pins not low).");
                }
            }

            //-- 4.) Stop SD Clock
            _api.StopClock();
        }

        /// <summary>
        /// Sends CMD8 with 0x1AA. The card passes only if more than two bytes come back, byte 0
        /// echoes 0xAA and byte 1 is 0x1. Any other answer throws instead of falling back, so the
        /// whole Run stops there.
        /// </summary>
        private void CheckSd20Support()
        {
            const uint vhs = 0x1AA;

            SdPhy.SdResponse response = _api.SendCommand(SdCommand.SendIntCond, vhs, SdPhy.SdResponseType.SdCmd8Response, true);

            if (response.Status == SdPhy.SdResponseStatus.TimedOut)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CardTimedOut, $"DUT{_parameters.DutId}: CMD8 - card timed out during check for SD 2.0 support.");
            }

            if (response.ResponseData.Length > 2 &&
                response.ResponseData[0] == 0xAA &&
                response.ResponseData[1] == 0x1)
            {
                _parameters.Sd20 = true;
            }
            else
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.IncorrectDeviceType, $"DUT{_parameters.DutId}: CMD8 - check for SD 2.0 support failed (31-0): {response.ResponseData[3]:X}-{response.ResponseData[2]:X}-{response.ResponseData[1]:X}-{response.ResponseData[0]:X}");
            }
        }


        /// <summary>
        /// Accepts every configuration; nothing is checked before Run.
        /// </summary>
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

        public string Name => "Initialize - Signaling Voltage Switch";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        /// <summary>
        /// These interface members do no work: Test reports false, and the data and string calls
        /// return null.
        /// </summary>
        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
