using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using ViperExceptions;

namespace Sd
{
    /// <summary>
    /// Full chip erase before programming: CMD32 and CMD33 (CMD35 and CMD36 on an MMC device) with the
    /// first and the last block of the user area (block numbers on a high capacity card, byte
    /// addresses otherwise), then CMD38 and the wait until the card has finished, at most
    /// EraseTimeoutMs.
    /// </summary>
    [Serializable]
    public class SdEraseOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        private readonly SdPhy.ISdApi _api;
        private readonly SdParameters _parameters;

        public SdEraseOperation(SdPhy.ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }

        public void Run()
        {
            uint lastBlock = (uint)(_parameters.NumUserPages - 1);
            uint blockBytes = _parameters.SdHc ? 1u : (uint)_parameters.PageSize;
            if (_parameters.IsSdCard)
            {
                _parameters.WriteCmd32StartEraseBlk(_api, 0);
                _parameters.WriteCmd33EndEraseBlk(_api, lastBlock * blockBytes);
            }
            else
            {
                // An MMC device erases by erase group: CMD35 and CMD36 with the same addresses.
                _parameters.WriteCmd35StartEraseBlk(_api, 0);
                _parameters.WriteCmd36EndEraseBlk(_api, lastBlock * blockBytes);
            }
            // CMD38 argument 0: erase.
            _parameters.WriteCmd38Erase(_api, 0);
            if (_api.WaitForCardNotBusy(_parameters.EraseTimeoutMs))
            {
                throw new ViperException(ErrorCodes.SdEraseError, $"DUT{_parameters.DutId}: CMD38 - card still busy after {_parameters.EraseTimeoutMs} ms of erase.");
            }
            _parameters.WriteToLog($"User area erased, blocks 0 - 0x{lastBlock:X}");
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

        public string Name => "Full Chip Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public byte[] PutData(byte[] dat) { return null; }
        public string Put(string cmd) { return null; }
    }
}
