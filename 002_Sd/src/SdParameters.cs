/*
 * Holds the settings and card data that the SD/eMMC operations share, both inputs such as clock,
 * width, voltage and timeouts and results such as CID, CSD, RCA and the addressing flag. It also
 * decodes the 32-bit R1 card status from a response, runs the erase command sequence with status
 * checks, and writes byte buffers and messages to the class logger. Every status helper reads
 * ResponseData bytes 0–3 as a little-endian 32-bit word, so a response must carry at least four
 * data bytes.
 */
using System;
using System.Text;
using DataIO.Logger;
using SdPhy;
using AlgoFoundation;
using ViperExceptions;

namespace Sd
{
    [Serializable()]
    public class SdParameters
    {
        #region Private Fields

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion Private Fields

        #region Constructors

        /// <summary>Constructor</summary>
        public SdParameters()
        {
            CommandResponseClocks = 64;
            ClockDelay = 250;
            DataWidth = SdDataWidth.Byte8;
            SizeInPages = 0;
            PageSize = 512;
            // Zero until an RCA is assigned; commands sent before that carry a 0 address argument.
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdVoltage.Volt33;
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
            DataMode = SdDataMode.GenericSerial;
            ClockSpeed = SdClock.Speed200M;
            Simulate = false;
            IsHsType = false;
            IsSdCard = true;
            MfgId = 0;
            ChipId = new byte[16] { 0xDE, 0xAD, 0xC0, 0xDE,  0xDE, 0xAD, 0xC0, 0xDE,  0xDE, 0xAD, 0xC0, 0xDE,  0xDE, 0xAD, 0xC0, 0xDE};
            ChipErase = false;
            NumUserPages = 0;
            EraseTimeoutMs = 20000;
            DutId = 0;
            JobType = CsdJobOperation.DefaultReadLfmSelection;
            // Ocr starts as four zero bytes, while Cid, Csd and Scr stay null until an operation
            // fills them, and MmcClockSpeed takes its enum's default.
            Ocr = new byte[4];
        }
        #endregion Constructors

        #region Public Properties
        public int CommandResponseClocks { get; set; }
        public int ClockDelay { get; set; }
        public long SizeInPages { get; set; }
        public long PageSize { get; set; }
        public long BusyTimeoutMs { get; set; }
        public bool SdHc { get; set; }
        public bool Sd20 { get; set; }
        public long InitTimeoutMs { get; set; }
        public byte[] Cid { get; set; }
        public byte[] Csd { get; set; }
        public byte[] Ocr { get; set; }
        public byte[] Scr { get; set; }
        public UInt32 Rca { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdClock ClockSpeed { get; set; }
        public SdClock MmcClockSpeed { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public SdVoltage IoVoltage { get; set; }
        public bool Simulate { get; set; }
        public bool IsHsType { get; set; }
        public bool IsSdCard { get; set; }
        public byte MfgId { get; set; }
        public byte[] ChipId { get; set; }   
        public bool ChipErase { get; set; }
        public long NumUserPages { get; set; }
        public long EraseTimeoutMs { get; set; }
        public int DutId { get; set; }
        public CsdJobOperation JobType { get; set; }
        #endregion Public Properties

        #region Public Methods

        public UInt32 GetErrorCodeValue(SdResponse resp)
        {
            // Byte 0 is the low byte. For example, bytes {0x00, 0x09, 0x00, 0x00} give 0x00000900.
            return (UInt32)(resp.ResponseData[0] + (resp.ResponseData[1] << 8) + (resp.ResponseData[2] << 16) + (resp.ResponseData[3] << 24));
        }

        public string GetErrorCodeString(SdResponse resp)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" Error: ");
            // Byte 3 holds status bits 24–31 and byte 1 bits 8–15, so these test bits 31, 30, 15,
            // 14 and 13. The text always starts with " Error: ", even when none is set, and each
            // name ends with ", ".
            if ((resp.ResponseData[3] & 0x80) == 0x80) sb.Append("OUT_OF_RANGE, ");
            if ((resp.ResponseData[3] & 0x40) == 0x40) sb.Append("ADDRESS_ERROR, ");
            if ((resp.ResponseData[1] & 0x80) == 0x80) sb.Append("WP_ERASE_SKIP, ");
            if ((resp.ResponseData[1] & 0x40) == 0x40) sb.Append("CARD_ECC_DIS, ");
            if ((resp.ResponseData[1] & 0x20) == 0x20) sb.Append("ERASE_RESET, ");
            return sb.ToString();
        }

        public string GetCurrentStateString(SdResponse resp)
        {
            StringBuilder sb = new StringBuilder();
            UInt32 val = GetErrorCodeValue(resp);
            // Bits 9–12 of the status word. For example, 0x00000900 >> 9 is 4, giving "Tran'".
            val = (val >> 9) & 0x0000000F;

            sb.Append("'Current State = ");
            switch (val)
            {
                case 0:
                    sb.Append(" ??? '");
                    break;
                case 1:
                    sb.Append("Ready'");
                    break;
                case 2:
                    sb.Append("Ident'");
                    break;
                case 3:
                    sb.Append("Stby'");
                    break;
                case 4:
                    sb.Append("Tran'");
                    break;
                case 5:
                    sb.Append("Data'");
                    break;
                case 6:
                    sb.Append("Rcv'");
                    break;
                case 7:
                    sb.Append("Prg'");
                    break;
                case 8:
                    sb.Append("Dis'");
                    break;
                case 9:
                    sb.Append("Btst'");
                    break;
                case 10:
                    sb.Append("Slp'");
                    break;
                default:
                    // Values 11 to 15 fall here.
                    sb.Append("reserved");
                    break;
            }
            return sb.ToString();           
        }

        public void GetStatus(ISdApi api)
        {
            // CMD13 is addressed by the stored Rca, so it reports the selected card only after
            // GetRca has run.
            var r = api.SendCommand(SdCommand.SendStatus, Rca, SdResponseType.R1_48);
            Logger.Info("   CMD13 Status = 0x{0:X8}", GetErrorCodeValue(r));
        }

        public void WriteCmd33EndEraseBlk(ISdApi api, uint endEraseGroup)
        {

            var r = api.SendCommand(SdCommand.CMD33_EraseWrBlkEnd, endEraseGroup, SdResponseType.R1_48);
            // 0xFAD80000 covers status bits 31–27, 25, 23, 22, 20 and 19. Any of these, or a
            // non-Ok transfer status, logs the decoded text, logs a fresh CMD13 status, then
            // throws SdEraseError.
            if ((GetErrorCodeValue(r) & 0xFAD80000) != 0 || (r.Status != SdResponseStatus.Ok))
            {
                Logger.Info ("  CMD33 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", endEraseGroup, GetErrorCodeValue(r), GetErrorCodeString(r));

                GetStatus(api);

                throw new ViperException(ErrorCodes.SdEraseError, string.Format(" Error CMD 33 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(r), GetErrorCodeString(r)));
            }
        }
        /// <summary>
        /// These helpers are meant to run in erase order, a start (CMD32 or CMD35), then an end
        /// (CMD33 or CMD36), then WriteCmd38Erase, since the card erases the range set by the two
        /// earlier commands.
        /// </summary>
        public void WriteCmd32StartEraseBlk(ISdApi api, uint startEraseGroup)
        {
            var r = api.SendCommand(SdCommand.CMD32_EraseWrBlkStart, startEraseGroup, SdResponseType.R1_48);
            if ((GetErrorCodeValue(r) & 0xFAD80000) != 0 || (r.Status != SdResponseStatus.Ok))
            {
                Logger.Info ("  CMD32 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", startEraseGroup, GetErrorCodeValue(r), GetErrorCodeString(r));

                GetStatus(api);

                throw new ViperException(ErrorCodes.SdEraseError, string.Format(" Error CMD 32 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(r), GetErrorCodeString(r)));
            }
        }
        public void WriteCmd35StartEraseBlk(ISdApi api, uint startEraseGroup)
        {
            var r = api.SendCommand(SdCommand.CMD35_EraseGroupStart, startEraseGroup, SdResponseType.R1_48);
            if ((GetErrorCodeValue(r) & 0xFAD80000) != 0 || (r.Status != SdResponseStatus.Ok)) 
            {
                Logger.Info ("  CMD35 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", startEraseGroup, GetErrorCodeValue(r), GetErrorCodeString(r));

                GetStatus(api);

                throw new ViperException(ErrorCodes.SdEraseError, string.Format(" Error CMD 35 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(r), GetErrorCodeString(r)));
            }
        }
        public void WriteCmd36EndEraseBlk(ISdApi api, uint endEraseGroup)
        {
            var r = api.SendCommand(SdCommand.CMD36_EraseGroupEnd, endEraseGroup, SdResponseType.R1_48);
            if ((GetErrorCodeValue(r) & 0xFAD80000) != 0 || (r.Status != SdResponseStatus.Ok)) 
            {
                Logger.Info("  CMD36 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", endEraseGroup, GetErrorCodeValue(r), GetErrorCodeString(r));

                GetStatus(api);

                throw new ViperException(ErrorCodes.SdEraseError, string.Format(" Error CMD 36 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(r), GetErrorCodeString(r)));
            }
        }
        public void WriteCmd38Erase(ISdApi api, uint argument)
        {
            var r = api.SendCommand(SdCommand.CMD38_Erase, argument, SdResponseType.R1b_48, true);
            // The CMD38 check uses a different mask, 0x02D88000: bits 25, 23, 22, 20, 19 and 15.
            // It does not log CMD13 before throwing.
            if (((GetErrorCodeValue(r) & 0x02D88000) != 0x00000000) || (r.Status != SdResponseStatus.Ok)) 
            {
                Logger.Info ("  CMD38 - arg = 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", argument, GetErrorCodeValue(r), GetErrorCodeString(r));
                throw new ViperException(ErrorCodes.SdEraseError, string.Format(" Error CMD 38 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(r), GetErrorCodeString(r)));
            }
        }
        public void WriteBufferToLogFile(string startText, byte[] buffer, bool logHeader = true)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            // With logHeader the start text is logged as its own line; otherwise it prefixes the
            // first line of hex bytes.
            if (logHeader)
            {
                Logger.Info(sb.ToString());
                sb.Clear();
            }
            int bufferCount = 0;
            if (buffer != null)
            {
                foreach (byte val in buffer)
                {
                    sb.Append(string.Format("{0:X2} ", val));
                    bufferCount++;
                    // Each logged line holds 64 bytes as "XX " pairs. A 130-byte buffer logs lines
                    // of 64, 64 and 2 bytes, and exactly 64 bytes gives one line with no empty
                    // line after it.
                    if (bufferCount == 64)
                    {
                        Logger.Info(sb.ToString());
                        sb.Clear();
                        bufferCount = 0;
                    }
                }
            }

            // For a null or empty buffer with logHeader false, nothing at all is logged, not even
            // the start text.
            if (bufferCount > 0)
            {
                Logger.Info(sb.ToString());
            }
        }

        public void WriteToLog(string text)
        {
            // Prefixes the DUT index so lines from several devices can be told apart.
            Logger.Info("DUT{0} - {1}", DutId, text);
        }
        #endregion Public Methods
    }
}
