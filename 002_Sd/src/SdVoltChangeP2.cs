/*
 * Second half of the 1.8 V switch. For the same 50 MHz, 100 MHz and 200 MHz clock settings that
 * SdVoltChange tests, it waits 10 ms, starts the card clock through the API, then waits 2 ms. For
 * any other clock speed it does nothing. Like the first step, it reports itself as not optional,
 * as modifying the device and as running serially.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    [Serializable]
    public class SdVoltChangeP2 : IRun
    {
        private readonly  ISdApi _api;
        private readonly SdParameters _parameters;
        private bool _enabled = true;

        //Constructor
        public SdVoltChangeP2(ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }
        public void Run()
        {
            // This condition must match the one in SdVoltChange, so that the clock is started
            // exactly when the voltage was adjusted.
            if (_parameters.ClockSpeed == SdClock.SD50Mhz || _parameters.ClockSpeed == SdClock.SD100Mhz || _parameters.ClockSpeed == SdClock.Speed200M)
            {
                // Both pauses block the calling thread, adding 12 ms to this step at the three
                // high clock speeds.
                Thread.Sleep(10);
                _api.StartClock();
                Thread.Sleep(2);
            }
        }

        #region IOperation Members
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// Note: this name will be presented in the GUI.
        /// </summary>
        public string Name
        {
            // The P1 and P2 suffixes pair this step with SdVoltChange.
            get { return "Initialize - 1.8V Adjustment P2"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        #region IConsumeData Members

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public String Get(string msg)
        {
            return null;
        }

        public String Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
