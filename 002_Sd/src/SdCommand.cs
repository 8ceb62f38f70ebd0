/*
 * Maps command names to the SD/MMC command index sent on the wire, written in hex. SdCommand holds
 * the standard commands and SdAppCommand the application-specific ones. The values are static
 * read-only properties rather than constants, so they cannot be used as case labels in a switch.
 */
namespace Sd
{
    public class SdCommand
    {
        public static byte CMD0GoIdle           { get { return 0x00; } }
        public static byte CMD1SendOpCond       { get { return 0x01; } }
        public static byte CMD2SendCid          { get { return 0x02; } }
        public static byte SendRca              { get { return 0x03; } }
        public static byte SwitchFunc           { get { return 0x06; } }
        public static byte SelectCard           { get { return 0x07; } }
        public static byte SendExtCsd           { get { return 0x08; } }
        /// <summary>
        /// Both names return 0x08 (CMD8): on MMC/eMMC it reads EXT_CSD, on SD cards it is
        /// SEND_IF_COND, so the meaning depends on the device type addressed.
        /// </summary>
        public static byte SendIntCond          { get { return 0x08; } }
        public static byte SendCsd              { get { return 0x09; } }
        public static byte VoltSwitch           { get { return 0x0b; } }
        public static byte StopTrans            { get { return 0x0c; } }
        public static byte SendStatus           { get { return 0x0D; } }
        public static byte GoInactive           { get { return 0x0f; } }
        public static byte SetBlockLength       { get { return 0x10; } }
        public static byte ReadBlock            { get { return 0x11; } }
        public static byte ReadMultiBlock       { get { return 0x12; } }
        /// <summary>
        /// Values are hex indices, so 0x13 is CMD19 and 0x11 is CMD17, not command 13 or 11.
        /// </summary>
        public static byte SendTuningBlock      { get { return 0x13; } }
        public static byte SetBlockCount        { get { return 0x17; } }
        public static byte WriteBlock           { get { return 0x18; } }
        public static byte WriteMultBlock       { get { return 0x19; } }
        public static byte Cmd28SetWriteProtect { get { return 0x1C; } }
        public static byte Cmd29ClearWriteProtect{ get { return 0x1D; } }
        public static byte Cmd30SendWriteProtectStatus { get { return 0x1E; } }
        public static byte CMD32_EraseWrBlkStart        { get { return 0x20; } }
        public static byte CMD33_EraseWrBlkEnd        { get { return 0x21; } }
        public static byte CMD35_EraseGroupStart { get { return 0x23; } }
        public static byte CMD36_EraseGroupEnd { get { return 0x24; } }
        public static byte CMD38_Erase          { get { return 0x26; } }
        public static byte CardUnlock           { get { return 0x2A; } }
        public static byte AppCmd               { get { return 0x37; } }
        public static byte CMD56                { get { return 0x38; } }
        public static byte SendOpCondReg        { get { return 0x3A; } }
        public static byte RunCmd               { get { return 0x04; } }
    }

    /// <summary>
    /// These indices only mean the application command when sent right after AppCmd (CMD55)
    /// addressed to the card's RCA, as SdBusSpeedChange.ChangeTo4BitBus does.
    /// </summary>
    public class SdAppCommand
    {
        // Application-Specific commands.
        public static byte SetBusWidth          { get { return 0x06; } }
        /// <summary>
        /// 0x29 is ACMD41 and 0x33 is ACMD51.
        /// </summary>
        public static byte SendOpCond           { get { return 0x29; } }
        public static byte SendScr              { get { return 0x33; } }
    }
}
