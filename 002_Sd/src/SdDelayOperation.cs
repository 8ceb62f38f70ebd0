using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System.Threading;
using System;

namespace Sd
{
    /// <summary>
    /// Power-down step: it only waits and sends nothing through the API.
    /// </summary>
    [Serializable]
    public class SdDelayOperation : IRun
    {
        private readonly ISdApi _api;

        /// <summary>
        /// VccVoltage and VioVoltage are never read within this class.
        /// </summary>
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }
        
        #region Constructor

        /// <summary>Constructor</summary>
        public SdDelayOperation(ISdApi api)
        {
            _api = api;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Performs the operation as described by the class.
        /// </summary>
        public void Run()
        {
            // Fixed one-second pause that blocks the calling thread and cannot be cancelled.
            Thread.Sleep(1000);
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// When this object is invalid, returns false along with errors explaining why the object is invalid.
        /// </summary>
        /// <param name="errors">Collection containing instances of class DriverValidationError.
        /// These are the object's current list of errors affecting whether the object is Valid or not. 
        /// The current method call may generate new errors and add them to this collection.
        /// </param>
        /// <returns><b>True</b> when entire object structure is valid; <b>False</b> otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether optional operation. is this
        /// </summary>
        /// <value>
        /// true if optional, false if not.
        /// </value>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this object is enabled.
        /// </summary>
        /// <value>
        /// true if enabled, false if not.
        /// </value>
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
        private bool _enabled = true;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get
            {
                return "Power Down Delay";
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object modifies device.
        /// </summary>
        /// <value>
        /// true if modifies device, false if not.
        /// </value>
        public bool ModifiesDevice
        {
            get
            {
                // Marked as modifying the device although Run only waits.
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether run serial.
        /// </summary>
        /// <value>
        /// true if run serial, false if not.
        /// </value>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The overall test result has passed.
        /// </summary>
        /// <param name="errors">Collection containing instances of class DriverValidationError.
        ///  These are the class's current list of errors affecting whether the class is Valid or not.
        ///  The current method call may generate new errors and add them to this collection.
        /// </param>
        /// <returns><c>true</c> if the object is valid; <c>false</c> otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Gets the specified MSG.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Puts the specified command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion

    }
}
