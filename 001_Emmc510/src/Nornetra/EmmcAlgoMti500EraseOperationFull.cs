/*
 * Erases every configured partition of an eMMC device as a job step, after first putting
 * PSA-related ECSD settings back to a known state. Run sizes seven partitions from the cached ECSD
 * bytes, rejects a user area larger than the job's NumUserPages, optionally resets PSA mode and
 * the pre-loading size registers and enables multiple PSA mode, then splits EraseMethod into an
 * erase argument, a chunk size and a sanitize flag. DoErase and SecureTrim both set the
 * high-capacity erase group definition once, then select each partition whose size is nonzero,
 * send CMD35/CMD36/CMD38 over it and switch back to the user area. A busy-wait timeout or a CMD13
 * switch-error bit throws ViperException, which stops the remaining steps.
 */
namespace eMMC510.Nornetra
{
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;

    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;

    using ViperExceptions;

    using static AlgoFoundation.ErrorCodes;

    /// <summary>
    /// Per-run state is _usableUserPages and _partitionsSize, both rebuilt from the cached ECSD
    /// bytes at the start of Run; the other fields are fixed by the constructor.
    /// </summary>
    [Serializable]
    public class EmmcAlgoMti500EraseOperationFull : IRun, IOperation
    {
        /// <summary>
        /// CMD38 arguments used by DoErase; SECURE sets only bit 31, which turns a plain erase into
        /// a secure erase. SecureTrim builds its own arguments that also carry bit 31.
        /// </summary>
        private const uint ERASE = 0x00;
        private const uint TRIM = 0x01;
        private const uint DISCARD = 0x03;
        private const uint SECURE = 0x80000000;
        /// <summary>
        /// Named value for DoErase's doSanitize argument in the three erase-plus-sanitize cases.
        /// </summary>
        private const bool SANITIZE = true;

        private readonly EmmcParameters parms;
        private readonly ISdApi _api;

        // ReSharper disable once InconsistentNaming
        private readonly EmmcEcsdAndCo _EmmcEcsd;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sizes in sectors: slot 0 is the user area, 1 and 2 the boot partitions, 3 to 6 the
        /// general-purpose partitions. Both erase paths skip a slot holding zero.
        /// </summary>
        private readonly uint[] _partitionsSize;
        /// <summary>
        /// These three steps run together, in power down, power up, init order, and only when
        /// ResetPsaToNormal is asked to power cycle.
        /// </summary>
        private readonly IRun _powerDown;
        private readonly IRun _powerUp;
        private readonly IRun _initCard;

        /// <summary>
        /// User-area sector count from ECSD bytes 212 to 215, checked against NumUserPages before
        /// anything is written.
        /// </summary>
        private uint _usableUserPages;
        private readonly bool _multiplePsaMode;
        private readonly bool _resetPsaMode;

        public EmmcAlgoMti500EraseOperationFull(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd, EmmcEraseMethod eraseMethod, IRun powerDown, IRun powerUp, IRun initCard,
            bool multiplePsaMode, bool resetPsaMode)
        {
            this.parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            Enabled = true;
            this.EraseMethod = eraseMethod;
            this._powerDown = powerDown;
            this._powerUp = powerUp;
            this._initCard = initCard;
            // Seven slots, one per partition index that SelectPartition and
            // ReturnToUserAreaFromSelectedPartition accept (0 to 6).
            this._partitionsSize = new uint[7];

            this._multiplePsaMode = multiplePsaMode;
            this._resetPsaMode = resetPsaMode;
        }

        public EmmcEraseMethod EraseMethod { get; set; }

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Device Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public void Run()
        {
            // With no job type the device is left untouched, including its PSA settings.
            if (this.parms.JobType == ProductionJob.None)
            {
                return;
            }

            // Sizes must be filled before either erase path runs, since they bound every
            // CMD35/CMD36 range.
            this.SetupPartitionSizeArray();

            // Little-endian 32-bit value, e.g. bytes 212..215 = 00 00 A0 00 give 0x00A00000 =
            // 10485760 sectors.
            this._usableUserPages = _EmmcEcsd.EcsdData[212] + _EmmcEcsd.EcsdData[213] * 0x100U + _EmmcEcsd.EcsdData[214] * 0x10000U + _EmmcEcsd.EcsdData[215] * 0x1000000U;
            if (this._usableUserPages > this.parms.NumUserPages)
            {
                throw new ViperException(Fatal_Error, $"User Size from device:'{this._usableUserPages}' is larger than device size:'{this.parms.NumUserPages}'.");
            }

            // Any ECSD[133] value other than 0 or 3 forces a reset with a power cycle; a value of
            // 3 is left alone, and a value of 0 is rewritten, without a power cycle, only when
            // _resetPsaMode is set.
            if (_EmmcEcsd.EcsdData[133] != 0x00 && _EmmcEcsd.EcsdData[133] != 0x03)
            {
                this.ResetPsaToNormal();
            }

            if (_EmmcEcsd.EcsdData[133] == 0x00 && this._resetPsaMode)
            {
                this.ResetPsaToNormal(false);
            }

            // A nonzero byte anywhere in ECSD 22 to 25 causes all four to be written to zero.
            if (_EmmcEcsd.EcsdData[022] != 0x00 ||
                _EmmcEcsd.EcsdData[023] != 0x00 ||
                _EmmcEcsd.EcsdData[024] != 0x00 ||
                _EmmcEcsd.EcsdData[025] != 0x00)
            {
                this.ResetPreLoadDataSize();
            }

            if (this._multiplePsaMode)
            {
                this.MultiplePsaSetup();
            }

            // Example: EraseMethod 0x00001002 gives firstByte 0x02 (TRIM) and incEraseSize 0x1000
            // = 4096 sectors per CMD38. A method of 0x00000001 erases each partition in one
            // command.
            var firstByte = (uint)EraseMethod & 0xFF; // First byte is erase method
            var incEraseSize = (uint)EraseMethod & 0xFFFFFF00; // Upper bytes are the erase chunk size, zero erases the whole partition at once
            // A low byte of 0 or above 8 matches no case, so nothing is erased, yet the done
            // message is still logged.
            switch (firstByte)
            {
                case 0x01: // ERASE
                    DoErase(ERASE, incEraseSize);
                    break;
                case 0x02: // TRIM
                    DoErase(TRIM, incEraseSize);
                    break;
                case 0x03: // DISCARD
                    DoErase(DISCARD, incEraseSize);
                    break;
                case 0x04: // SECURE ERASE
                    DoErase(SECURE, incEraseSize);
                    break;
                // Secure trim always covers whole partitions; the chunk size in the upper bytes is
                // ignored.
                case 0x05: // SECURE TRIM
                    SecureTrim();
                    break;
                case 0x06: // ERASE + Sanitize
                    DoErase(ERASE, incEraseSize, SANITIZE);
                    break;
                case 0x07: // TRIM + Sanitize
                    DoErase(TRIM, incEraseSize, SANITIZE);
                    break;
                case 0x08: // DISCARD + Sanitize
                    DoErase(DISCARD, incEraseSize, SANITIZE);
                    break;
            }

            Logger.Info("E R A S E   D O N E");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Only "algo_read" and "algo_lfm" are recognised; both clear Enabled and return "ok", and
        /// any other text returns "unknown command" with no change.
        /// </summary>
        public string Put(string cmd)
        {
            var result = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = false;
                result = "ok";
            }
            return result;
        }


        /// <summary>
        /// Check if the device was previously in multiple PSA mode.
        /// If not, set the device to multiple PSA mode.
        /// 
        /// Logic::
        /// eCSD[123] - if 'PSAmode 1' bit is 1, Do nothing
        /// eCSD[261-254] - if the device FW matches one of the 8 char FW names given, Do nothing (older FW)
        ///                 otherwise set multiple PSA
        /// </summary>
        private void MultiplePsaSetup()
        {
            // Compares the whole byte to 0x01, so any other value in ECSD[123] continues to the
            // firmware check.
            if (_EmmcEcsd.EcsdData[123] == 0x01)
            {
                Console.WriteLine("DUT{0}: Multiple PSA mode is already enabled", this.parms.DutId);
                return;
            }

            int iterations = 1;

            // Length of each FW name is 8 chars, so the total length must be a multiple of 8
            if (this.parms.Firmware.Length > 1 && this.parms.Firmware.Length % 8 == 0)
            {
                iterations = this.parms.Firmware.Length / 8;
            }
            else
            {
                throw new ViperException(Fatal_Error, $"DUT{this.parms.DutId}:Invalid FW info length in Algo !!!");
            }

            var currentFw = new byte[8];
            var tempFw = new byte[8];
            // Bytes 254 to 261 of the cached ECSD hold the device firmware name, compared byte for
            // byte with each candidate.
            Array.Copy(_EmmcEcsd.EcsdData, 254, currentFw, 0, 8);

            Console.WriteLine("   ***  DUT{0}: FW from device: {1}.", this.parms.DutId, Encoding.UTF8.GetString(currentFw, 0, currentFw.Length));
            bool haveMatch = false;
            for (var i = 0; i < iterations; ++i)
            {
                Array.Copy(this.parms.Firmware, i * 8, tempFw, 0, 8);
                if (Enumerable.SequenceEqual(tempFw, currentFw))
                {
                    haveMatch = true;
                    break;
                }
            }

            // A matching firmware name means the step is skipped without error.
            if (haveMatch)
            {
                Logger.Info("DUT{0}: Older FW - Chip does not support Multiple PSA Mode", this.parms.DutId);
                return;
            }

            Logger.Info("DUT{0}: CMD6: Enable Multiple PSA Mode", this.parms.DutId);
            // The CMD6 argument carries the access mode in bits 25:24, the ECSD index in bits
            // 23:16 and the value in bits 15:8; here that is set-bits 0x01 at index 0x7B (123),
            // the byte checked above.
            var cmd6 = 0x017B0100u; // Enable Multiple PSA mode
            this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6, SdResponseType.R1b);
            // WaitForCardNotBusy returning true is treated as a timeout everywhere in this class.
            if (this._api.WaitForCardNotBusy(this.parms.BusyTimeoutMs))
            {
                throw new ViperException(Time_Out, $"DUT{this.parms.DutId}: CMD6 - Enable Multiple PSA mode - Time out error.");
            }

            this.CheckSwitchResponse();

        }

        private void DoErase(uint argument, uint incEraseSize, bool doSanitize = false)
        {
            Console.WriteLine("   --- >> Erase Method with Erase argument: 0x{0:X8} - {1} << --- ", argument, doSanitize);
            // Sent once per erase, before any partition is selected, so it applies to all seven
            // ranges.
            this.SetHighErasegroupDef();
            for (uint i = 0; i < 7; ++i)
            {
                // Partitions with size zero are neither selected nor erased.
                if (this._partitionsSize[i] != 0)
                {
                    this.SelectPartition(i);

                    uint startUnit = 0;
                    // The first chunk ends at incEraseSize - 1; each later range starts and ends
                    // one step further.
                    uint endUnit = incEraseSize - 1;
                    uint step = incEraseSize;
                    // With no chunk size the single range is 0 to size - 1 and the step equals the
                    // size, so the loop makes exactly one pass.
                    if (incEraseSize == 0)
                    {
                        endUnit = this._partitionsSize[i] - 1;
                        step = this._partitionsSize[i];
                    }

                    // Example: size 10000, chunk 4096 gives ranges 0-4095, 4096-8191 and
                    // 8192-9999; the next start, 12288, ends the loop.
                    while (startUnit < this._partitionsSize[i] - 1)
                    {
                        // Clamps the last chunk so CMD36 never addresses past the partition end.
                        if (endUnit > this._partitionsSize[i] - 1)
                        {
                            endUnit = this._partitionsSize[i] - 1;
                        }

                        // One dot per chunk after the first, as a progress trace.
                        if (startUnit != 0)
                        {
                            Console.Write(".");
                        }

                        this.parms.WriteCmd35StartEraseGroup(this._api, startUnit); // STARTING_UNIT (LBA), inclusive
                        this.parms.WriteCmd36EndEraseGroup(this._api, endUnit); // ENDING_UNIT (LBA), inclusive
                        this.parms.WriteCmd38Erase(this._api, argument); // Erase
                        // The wait uses EraseTimeoutMs, not BusyTimeoutMs, because it covers the
                        // CMD38 erase itself.
                        if (this._api.WaitForCardNotBusy(this.parms.EraseTimeoutMs))
                        {
                            throw new ViperException(Erase_Error, $"DUT{this.parms.DutId}: Trim Erase Time out error.");
                        }

                        // Sanitize runs after each chunk's CMD38, not once per partition, and is
                        // followed by a CMD13 state read against 4.
                        if (doSanitize)
                        {
                            this.parms.WriteCmd6Sanitize(this._api);
                            if (this._api.WaitForCardNotBusy(this.parms.EraseTimeoutMs))
                            {
                                throw new ViperException(Erase_Error, $"DUT{this.parms.DutId}: Sanitize - Time out error.");
                            }

                            this.GetStatus(0x4);
                        }

                        // Both ends move by the same step, so each range keeps the chunk's length
                        // until it is clamped.
                        startUnit += step;
                        endUnit += step;
                    }

                    // Switching back before the next partition means each SelectPartition starts
                    // from the user area.
                    this.ReturnToUserAreaFromSelectedPartition(i);
                }
            }
        }

        private bool GetStatus(byte expectedStatus)
        {
            var resp = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this.parms.Rca, SdResponseType.R1);
            // ResponseData[1] holds status bits 15:8, so shifting right by one and masking 0xF
            // takes bits 12:9, the current state. Example: 0x09 gives 4, which matches 4, so the
            // method returns false; it returns true only on a mismatch.
            var status = (byte)((resp.ResponseData[1] >> 1) & 0xF);
            return (status != expectedStatus);
        }

        private void SecureTrim()
        {
            Console.WriteLine("   --- >> Erase Method: Secure Trim  << --- ");
            this.SetHighErasegroupDef();
            for (uint z = 0; z < 7; ++z)
            {
                if (this._partitionsSize[z] != 0)
                {
                    this.SelectPartition(z);

                    // Two CMD38 passes over the same full range, first with argument 0x80000001
                    // and then with 0x80008000, each followed by its own busy wait; the order of
                    // the two passes is kept.
                    this.parms.WriteCmd35StartEraseGroup(this._api, 0);
                    this.parms.WriteCmd36EndEraseGroup(this._api, this._partitionsSize[z] - 1);
                    this.parms.WriteCmd38Erase(this._api, 0x80000001);
                    if (this._api.WaitForCardNotBusy(this.parms.EraseTimeoutMs))
                    {
                        throw new ViperException(Erase_Error, $"DUT{this.parms.DutId}: Secure Trim Time out error.");
                    }

                    this.parms.WriteCmd35StartEraseGroup(this._api, 0);
                    this.parms.WriteCmd36EndEraseGroup(this._api, this._partitionsSize[z] - 1);
                    this.parms.WriteCmd38Erase(this._api, 0x80008000);
                    if (this._api.WaitForCardNotBusy(this.parms.EraseTimeoutMs))
                    {
                        throw new ViperException(Erase_Error, $"DUT{this.parms.DutId}: Secure Trim Time out error.");
                    }
                    this.ReturnToUserAreaFromSelectedPartition(z);
                }
            }
        }

        private void SetHighErasegroupDef()
        {
            // Set-bits value 0x01 at ECSD index 0xAF (175), in the argument layout described in
            // MultiplePsaSetup.
            var cmd6 = 0x01AF0100u;  //high capacity erase group definition
            this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6, SdResponseType.R1b);
            if (this._api.WaitForCardNotBusy(this.parms.BusyTimeoutMs))
            {
                throw new ViperException(Time_Out, $"DUT{this.parms.DutId}: CMD6 - Set High-density earse group definition - Time out error.");
            }

            var resp = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this.parms.Rca, SdResponseType.R1);
            // ResponseData is little-endian (the log prints bytes 3..0 as bits 31..0), so bit 7 of
            // byte 0 is the status bit that this class treats as a CMD6 switch error.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", this.parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                throw new ViperException(EmmcSwitchError, $"DUT{this.parms.DutId}: CMD6 - Switch error - Setting High-density earse group definition bit ");
            }
        }

        /// <summary>
        /// Checks the response of the command 6 switch
        /// </summary>
        private void CheckSwitchResponse()
        {
            var stat6 = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this.parms.Rca, SdResponseType.R1);

            // Did the switch fail?
            if ((stat6.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(Cmd_Rejected, $"DUT{this.parms.DutId}: CMD6/CMD13 - Previous Switch command failed.");
            }
        }

        /// <summary>
        /// If the device is initialized after PSA mode was on (DDD, SDD in normal(Field) state) - it''s in PSA mode
        /// and these registers are likely none zero - need to reset.
        /// </summary>
        private void ResetPreLoadDataSize()
        {
            Logger.Info("DUT{0} - eCSD[25-22] - Rre-Loading data Size (R/W/E_P) - Device is still in PSA mode - Reset register to 0x00 ", this.parms.DutId);
            // One write-byte CMD6 per register, e.g. reg 22 gives 0x03000000 + 0x160000 =
            // 0x03160000, which writes 0x00 to ECSD[22]; a failure stops the loop, leaving later
            // registers unchanged.
            for (uint reg = 22; reg < 26; ++reg)
            {
                var cmd62 = 0x03000000U + (reg << 16); // PRE_LOADING_DATA_SIZE eCSD
                Logger.Info("DUT{0}: CMD6: PRE_LOADING_DATA_SIZE eCSD[{1}] = 0x00 - (cmd: {2:X8}", this.parms.DutId, reg, cmd62);
                this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd62, SdResponseType.R1b);
                if (this._api.WaitForCardNotBusy(this.parms.BusyTimeoutMs))
                {
                    throw new ViperException(Time_Out, $"DUT{this.parms.DutId}: CMD6 - Set PRE_LOADING_DATA_SIZE eCSD - Time out error.");
                }

                this.CheckSwitchResponse();
            }
        }

        /// <summary>
        ///  Some DDD operations performed in PSA mode take too long - using this method sometime device has to be reset
        ///  back to normal (Field) state. eCSD[133] - PSA (R/W/E) mode reset to Normal (Field).        
        /// </summary>
        /// <param name="doPowerCycle"> do a power cycle - it will make device to reinitialize state based on pin configuration   </param>
        private void ResetPsaToNormal(bool doPowerCycle = true)
        {
            Logger.Info("DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state - will reset device - current state eCSD[133]:{1} ", this.parms.DutId, _EmmcEcsd.EcsdData[133]);

            // Write-byte mode at index 0x85 (133) with value 0x00, the byte tested in Run.
            var cmd6R = 0x03850000U; // set PSA Mode = 00 Normal mode
            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Normal - eCSD[133] = 0x00", this.parms.DutId);
            this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd6R, SdResponseType.R1b, isFaultTolerantTest: true);
            if (this._api.WaitForCardNotBusy(this.parms.BusyTimeoutMs))
            {
                throw new ViperException(Time_Out, $"DUT{this.parms.DutId}: CMD6 - Set PSA mode - Time out error.");
            }

            this.CheckSwitchResponse();

            // Run passes false only for a device already at 0; power down, power up and card init
            // then run in that order so the device starts again from its pins.
            if (doPowerCycle)
            {
                Logger.Info("DUT{0} Reset PSA complete - Cycle Power ", this.parms.DutId);
                this._powerDown.Run();
                this._powerUp.Run();
                this._initCard.Run();
            }
        }


        private void SetupPartitionSizeArray()
        {
            // GP partition unit in sectors = HC_WP_GRP_SIZE[221] * HC_ERASE_GRP_SIZE[224] * (512K / 512)
            var sizeMultiple1 = (uint)_EmmcEcsd.EcsdData[221] * _EmmcEcsd.EcsdData[224] * 1024U;

            // User area - Spec uint32 in sector = 512
            this._partitionsSize[0] = _EmmcEcsd.EcsdData[212] + _EmmcEcsd.EcsdData[213] * 0x100U + _EmmcEcsd.EcsdData[214] * 0x10000U + _EmmcEcsd.EcsdData[215] * 0x1000000U;

            // boot 1 and 2 - Spec uint32 in sector =  128K
            this._partitionsSize[1] = _EmmcEcsd.EcsdData[226] * 256U;
            this._partitionsSize[2] = _EmmcEcsd.EcsdData[226] * 256U;

            // GP 1 to GP 4 - Spec uint32 in sector = 512K
            this._partitionsSize[3] = (_EmmcEcsd.EcsdData[143] + (_EmmcEcsd.EcsdData[144] * 0x100U) + (_EmmcEcsd.EcsdData[145] * 0x10000U)) * sizeMultiple1;
            this._partitionsSize[4] = (_EmmcEcsd.EcsdData[146] + (_EmmcEcsd.EcsdData[147] * 0x100U) + (_EmmcEcsd.EcsdData[148] * 0x10000U)) * sizeMultiple1;
            this._partitionsSize[5] = (_EmmcEcsd.EcsdData[149] + (_EmmcEcsd.EcsdData[150] * 0x100U) + (_EmmcEcsd.EcsdData[151] * 0x10000U)) * sizeMultiple1;
            this._partitionsSize[6] = (_EmmcEcsd.EcsdData[152] + (_EmmcEcsd.EcsdData[153] * 0x100U) + (_EmmcEcsd.EcsdData[154] * 0x10000U)) * sizeMultiple1;

        }

        private void SelectPartition(uint partNumber)
        {
            // Partition 0 matches no case, so cmdVal stays 0 and no command is sent; the user area
            // is erased without a switch.
            uint cmdVal = 0;
            switch (partNumber)
            {
                case 1:
                    cmdVal = 0x01B30100u;
                    break;
                case 2:
                    cmdVal = 0x01B30200u;
                    break;
                // GP slots 3 to 6 map to access values 4 to 7, one above their slot number; boot
                // slots 1 and 2 map to values 1 and 2.
                case 3:
                    cmdVal = 0x01B30400u;
                    break;
                case 4:
                    cmdVal = 0x01B30500u;
                    break;
                case 5:
                    cmdVal = 0x01B30600u;
                    break;
                case 6:
                    cmdVal = 0x01B30700u;
                    break;
            }

            if (cmdVal != 0)
            {
                this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdVal, SdResponseType.R1b);
                var resp = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this.parms.Rca, SdResponseType.R1);
                // A set switch-error bit in the CMD13 status after selection throws, so an
                // unconfigured partition stops the erase.
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", this.parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    var msg = $"DUT{this.parms.DutId}: CMD6 - Switch error - Selection Partiton:'{partNumber}' - This partition might not be setup ";
                    throw new ViperException(EmmcSwitchError, msg);
                }
            }
        }

        private void ReturnToUserAreaFromSelectedPartition(uint partNumber)
        {
            // Clear-bits (mode 0x02) with the same index and value as SelectPartition, which
            // undoes that selection.
            uint cmdVal = 0;
            switch (partNumber)
            {
                case 1:
                    cmdVal = 0x02B30100u; // clear bits "B3 01"
                    break;
                case 2:
                    cmdVal = 0x02B30200u; // clear bits "B3 02"
                    break;
                case 3:
                    cmdVal = 0x02B30400u; // clear bits "B3 04"
                    break;
                case 4:
                    cmdVal = 0x02B30500u; // clear bits "B3 05"
                    break;
                case 5:
                    cmdVal = 0x02B30600u; // clear bits "B3 06"
                    break;
                case 6:
                    cmdVal = 0x02B30700u; // clear bits "B3 07"
                    break;
            }

            // As in SelectPartition, partition 0 sends nothing, and the switch is confirmed by a
            // CMD13 read that throws when the switch-error bit is set.
            if (cmdVal != 0)
            {
                this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdVal, SdResponseType.R1b);
                var resp = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this.parms.Rca, SdResponseType.R1);
                if ((resp.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", this.parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    var msg = $"DUT{this.parms.DutId}: CMD6 - Switch error - Un-Select Partiton:'{partNumber}' - This partition might not be setup ";
                    throw new ViperException(EmmcSwitchError, msg);
                }
            }
        }
    }
}
