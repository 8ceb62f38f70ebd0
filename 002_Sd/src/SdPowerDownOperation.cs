/*
 * Returns the SD card to idle and removes its power. Run sends CMD0 twice with a 1 ms pause after
 * each, resets the command interface, powers down Vcc before Vio, and waits 100 ms. No reply is
 * expected from CMD0, so the sequence continues whether or not the card answers.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Sd
{
    [Serializable]
    public class SdPowerDownOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        private readonly SdPhy.ISdApi _api;
        public bool DeviceProgrammingSuccessful { get; set; }

        public SdPowerDownOperation(SdPhy.ISdApi api, SdParameters parameters)
        {
            _api = api;
        }

        public void Run()
        {
            // CMD0 GO_IDLE_STATE Response type - NA
            _api.SendCommand(SdCommand.CMD0GoIdle, SdPhy.SdResponseType.None, false);
            Thread.Sleep(1);

            // CMD0 GO_IDLE_STATE Response type - NA
            _api.SendCommand(SdCommand.CMD0GoIdle, SdPhy.SdResponseType.None, false);
            Thread.Sleep(1);

            // The reset comes after both idle commands and before either supply is switched off.
            _api.ResetCommandInterface();
            _api.VccPowerDown();
            _api.VioPowerDown();
            // Run returns only after this wait, so whatever runs next starts at least 100 ms after
            // both supplies were turned off.
            Thread.Sleep(100);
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

        public string Name => "Power Down";

        /// <summary>
        /// Unlike the init operation, this one reports that it does not modify the device and need
        /// not run serially.
        /// </summary>
        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
