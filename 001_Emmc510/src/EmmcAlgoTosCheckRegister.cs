/*
 * Reads back a controller's internal chip-data area through a vendor command sequence and checks
 * selected bytes against expected default values. Run enters the vendor mode with CMD56 plus an
 * 8-byte FIFO write, checks the reply to a second CMD56, then streams 16 pages with a multi-block
 * read and stops it with CMD12. Pages 0, 14 and 15 are copied into buffers held on the parameter
 * object, logged, and compared byte by byte. Every mismatch is logged before one exception is
 * thrown, so a single run reports all bad bytes. PrintExtCsd dumps extended CSD bytes from the
 * supplied EmmcEcsdAndCo object.
 */
using System;
using System.Collections.ObjectModel;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using AlgoFoundation;
using ViperExceptions;

using eMMC;
using SdPhy;

namespace eMMC510
{
    /// <summary>
    /// A single test step driven through IRun; all device traffic goes through the ISdApi given to
    /// the constructor, and results are kept in the parameter object.
    /// </summary>
    [Serializable]
    public class EmmcAlgoTosCheckRegister : IRun
    {
        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Parameter object as passed in, used for the DUT id, busy timeout, logging helpers and
        /// response decoding.
        /// </summary>
        EmmcParameters _parms;
        /// <summary>
        /// The same object as _parms, seen as its derived type so the chip-data buffers can be
        /// reached; it is never null after construction.
        /// </summary>
        eMMC510.Toshiba.EmmcAlgo510TosParameter tosParameter;
        ISdApi _api;
        /// <summary>
        /// Source of EcsdData for PrintExtCsd only; Run does not read it.
        /// </summary>
        EmmcEcsdAndCo _EmmcEcsd;



        /// <summary>
        /// Fails at construction, not at Run, if parms is null or not an EmmcAlgo510TosParameter,
        /// because the as-cast then gives null and the check below throws.
        /// </summary>
        public EmmcAlgoTosCheckRegister(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _EmmcEcsd = emmcEcsd;
            tosParameter = parms as eMMC510.Toshiba.EmmcAlgo510TosParameter; // Cast obj to be EmmcAlgo510TosParameter !
            if (tosParameter == null)
                throw new ViperException(AlgoFoundation.ErrorCodes.FailParseFile, String.Format(" EmmcAlgoTosCheckRegister: parms not of type 'EmmcAlgo510TosParameter'  ", new object[] { }) );

            // The three buffers live on the parameter object, so any code holding that object sees
            // the pages Run copies in. They are replaced here on each construction, and Run writes
            // 512 bytes into each.
            tosParameter.ChipDataBuffer1 = new byte[512];
            tosParameter.ChipDataBuffer15 = new byte[512];
            tosParameter.ChipDataBuffer16 = new byte[512];
        }

        #region IOperation Members

        /// <summary>
        /// Constant false; this step reports itself as not optional.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Defaults to true; nothing in this class reads or changes it.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public string Name
        {
            get { return "Check Controller Register"; }
        }

        #endregion

        #region IRun Members

        /// <summary>
        /// Reports false, since Run only issues reads and vendor-mode commands and writes no user
        /// data here.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Constant true, reported to whatever schedules IRun steps.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// Order matters: the mode must be entered and confirmed before the multi-block read, and
        /// CMD12 must follow the 16 page reads. Any failing step throws a ViperException and leaves
        /// the rest undone.
        /// </summary>
        public void Run()
        {
            int offset;                // Offset from the base start address to point out to individual offset value
            int baseAddr;              // Base start address to point at the Reg Area registers
            byte[] dataBuf = new byte[512];

            // Every command in Run goes out at this clock; Run does not set the clock back
            // afterwards.
            _api.ClockSpeed = SdClock.Clock400KHz;

            // Send CMD56 to enter in Vendor Specific Mode
            SdResponse response = _api.SendCommand(SdCommand.CMD56, 0, SdResponseType.R1);
            // Only the first CMD56 response status is checked here; a non-OK status stops the
            // sequence before any data is sent.
            if (response.Status != SdResponseStatus.OK)
            {
                throw new ViperException(ErrorCodes.InvalidCardStatus, String.Format("DUT{0}: CMD56 Failed to enter Mode: {1} ", _parms.DutId, _parms.GetErrorCodeValue(response)));
            }
            Logger.Info("  CMD56 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0, _parms.GetErrorCodeValue(response));

            // Builds the 8-byte block sent through the FIFO after the first CMD56; the remaining
            // bytes of the 512-byte buffer stay zero.
            dataBuf[0] = 0x0F;
            dataBuf[4] = 0x15;
            dataBuf[5] = 0x47;
            dataBuf[6] = 0x54;
            dataBuf[7] = 0xDE;
            _parms.WriteBufferToLogFile("Write Data: ", dataBuf, 64);
            // The write result is checked through resp.Fail, and its ResponseString is logged on
            // both paths.
            SdApiResponse resp = _api.WriteDataFifo(dataBuf);

            //Send password to enter in vendor mode
            //fifo write cmd (8 bytes)
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidCardStatus, String.Format("DUT{0}: Send Password to enter Mode: {1} ", _parms.DutId, resp.ResponseString));
            }
            Logger.Info("  CMD56 - Arg: {0:X8} - Status: {1} ", 1, resp.ResponseString);


            // Send CMD56 with 0x1 -> Read the DATA returned
            response = _api.SendCommand(SdCommand.CMD56, 0x1, SdResponseType.R1);
            // The status of this second CMD56 is only logged; acceptance is decided by the data
            // read next.
            Logger.Info("  CMD56 - Arg: {0:X8} - Status (31-0): {1:X8} ", 1, _parms.GetErrorCodeValue(response));
            byte[] Data;
            // Reads one page of reply data, which must have at least 4 bytes for the Data[0] and
            // Data[3] test below.
            _api.ReadPageWithFifo(out Data, false);
            _parms.WriteBufferToLogFile("Read Data: ", Data, 64);
            // Check if DATA returned are correct
            if ((Data[0] != 0x0F) || (Data[3] != 0xA0))
            {
                // Thrown when byte 0 is not 0x0F or byte 3 is not 0xA0, the reply taken to mean
                // the mode was entered.
                throw new ViperException(ErrorCodes.InvalidCardStatus, String.Format("DUT{0}: CMD56 Failed to enter Mode: 0x{1:X1}-{2:X1} ", _parms.DutId, Data[0], Data[3]));
            }

            // Starts the multi-block read from address 0; it stays open until CMD12 is sent after
            // the loop.
            response = _api.SendCommand(SdCommand.ReadMultiBlock, 0x0, SdResponseType.R1);
            Logger.Info("  CMD56 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0, _parms.GetErrorCodeValue(response));
            //
            // The Read Loop
            //
            for (int LoopCtr = 0; LoopCtr < 0x10; LoopCtr++)
            {
                // Each pass reads one 512-byte page, so pass n holds chip-data addresses n*0x200
                // to n*0x200+0x1FF; pass 14 is 0x1C00–0x1DFF and pass 15 is 0x1E00–0x1FFF,
                // matching the log labels below. Array.Copy throws if a page is shorter than 512
                // bytes.
                _api.ReadPageWithFifo(out Data, false);

                // Only passes 0, 14 and 15 are kept; the other 13 pages are read to advance the
                // transfer and then dropped.
                if (LoopCtr == 0)
                {
                    Array.Copy(Data, 0, tosParameter.ChipDataBuffer1, 0, 512);
                }

                if (LoopCtr == 14)
                {
                    Array.Copy(Data, 0, tosParameter.ChipDataBuffer15, 0, 512);
                }

                if (LoopCtr == 15)
                {
                    Array.Copy(Data, 0, tosParameter.ChipDataBuffer16, 0, 512);
                }
            }
            //Stop Transmission Command
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.R1b);
            // CMD12 ends the open multi-block read; the busy wait follows because CMD12 uses an
            // R1b response, and a true result from WaitForCardNotBusy is reported as a timeout.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.Timeout, String.Format("DUT{0}: CMD12 - Time out error.", _parms.DutId));
            }

            //
            // Print the Chip_Data Buffer
            //
            _parms.WriteBufferToLogFile("Data 0x0000 - 0x01FF: ", tosParameter.ChipDataBuffer1, 64);
            // Logged before any check, so the raw bytes are in the log even when the checks below
            // throw.
            _parms.WriteBufferToLogFile("Data 0x1C00 - 0x1DFF: ", tosParameter.ChipDataBuffer15, 64);
            _parms.WriteBufferToLogFile("Data 0x1E00 - 0x1FFF: ", tosParameter.ChipDataBuffer16, 64);
            //
            // Check if correct value is written in the Chip Data Buffers
            //
            bool ErrorFound;                                       // Error Flag 

            // Collects failures across all checks, so one run logs every wrong byte instead of
            // stopping at the first.
            ErrorFound = false;

            #region
            // Check if correct default value is written in the buffer 1 (Address 0x100-0x1FF)
            baseAddr = 0x100;                  //Start Address of the buffer 1

            // Indices are baseAddr + offset + i into ChipDataBuffer1, here 0x100 + 0x14 + 0..7,
            // giving bytes 0x114 to 0x11B.
            offset = 0x14;                     //Check if 8 bytes at 0x114 are 0xFF
            for (int i = 0; i < 8; i++)
            {
                if (tosParameter.ChipDataBuffer1[baseAddr + offset + i] != 0xFF)
                {
                    ErrorFound = true;
                    Logger.Info("  ERROR in chip data found - Addr; {0:X2} - Value expected: 0xFF - Found {1:X} ", baseAddr + offset + i, tosParameter.ChipDataBuffer1[baseAddr + offset + i]);
                }
            }

            // 0x100 + 0x30 + 0..19 covers bytes 0x130 to 0x143 of ChipDataBuffer1, all expected
            // 0xFF.
            offset = 0x30;                     //Check if 20 bytes at 0x130 are 0xFF
            for (int i = 0; i < 20; i++)
            {
                if (tosParameter.ChipDataBuffer1[baseAddr + offset + i] != 0xFF)
                {
                    ErrorFound = true;
                    Logger.Info("  ERROR in chip data found - Addr; {0:X2} - Value expected: 0xFF - Found {1:X} ", baseAddr + offset + i, tosParameter.ChipDataBuffer1[baseAddr + offset + i]);
                }
            }

            // offset is written as 0x1A4 - 0x100 so that baseAddr + offset lands back on 0x1A4
            // (420), the byte the comment names.
            offset = 0x1A4 - 0x100; //Check if MSB nibble (byte 420 in 512bytes) of notify secure bad block cnt are zero
            if (tosParameter.ChipDataBuffer1[baseAddr + offset] != 0x00)
            {
                ErrorFound = true;
                Logger.Info("  ERROR in chip data found - Addr; {0:X2} - Value expected: 0x00 - Found {1:X} ", baseAddr + offset, tosParameter.ChipDataBuffer1[baseAddr + offset]);
            }

            // Same pattern: 0x100 + (0x1A5 - 0x100) = 0x1A5 (421), which must be exactly 0x01.
            offset = 0x1A5 - 0x100; //Check if LSB nibble (byte 421 in 512bytes) of notify secure bad block cnt are 0x01
            if (tosParameter.ChipDataBuffer1[baseAddr + offset] != 0x01)
            {
                ErrorFound = true;
                Logger.Info("  ERROR in chip data found - Addr; {0:X2} - Value expected: 0x01 - Found {1:X} ", baseAddr + offset, tosParameter.ChipDataBuffer1[baseAddr + offset]);
            }

            #endregion
            // Check if correct default value is written in the buffer 15 (Address 0x1C00-0x1DFF)
            
            #region
            offset = 0x1C00;            // Chip Data 1C00 Address offset
            // Here baseAddr is the index inside ChipDataBuffer15 and offset is only added for the
            // log, so index 0x114 is logged as 0x1D14.
            baseAddr = 0x114;           // Buffer 15 Start Address (+1D14)

            // Checks 84 bytes at indices 0x114 to 0x167, logged as 0x1D14 to 0x1D67, all expected
            // 0x00.
            for (int i = 0; i < 84; i++)
            {
                if (tosParameter.ChipDataBuffer15[baseAddr + i] != 0x00)
                {
                    ErrorFound = true;
                    Logger.Info("  ERROR in chip data found - Addr: {0:X2} - Value expected: 0x00 - Found {1:X} ", offset + baseAddr + i, tosParameter.ChipDataBuffer15[baseAddr + i]);
                }
            }

            // Four more zero bytes at indices 0x170 to 0x173, logged as 0x1D70 to 0x1D73.
            baseAddr = 0x170;           // Buffer 15 Start Address (+1D70)
            offset = 0x1C00;            // Chip Data 1C00 Address offset
            for (int i = 0; i < 4; i++)
            {
                if (tosParameter.ChipDataBuffer15[baseAddr + i] != 0x00)
                {
                    ErrorFound = true;
                    Logger.Info("  ERROR in chip data found - Addr: {0:X2} - Value expected: 0x00 - Found {1:X} ", offset + baseAddr + i, tosParameter.ChipDataBuffer15[baseAddr + i]);
                }
            }
            #endregion
            // Check if correct default value is written in the buffer 16 (Address 0x1E00-0x1FFF)
            
            #region
            baseAddr = 0x1EA;              // Buffer 16 Start Address (+1E00)

            // 1FEA - EC_CTRL - (0x1FEA) 
            if (tosParameter.ChipDataBuffer16[baseAddr] != 0x00)
            {
                // Index 0x1EA of ChipDataBuffer16 is chip-data address 0x1E00 + 0x1EA = 0x1FEA;
                // the +5 and +6 checks below map the same way to 0x1FEF and 0x1FF0, and these
                // addresses are written directly into the log text.
                ErrorFound = true;
                Logger.Info("  ERROR in chip data found - Addr: 0x1FEA - Value expected: 0x00 - Found {0:X} ", tosParameter.ChipDataBuffer16[baseAddr]);
            }

            // 1FEF - DDRAM_TYPE - (0x1FEF)
            if (tosParameter.ChipDataBuffer16[baseAddr + 5] != 0x00)
            {
                ErrorFound = true;
                Logger.Info("  ERROR in chip data found - Addr; 0x1FEF - Value expected: 0x00 - Found {0:X} ", tosParameter.ChipDataBuffer16[baseAddr + 5]);
            }

            // 1FF0 - HS400_OPT_READ - ( 0x1FF0 )
            if (tosParameter.ChipDataBuffer16[baseAddr + 6] != 0x00)
            {
                ErrorFound = true;
                Logger.Info("  ERROR in chip data found - Addr; 0x1FF0 - Value expected: 0x00 - Found {0:X} ", tosParameter.ChipDataBuffer16[baseAddr + 6]);
                
            }
            #endregion

            // Reached only after every check has run; the exception carries just the DUT id, so
            // the specific bytes are found in the log lines above.
            if (ErrorFound)
            {
                throw new ViperException(ErrorCodes.InvalidCardStatus, String.Format("DUT{0}: Chip data is showing an ERROR ", _parms.DutId));
            }

        }

        #endregion

        #region IDriver Members

        /// <summary>
        /// Both validation hooks return false and add nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IData Members

        /// <summary>
        /// Data-exchange hooks return null and ignore their input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        #endregion

        #region ITalk Members

        /// <summary>
        /// Message hooks return null and ignore their input.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// This method is used to print the extcsd 
        /// </summary>
        private void PrintExtCsd()
        {
            // Print eCSD - Configuration Area
            Logger.Info("DUT{0} -      *****  CONFIGURATION AREA  *****", _parms.DutId);
            // Each line prints EcsdData at the bracketed index, so EcsdData must hold at least 512
            // entries for the full dump below.
            Logger.Info("DUT{0} - [16] Serurity Removal Type:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[16]);
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[17]);
            // Multi-byte fields are printed from the highest index down, e.g. [21-18] prints bytes
            // 21, 20, 19, 18 in that order.
            Logger.Info("DUT{0} - [21-18] Max Preload Data Size:         0x{1:X2}-{2:X2}-{3:X2}-{4:X2}", _parms.DutId, _EmmcEcsd.EcsdData[21], _EmmcEcsd.EcsdData[20], _EmmcEcsd.EcsdData[19], _EmmcEcsd.EcsdData[18]);
            Logger.Info("DUT{0} - [26] Field Firmware update status:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[26]);
            Logger.Info("DUT{0} - [53-52] Ext. Partition Attribut:       0x{1:X2}-{2:X2}", _parms.DutId, _EmmcEcsd.EcsdData[53], _EmmcEcsd.EcsdData[52]);
            Logger.Info("DUT{0} - [55-54] Excp. Events Status:           0x{1:X2}-{2:X2}", _parms.DutId, _EmmcEcsd.EcsdData[55], _EmmcEcsd.EcsdData[54]);
            Logger.Info("DUT{0} - [62] Sector size emulation:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[62]);
            Logger.Info("DUT{0} - [85] Vendor Register                   0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[85]);
            Logger.Info("DUT{0} - [131] Periodic Wake-up                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[131]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[133]);
            Logger.Info("DUT{0} - [134] SEC_BAD_BLK_MGMNT:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[134]);
            Logger.Info("DUT{0} - [139-136] Enh USER START:              0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, _EmmcEcsd.EcsdData[139], _EmmcEcsd.EcsdData[138], _EmmcEcsd.EcsdData[137], _EmmcEcsd.EcsdData[136]);
            Logger.Info("DUT{0} - [142-140] Enh USER SIZE:               0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[142], _EmmcEcsd.EcsdData[141], _EmmcEcsd.EcsdData[140]);
            Logger.Info("DUT{0} - [145-143] GenPurpose 1:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[145], _EmmcEcsd.EcsdData[144], _EmmcEcsd.EcsdData[143]);
            Logger.Info("DUT{0} - [148-146] GenPurpose 2:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[148], _EmmcEcsd.EcsdData[147], _EmmcEcsd.EcsdData[146]);
            Logger.Info("DUT{0} - [151-149] GenPurpose 3:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[151], _EmmcEcsd.EcsdData[150], _EmmcEcsd.EcsdData[149]);
            Logger.Info("DUT{0} - [154-152] GenPurpose 4:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[154], _EmmcEcsd.EcsdData[153], _EmmcEcsd.EcsdData[152]);
            Logger.Info("DUT{0} - [155] Partition Complete:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[155]);
            Logger.Info("DUT{0} - [156] Partition Attribut:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[156]);
            Logger.Info("DUT{0} - [159-157] MAX_ENH_SIZE_MULT:           0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[159], _EmmcEcsd.EcsdData[158], _EmmcEcsd.EcsdData[157]);
            Logger.Info("DUT{0} - [160] Partition Support:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[160]);
            Logger.Info("DUT{0} - [161] HPI_MGMT:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[161]);
            Logger.Info("DUT{0} - [162] HW Reset Function:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[162]);
            Logger.Info("DUT{0} - [163] Enable Background Operation:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[163]);
            Logger.Info("DUT{0} - [166] WR_REL_PARAM:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[166]);
            Logger.Info("DUT{0} - [167] WR_REL_SET:                      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[167]);
            Logger.Info("DUT{0} - [168] RPMB Size Mult:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[168]);
            Logger.Info("DUT{0} - [169] FW_CONFIG:                       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[169]);
            Logger.Info("DUT{0} - [171] USER_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[171]);
            Logger.Info("DUT{0} - [173] BOOT_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[173]);
            Logger.Info("DUT{0} - [175] ERASE_GROUP_DEF:                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[175]);
            Logger.Info("DUT{0} - [177] Boot Bus Width:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[177]);
            Logger.Info("DUT{0} - [178] Boot Config Protection:          0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[178]);
            Logger.Info("DUT{0} - [179] Partition Config:                0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[179]);
            Logger.Info("DUT{0} - [181] ERASE_MEM_CONT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[181]);
            Logger.Info("DUT{0} - [183] BUS_WIDTH - Current mode:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[183]);
            Logger.Info("DUT{0} -      *****  PARAMETER AREA  *****", _parms.DutId);
            Logger.Info("DUT{0} - [192] EXT_CSD_REV:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[192]);
            Logger.Info("DUT{0} - [196] DEVICE TYPE:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[196]);
            Logger.Info("DUT{0} - [215-212]SEC_COUNT:                    0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, _EmmcEcsd.EcsdData[215], _EmmcEcsd.EcsdData[214], _EmmcEcsd.EcsdData[213], _EmmcEcsd.EcsdData[212]);
            Logger.Info("DUT{0} - [221] High Cap Write Prot Groupe Size: 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[221]);
            Logger.Info("DUT{0} - [224] High Cap Erase Unit Size:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[224]);
            Logger.Info("DUT{0} - [225] ACC SIZE:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[225]);
            Logger.Info("DUT{0} - [226] BOOT_SIZE_MULT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[226]);
            Logger.Info("DUT{0} - [246] BKOPS Status:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[246]);
            Logger.Info("DUT{0} - [261-254] Firmware Version:            0x{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}-{6:X2}-{7:X2}-{8:X2} ", _parms.DutId, _EmmcEcsd.EcsdData[261], _EmmcEcsd.EcsdData[260], _EmmcEcsd.EcsdData[259], _EmmcEcsd.EcsdData[258], _EmmcEcsd.EcsdData[257], _EmmcEcsd.EcsdData[256], _EmmcEcsd.EcsdData[255], _EmmcEcsd.EcsdData[254]);
            Logger.Info("DUT{0} - [265] OPTIMAL_WRITE_SIZE:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[265]);
            Logger.Info("DUT{0} - [267] PRE_EOL_INFO:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[267]);
            Logger.Info("DUT{0} - [268] DEVICE_LIFE_TIME_EST_TYP_A:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[268]);
            Logger.Info("DUT{0} - [269] DEVICE_LIFE_TIME_EST_TYP_B:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[269]);

            // Full dump of bytes 0 to 511 in 32 rows of 16.
            Logger.Info("DUT{0} -      *****  FULL eCSD DATA *****", _parms.DutId);
            // Each row starts with its index range, e.g. i = 16 gives "[016-031]: ".
            for (int i = 0; i < 512; i = i + 16)
            {
                string data = String.Format("DUT{0} - [{1:D3}-{2:D3}]: ", _parms.DutId, i, i + 15);
                // Appends bytes i to i+14 each followed by a dash; byte i+15 is added after the
                // loop so the row has no trailing dash.
                for (int cnt = 0; cnt < 15; cnt++)
                {
                    data = data + $"{_EmmcEcsd.EcsdData[i + cnt]:X2}" + "-";
                }
                data = data + $"{_EmmcEcsd.EcsdData[i + 15]:X2}" ;
                Logger.Info(data);
            }
        }
    }
}
