/*
 * First half of switching the card to 1.8 V signalling. When the job's clock is 50 MHz, 100 MHz or
 * 200 MHz, it asks the API to adjust the IO voltage to 1.8 V; otherwise it returns without effect.
 * SdVoltChangeP2 applies the same clock test and then starts the card clock. This step reports
 * itself as not optional, as modifying the device and as running serially.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    [Serializable]
    public class SdVoltChange : IRun
    {
        private readonly ISdApi _api;
        private readonly SdParameters _parameters;
        private bool _enabled = true;

        //Constructor
        public SdVoltChange(ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }
        public void Run()
        {
            // Only the 50 MHz, 100 MHz and 200 MHz (SDR104) modes need 1.8 V signalling. At any
            // other clock speed this step does nothing.
            if (_parameters.ClockSpeed == SdClock.SD50Mhz || _parameters.ClockSpeed == SdClock.SD100Mhz || _parameters.ClockSpeed == SdClock.Speed200M)
            {
                // Only the IO supply is adjusted here; starting the clock at the new voltage is
                // left to the P2 step.
                _api.VioAdjOnlyPowerUp( 1.8f);
            }
        }

        #region IOperation Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Reported as not optional, unlike the verify and write operations, which report true.
        /// </summary>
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
            get { return "Initialize - 1.8V Adjustment P1"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Reported as serial, whereas the verify and write operations report false.
        /// </summary>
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
