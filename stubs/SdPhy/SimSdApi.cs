// Device stand-in: the FPGA PHY (ISdApi) over a simulated card. The data of a write reaches the card
// the way the host's cache does it: the host stages the slice's bytes with StageHostData before the
// driver's BeginWrite, and BeginWriteData / BeginVerifyData stream or compare those bytes.
using System;
using SdPhy.Simulation;

namespace SdPhy
{
    public class SimSdApi : ISdApi
    {
        private byte[] _staged;
        private string _writeError;
        private string _verifyError;
        private bool _clockStopped;
        private float _vio;

        public SimSdApi(SimCard card)
        {
            Card = card;
        }

        /// <summary>The device in the socket.</summary>
        public SimCard Card { get; set; }
        public SdClock ClockSpeed { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public bool SimulateData { get; set; }

        /// <summary>The host's cache: bytes the next BeginWriteData or BeginVerifyData uses.</summary>
        public void StageHostData(byte[] data)
        {
            _staged = data;
        }

        #region Commands

        public SdResponse SendCommand(byte cmd, SdResponseType responseType = SdResponseType.R1, bool isFaultTolerantTest = false)
        {
            return SendCommand(cmd, 0u, responseType, isFaultTolerantTest);
        }

        public SdResponse SendCommand(byte cmd, uint argument, SdResponseType responseType, bool isFaultTolerantTest = false)
        {
            var reply = _clockStopped ? null : Card.Command(cmd, argument);
            if (responseType == SdResponseType.None)
                return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = new byte[4] };
            if (reply == null)
                return new SdResponse
                {
                    Status = SdResponseStatus.TimedOut,
                    ResponseData = new byte[responseType == SdResponseType.R2 ? 16 : 4],
                };
            return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = reply };
        }

        /// <summary>The simulated card finishes each command before it answers: never busy.</summary>
        public bool WaitForCardNotBusy(long timeoutMs)
        {
            return false;
        }

        #endregion

        #region Data

        public SdApiResponse ReadData(long blocks, long blockSize, byte[] data, long timeoutMs)
        {
            if (SimulateData)
                return Ok();
            if (!Card.RunsAt(ClockSpeed))
                return Fail(ClockError);
            for (long i = 0; i < blocks; i++)
            {
                var block = Card.NextOutBlock();
                if (block == null)
                    return Fail($"Read: card sent no data for block {i}");
                Array.Copy(block, 0, data, i * blockSize, Math.Min(blockSize, block.Length));
            }
            return Ok();
        }

        public SdApiResponse ReadDataEcsd(long blocks, long blockSize, byte[] data, long timeoutMs)
        {
            return ReadData(blocks, blockSize, data, timeoutMs);
        }

        public SdApiResponse BeginWriteData(long pages, long pageSize)
        {
            _writeError = null;
            if (SimulateData)
                return Ok();
            if (_staged == null || _staged.Length < pages * pageSize)
                return Fail("Cache holds no data for the write");
            if (!Card.RunsAt(ClockSpeed))
                return Fail(ClockError);
            for (long i = 0; i < pages && _writeError == null; i++)
            {
                var block = new byte[pageSize];
                Array.Copy(_staged, i * pageSize, block, 0, pageSize);
                if (!Card.InBlock(block))
                    _writeError = $"Card rejected block {i} (state {Card.State})";
            }
            _staged = null;
            return Ok();
        }

        public SdApiResponse EndWriteData(long timeoutMs)
        {
            if (_writeError != null)
                return Fail(_writeError);
            return Ok();
        }

        public SdApiResponse BeginVerifyData(long pages, long pageSize, long sliceSize, long sliceOffset)
        {
            _verifyError = null;
            if (SimulateData)
                return Ok();
            if (_staged == null || _staged.Length < pages * pageSize)
                return Fail("Cache holds no data for the verify");
            if (!Card.RunsAt(ClockSpeed))
                return Fail(ClockError);
            for (long i = 0; i < pages && _verifyError == null; i++)
            {
                var block = Card.NextOutBlock();
                if (block == null)
                    return Fail("No open read on the card");
                for (long j = 0; j < pageSize; j++)
                {
                    byte expected = _staged[i * pageSize + j];
                    if (block[j] != expected)
                    {
                        _verifyError = $"Verify mismatch at page {sliceOffset + i} byte {j}: exp {expected:X2} read {block[j]:X2}";
                        break;
                    }
                }
            }
            _staged = null;
            return Ok();
        }

        public SdApiResponse EndVerifyData(long timeoutMs, long reserved)
        {
            return _verifyError != null ? Fail(_verifyError) : Ok();
        }

        public SdApiResponse WriteDataFifo(byte[] data)
        {
            return Card.InBlock(data) ? Ok() : Fail("Card rejected the block");
        }

        public SdApiResponse ReadPageWithFifo(out byte[] data, bool flag1, bool flag2 = false)
        {
            data = Card.NextOutBlock();
            if (data != null)
                return Ok();
            data = new byte[SimCard.BlockSize];
            return Fail("Card sent no data");
        }

        public SdApiResponse ReadPageWithFifoNoCrc(ref byte[] data, bool flag1, int length)
        {
            var block = Card.NextOutBlock();
            if (block == null)
                return Fail("Card sent no data");
            Array.Copy(block, data, Math.Min(Math.Min(length, data.Length), block.Length));
            return Ok();
        }

        #endregion

        #region Pins, clock, power

        /// <summary>The simulated card samples at every tap, so the delay setting changes nothing.</summary>
        public void SetTuningValue(uint value)
        {
        }

        /// <summary>True when the line reads high.</summary>
        public bool ReadPin(string pinName)
        {
            return !Card.PinLow(pinName);
        }

        public void StartClock()
        {
            _clockStopped = false;
            Card.ClockStarted(_vio);
        }

        public void StopClock()
        {
            _clockStopped = true;
        }

        public void ResetCommandInterface()
        {
            _staged = null;
            _writeError = _verifyError = null;
        }

        public void VccPowerUp(float volt)
        {
            _clockStopped = false;
            Card.PowerOn();
        }

        public void VccPowerDown()
        {
            Card.PowerOff();
        }

        public void VioPowerUp(float volt)
        {
            _vio = volt;
        }

        public void VioPowerDown()
        {
            _vio = 0;
        }

        public void VioAdjOnlyPowerUp(float volt)
        {
            _vio = volt;
        }

        #endregion

        private string ClockError => $"CRC error: the card does not carry data at {ClockSpeed}";

        private static SdApiResponse Ok() => new SdApiResponse { Fail = false, ResponseString = "OK" };

        private static SdApiResponse Fail(string text) => new SdApiResponse { Fail = true, ResponseString = text };
    }
}
