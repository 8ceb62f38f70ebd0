/*
 * Powers an SD card. Run raises Vcc first, then Vio, to the values held in two settable
 * properties, and waits 10 ms before returning. It sends no card commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Sd
{
    [Serializable]
    public class SdPowerUpOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        private readonly SdPhy.ISdApi _api;
        public float VccVoltage{get; set;}
        public float VioVoltage{get; set;}

        public SdPowerUpOperation( SdPhy.ISdApi api )
        {
            // Both rails default to 3.3 V. Callers may change either property before Run, since
            // the values are read only when Run executes.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
        }

        public void Run()
        {
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
            // A command issued right after Run reaches a card that has been powered for at least
            // 10 ms.
            Thread.Sleep(10);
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

        public string Name => "Power Up";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
