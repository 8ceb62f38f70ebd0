// Stand-in for the FPGA PHY API (SdPhy) that the drivers talk to. SimSdApi implements it over a
// simulated card; no real PHY or device is part of this package.
namespace SdPhy
{
    public enum SdResponseStatus
    {
        Ok, OK = Ok,
        TimedOut, Timeout = TimedOut,
    }

    /// <summary>The response a command expects. The simulated card decides the format itself.</summary>
    public enum SdResponseType
    {
        None,
        R1, R1_48 = R1, Format1 = R1, Type1 = R1, SdStatusResponse = R1, Short = R1,
        R1b, R1B = R1b, R1b_48 = R1b, Format1B = R1b, Type1b = R1b,
        R2, R2_136 = R2, SdCidResponse = R2,
        R3, R3_48 = R3,
        R6, R6_48 = R6, Cmd3Response = R6,
        R7, SdCmd8Response = R7,
    }

    public enum SdVoltage
    {
        Volt33 = 33, v3_0 = Volt33,
        Volt180 = 18, V180 = Volt180, V1V8 = Volt180, V1_8 = Volt180, SdVoltage1V8 = Volt180, Voltage170_195 = Volt180,
        Voltage18 = Volt180, Voltage180 = Volt180, Voltage1V8 = Volt180, Voltage1_8 = Volt180, Voltage_18 = Volt180,
        Voltage_1_8 = Volt180, sdVoltage_1_8V = Volt180,
    }

    public enum SdDataWidth
    {
        Bits001 = 1, Bits004 = 4, Byte8 = 8, Width8Bit = Byte8,
    }

    public enum SdDataMode
    {
        Idle, GenericSerial, Normal = GenericSerial, DdrMode, Spi,
    }

    /// <summary>
    /// Bus clock. The UHS clocks that need the 1.8 V switch share one value per speed:
    /// SD50Mhz = Speed50M and SD100Mhz = Speed100M.
    /// </summary>
    public enum SdClock
    {
        Speed400k, Clock400KHz = Speed400k,
        Mhz025, Mhz050,
        Speed50M, SD50Mhz = Speed50M,
        Speed100M, SD100Mhz = Speed100M,
        Speed200M,
        Sdr50, Default, FullSpeed, HighSpeed, Normal, Safe, ClockLow, ClockHigh, HsType, CPHY200, sdClock200MHz,
        sdClockLicensedBoost, Hs26MHz, Hs200200MHz, Hs52, Hs200, ClockNormalSpeed, ClockDoubleSpeed, SpeedHighDefault,
        SpeedHigh, NormalFpgaConnectionClock, TurboBoostClock, Clock26MHz, Clock52MHz, Clock375kHz, Clock187_5kHz,
    }

    /// <summary>Card response: the 32-bit payload little-endian in 4 bytes, or 16 bytes for R2.</summary>
    public class SdResponse
    {
        public SdResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class SdApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public interface ISdApi
    {
        SdClock ClockSpeed { get; set; }
        SdDataMode DataMode { get; set; }
        SdDataWidth DataWidth { get; set; }
        bool SimulateData { get; set; }

        SdResponse SendCommand(byte cmd, SdResponseType responseType = SdResponseType.R1, bool isFaultTolerantTest = false);
        SdResponse SendCommand(byte cmd, uint argument, SdResponseType responseType, bool isFaultTolerantTest = false);
        /// <summary>True when the card is still busy after timeoutMs.</summary>
        bool WaitForCardNotBusy(long timeoutMs);

        SdApiResponse ReadData(long blocks, long blockSize, byte[] data, long timeoutMs);
        SdApiResponse ReadDataEcsd(long blocks, long blockSize, byte[] data, long timeoutMs);
        SdApiResponse BeginWriteData(long pages, long pageSize);
        SdApiResponse EndWriteData(long timeoutMs);
        SdApiResponse BeginVerifyData(long pages, long pageSize, long sliceSize, long sliceOffset);
        SdApiResponse EndVerifyData(long timeoutMs, long reserved);
        SdApiResponse WriteDataFifo(byte[] data);
        SdApiResponse ReadPageWithFifo(out byte[] data, bool flag1, bool flag2 = false);
        SdApiResponse ReadPageWithFifoNoCrc(ref byte[] data, bool flag1, int length);

        void SetTuningValue(uint value);
        bool ReadPin(string pinName);
        void StartClock();
        void StopClock();
        void ResetCommandInterface();
        void VccPowerUp(float volt);
        void VccPowerDown();
        void VioPowerUp(float volt);
        void VioPowerDown();
        void VioAdjOnlyPowerUp(float volt);
    }
}

namespace SdPhy.SdFpgaDesign
{
    public static class Logger
    {
        public static void Info(string format, params object[] args)
        {
            System.Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
