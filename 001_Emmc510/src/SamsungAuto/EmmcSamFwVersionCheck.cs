/*
 * Checks the eight firmware-version bytes at eCSD indices 254 to 261 against a configured hex
 * string, and fails the job with a ViperException on any mismatch. Run reads the eCSD buffer
 * already held in the shared EmmcEcsdAndCo object and sends no command itself. It acts only for
 * the two initialization-screen job types and TestScreenUpdateData, and does nothing for any other
 * job type. Validate checks that the configured string has eight dash-separated parts.
 * Put("algo_lfm") or Put("algo_read") switches the operation on.
 */
using System;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using SdPhy;
using ViperExceptions;
using System.Collections.ObjectModel;
using AlgoFoundation;
using eMMC;


namespace eMMC510.SamsungAuto
{
    // Samsung specific eCSD[261-254]-Firmware Version.
    [Serializable]
    public class EmmcSamFwVersionCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        SdPhy.ISdApi _api;
        eMMC.EmmcParameters _parms;
        eMMC.EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// Enabled starts false, so the check stays off until configuration or Put turns it on. The
        /// expected string is stored as given and is parsed only in Run and Validate.
        /// </summary>
        public EmmcSamFwVersionCheck(SdPhy.ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd, string expectedFwVersion)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            Enabled = false;
            ExpectedFwVersion = expectedFwVersion;
        }

        public bool Optional => true;

        [Configurable("[261-254] Firmware Version Check - Enable", ConfigurationAccess.Test, "To enable or disable the operation on eCSD[261-254]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[261-254] - Firmware Version Check";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        [Configurable("eCSD[261-254] - Expected FW", ConfigurationAccess.Release, "Expected FW - the FW from eMMC needs to be the same as the expected FW.")]
        [DependentConfigurable("[261-254] Firmware Version Check - Enable", Condition.Equal, true)]
        public string ExpectedFwVersion { get; set; }

        public void Run()
        {
            switch (_parms.JobType)
            {
                case EcsdJobOperation.InitializationScreenInitialData:
                case EcsdJobOperation.InitializationScreenUpdateData:
                case EcsdJobOperation.TestScreenUpdateData:
                    Logger.Info("DUT{0}   Verify FW Version ", _parms.DutId);

                    byte[] actualFwVersionBytes = new byte[8];
                    // first byte --> [261], 8. byte --> [254]
                    for (int i = 0; i < 8; i++)
                    {
                        // Reverses the byte order: i = 0 reads eCSD[261] and i = 7 reads
                        // eCSD[254], so the array is in the same order as the dash-separated
                        // expected string.
                        actualFwVersionBytes[i] = _emmcEcsd.EcsdData[254 + 7 - i];
                    }

                    // Parses each dash-separated part as hex, so "1A-02-00-00-00-00-00-00" gives
                    // 0x1A, 0x02 and then six zeros. A part that is not valid hex makes
                    // Convert.ToByte throw here, in Run, rather than in Validate.
                    byte[] expectedFwVersionBytes = Array.ConvertAll(ExpectedFwVersion.Split('-'), s => Convert.ToByte(s, 16));

                    _parms.WriteBufferToLogFile("Chip     FW Version Bytes:", actualFwVersionBytes, 64);
                    _parms.WriteBufferToLogFile("Expected FW Version Bytes:", expectedFwVersionBytes, 64);

                    // The loop stops at the first differing byte. The exception message still
                    // shows both full byte arrays, not just the failing position.
                    bool fwDifferent = false;
                    for (int i = 0; i < 8; i++)
                    {
                        if (actualFwVersionBytes[i] != expectedFwVersionBytes[i])
                        {
                            fwDifferent = true;
                            break;
                        }
                    }
                    if (fwDifferent)
                        throw new ViperException(ErrorCodes.SomethingIsWrong, String.Format("eCSD[261-254] - Different FW detected: Expected: {0} - From Chip: {1}", _parms.ByteArrayToString(expectedFwVersionBytes), _parms.ByteArrayToString(actualFwVersionBytes)));

                    break;
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool miss = false;

            // Only the part count is checked; whether each part is valid hex is first discovered
            // when Run parses it. Returns true when an error entry was added.
            string[] fwComponents = ExpectedFwVersion.Split('-');
            if (fwComponents.Length != 8)
            {
                errors.Add(new DriverValidationError(261,
                    "Expected FW version is not in the correct length. Please use the format: xx-xx-xx-xx-xx-xx-xx-xx. Define 8 Bytes."));

                miss = true;
            }

            return miss;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            string result = "unknown command";
            // Either command enables the check and answers "ok". Any other string leaves Enabled
            // unchanged and returns "unknown command".
            if ((cmd == "algo_lfm") || (cmd == "algo_read"))
            {
                Enabled = true;
                result = "ok";
            }
            return result;
        }
    }
}
