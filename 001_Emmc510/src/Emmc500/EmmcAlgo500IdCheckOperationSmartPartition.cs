/*
 * Checks that an attached eMMC device matches the expected part before work continues, by
 * comparing the device's CID bytes, its extended CSD register bytes and its chip ID against values
 * held in the parameters object. Run skips everything in simulation; otherwise it calls each
 * Verify method, and each returns 0 for pass or 1 for fail. A check that fails also writes its
 * message into the shared _err field. The results are combined so that every check runs and logs,
 * and any failure ends in one ChipIdMismatch exception carrying _err.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace Emmc500
{
    #region Documentation

    /// @internal
    /// <summary>
    /// Device Id Check operation
    /// </summary>

    #endregion

    [Serializable()]
    public class EmmcAlgo500IdCheckOperationSmartPartition : IRun, IOperation
    {
        #region variables
        /// <summary>
        /// Shared by all instances; the Verify methods log both skipped checks and failures through
        /// it.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the message of the most recent failing check, and Run passes it as the exception
        /// text. Every path that returns 1 sets it first, so a thrown message always comes from the
        /// current run.
        /// </summary>
        private string _err;
        private ISdApi _api;
        private eMMC.EmmcParameters _parms;
        private readonly eMMC.EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Six per-byte bit masks applied to the CID/chip ID byte pairs in VerifyChipId; 0xFF
        /// compares a whole byte and 0x00 ignores it.
        /// </summary>
        private byte[] _idMask;
        #endregion

        #region constructors

        public EmmcAlgo500IdCheckOperationSmartPartition(ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd
            , byte[] idMask = null)
        {
          this._api = api;
          this._parms = parms;
          this._emmcEcsd = emmcEcsd;
          // A null mask becomes all 0xFF, so by default every one of the six bytes must match
          // exactly.
          this._idMask = idMask ?? new byte[]{0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
          // VerifyChipId indexes the mask from 0 to 5, so any other length is rejected here rather
          // than failing later inside Run.
          if (_idMask.Length != 6)
          {
              throw new ViperException(ErrorCodes.InvalidParameters, "ID Mask Length needs to be 6");
          }
        }

        #endregion

        #region IOperation Members

        /// <summary>
        /// Gets a value indicating whether this <see cref="EmmcAlgo500IdCheckOperationSmartPartition" /> is optional.
        /// </summary>
        /// <value>
        ///   <c>true</c> if optional; otherwise, <c>false</c>.
        /// </value>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [enabled].
        /// </summary>
        [Configurable("Device Id Check - Enable", ConfigurationAccess.ReadWrite, "To enable or disable the device id check operation")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return "Device Id Check"; }
        }

        /// <summary>
        /// Gets a value indicating whether [modifies device].
        /// </summary>
        /// <value><c>true</c> if [modifies device]; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether [run serial].
        /// </summary>
        /// <value><c>true</c> if [run serial]; otherwise, <c>false</c>.</value>
        public bool RunSerial
        {
            get { return false; }
        }



        /// <summary>
        /// Runs this instance.
        /// </summary>
        public void Run()
        {
            // In simulation no device data is read, so the check passes silently.
            if (_parms.Simulate)
            {
                return;
            }

            // The non-short-circuit | makes all eight checks run in left-to-right order even after
            // one fails, so each mismatch gets logged. The byte results widen to int, and the
            // total is nonzero if any check returned 1.
            if ((VerifyHighCapEraseUnitSize()
                | VerifyHighCapWriteProtGroupSize()
                | VerifyEnhUserAreaMaxSize()
                | VerifyEmmcType()
                | VerifyMaxPreLoadSize()
                | VerifyBootSize()
                | VerifySectorCount()
                | VerifyChipId(_idMask)) != 0)
            {
                // When several checks fail, _err holds the message of the last one evaluated. For
                // example, a boot size failure followed by a chip ID failure reports only the chip
                // ID text.
                throw new ViperException(ErrorCodes.ChipIdMismatch, _err);
            }
        }

        /// <summary>
        /// Returns false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Called by Test Sequence GUI to execute operation
        /// </summary>
        /// <param name="dat">array of bytes (object) as input data</param>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Called by Test Sequence GUI to execute operation
        /// </summary>
        /// <param name="dat">array of bytes (object) as input data</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Called by Test Sequence GUI to execute operation
        /// </summary>
        /// <param name="msg">string parameter coming from GUI configuration (design-time)</param>
        public string Get(String msg)
        {
            return null;
        }

        /// <summary>
        /// Called by Test Sequence GUI to execute operation
        /// </summary>
        /// <param name="cmd">string parameter coming from GUI configuration (design-time)</param>
        public string Put(String cmd)
        {
            return null;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Makes two comparisons and reports failure if either one fails. The architecture byte
        /// must match exactly, and the six ID bytes must match under the mask.
        /// </summary>
        private byte VerifyChipId(byte[] idMask)
        {
            byte r = 0;
            //CHECK CID[15] and ChipID[0]
            byte lvArchitectureId = _parms.ChipId[0];
            // CID byte 15 is compared whole, without the mask.
            if (_parms.Cid[15] != lvArchitectureId)
            {
                _err = string.Format("DUT{0} Expected: 0x{1:X} - From Chip 0x{2:X}.", _parms.DutId, lvArchitectureId, _parms.Cid[15]);
                Console.WriteLine(_err);
                r = 1;
            }

            //CHECK CID[12:7] and ChipID[2:7]
            byte[] actualCid = new byte[6];
            byte[] expectedCid = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                // The CID bytes are read in reverse order. actualCid[0] is Cid[12] and
                // actualCid[5] is Cid[7], paired with ChipId[2] to ChipId[7]. This needs a Cid of
                // at least 16 bytes and a ChipId of at least 8.
                actualCid[i] = _parms.Cid[12-i];
                expectedCid[i] = _parms.ChipId[2+i];
            }

            bool error = false;
            string expected = "Expected: '";
            string actual = "' From Chip '";
            for (int i = 0; i < 6; i++)
            {
                // Only a byte whose mask is exactly 0xFF is printed. A partial mask such as 0xF0
                // shows XX even though some of its bits are still compared.
                if (idMask[i] == 0xFF)
                {
                    expected += string.Format("{0:X2} ", expectedCid[i]);
                    actual += string.Format("{0:X2} ", actualCid[i]);
                }
                else
                {
                    expected += "XX ";
                    actual += "XX ";
                }
                // The bytes are compared after masking. With mask 0xF0, actual 0x3A and expected
                // 0x35 both become 0x30 and match.
                if ((actualCid[i] & idMask[i]) != (expectedCid[i] & idMask[i]))
                {
                    error = true;
                }
            }
            actual += "'.";
            if (error == true)
            {
                // If the architecture byte also failed, this message replaces the one set earlier.
                _err = expected + actual;
                Logger.Info(_err);
                r = 1;
            }
            return r;
        }

        private byte VerifySectorCount()
        {
            // Assembles the 32-bit little-endian value in eCSD bytes 212 to 215. Bytes
            // 0x00,0x00,0x40,0x01 give 0x01400000, which is compared against NumUserPages.
            UInt32 expectedDensity = (UInt32)((_emmcEcsd.EcsdData[215] << 24) + (_emmcEcsd.EcsdData[214] << 16) + (_emmcEcsd.EcsdData[213] << 8) + (_emmcEcsd.EcsdData[212]));
            // Adds up five 3-byte little-endian multipliers at eCSD 140 to 154, each scaled by
            // bytes 221 and 224 and by 1024. Only whether the sum is zero matters: any nonzero
            // multiplier means the user area has been reshaped, so the exact count cannot be
            // expected and the test is skipped.
            if ((long)((_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16))
             * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
             * 1024
            ) + ((_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16))
             * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
             * 1024
            ) + ((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16))
             * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
             * 1024
            ) + ((_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16))
             * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
             * 1024
            ) + ((_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16))
             * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
             * 1024
            ) != 0)
            {
                // A skipped test logs the device value and still counts as a pass.
                Logger.Info(" Enhancements detected - Skip SECTOR_COUNT size test. Value from device: 0x{0:X}", expectedDensity);
            }
            else
            {
                if (expectedDensity != _parms.NumUserPages)
                {
                    // A device count at most 458752 below the expected value is accepted. For
                    // example, with 0x1000000 expected, 0x0F90000 passes, while 0x0F8FFFF or any
                    // count above the expected value fails.
                    if (expectedDensity < _parms.NumUserPages && expectedDensity >= _parms.NumUserPages - 458752L
                       )
                    {
                        Logger.Info(" Smaller device size detected - Skip SECTOR_COUNT test. Value from device: 0x{0:X}", expectedDensity);
                    }
                    else
                    {
                        _err = string.Format("Memory size from device - 0x{0:X} - does not match expected size of 0x{1:X}", expectedDensity, _parms.NumUserPages);
                        Logger.Info(_err);
                        return 1;
                    }
                }
            }

            return 0;
        }

        private byte VerifyBootSize()
        {
            // eCSD byte 226 counts boot partition size in 128 KB units.
            byte bootSizeFromDevice = _emmcEcsd.EcsdData[226];
            // Converts the size to pages. A value of 32 with 512-byte pages gives 32*131072/512 =
            // 8192 pages.
            long bootSizeFromDeviceTemp = bootSizeFromDevice * 128 * 1024 / _parms.PageSize; // mult of 128 KB
            // An expected count of zero skips the Boot1 comparison. The same device value is used
            // for both boot partitions.
            if (_parms.NumBoot1Pages != 0 )
            {
                if (bootSizeFromDeviceTemp != _parms.NumBoot1Pages)
                {
                    // A larger device boot partition is only logged; a smaller one fails.
                    if (bootSizeFromDeviceTemp > _parms.NumBoot1Pages)
                    {
                        Logger.Info(" Bigger Boot Partition detected - Skip BOOT_SIZE_MULT test. Value from device: 0x{0:X}", bootSizeFromDevice);
                    }
                    else
                    {
                        _err = string.Format("BOOT_SIZE_MULT from device: {0}*128k does not match expected size of Boot1 {1}*{2}.", bootSizeFromDevice, _parms.NumBoot1Pages, _parms.PageSize);
                        Console.WriteLine(_err);
                        return 1;
                    }
                }
            }
            // This runs only if the Boot1 check did not already return 1. It applies the same rule
            // against the Boot2 count.
            if  (_parms.NumBoot2Pages != 0)
            {
                if (bootSizeFromDeviceTemp != _parms.NumBoot2Pages)
                {
                    if (bootSizeFromDeviceTemp > _parms.NumBoot2Pages)
                    {
                        Logger.Info(" Bigger Boot Partition detected - Skip BOOT_SIZE_MULT test. Value from device: 0x{0:X}", bootSizeFromDevice);
                    }
                    else
                    {
                        _err = string.Format("BOOT_SIZE_MULT from device: {0}*128k does not match expected size of Boot2 {1}*{2}.", bootSizeFromDevice, _parms.NumBoot2Pages, _parms.PageSize);
                        Logger.Info(_err);
                        return 1;
                    }
                }
            }
            return 0;
        }

        private byte VerifyMaxPreLoadSize()
        {
            //MAX PRE LOADING DATA SIZE
            if (_parms.MaxPreLoadSize != 0)
            {
                // Assembles the little-endian 32-bit value from eCSD bytes 18 to 21. The check
                // runs only when an expected value is configured.
                UInt32 maxPreLoadingDataSize = (UInt32)((_emmcEcsd.EcsdData[21] << 24) + (_emmcEcsd.EcsdData[20] << 16) + (_emmcEcsd.EcsdData[19] << 8) + (_emmcEcsd.EcsdData[18]));
                // Uses the same enhancement sum as VerifySectorCount: any nonzero multiplier skips
                // the comparison.
                if ((long)((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16))
                 * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
                 * 1024
                ) + ((_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16))
                 * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
                 * 1024
                ) + ((_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16))
                 * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
                 * 1024
                ) + ((_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16))
                 * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
                 * 1024
                ) + ((_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16))
                 * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224]
                 * 1024
                ) != 0)
                {
                    Logger.Info(" Enhancements detected - Skip MAX_PRE_LOADING_DATA_SIZE test. Value from device: 0x{0:X}", maxPreLoadingDataSize);
                }
                else
                {
                    if (_parms.MaxPreLoadSize != maxPreLoadingDataSize)
                    {
                        // Uses the same 458752 tolerance below the expected value as the sector
                        // count; larger device values fail.
                        if( maxPreLoadingDataSize < _parms.MaxPreLoadSize && maxPreLoadingDataSize >= _parms.MaxPreLoadSize - 458752L
                          )
                        {
                            Logger.Info(" Smaller device size detected - Skip MAX_PRE_LOADING_DATA_SIZE test. Value from device: 0x{0:X}", maxPreLoadingDataSize);
                        }
                        else
                        {
                            _err = string.Format("MAX_PRE_LOADING_DATA_SIZE from device: 0x{0:X} does not match expected size of 0x{1:X}.", maxPreLoadingDataSize, _parms.MaxPreLoadSize);
                            Logger.Info(_err);
                            return 1;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The revision byte mismatch is only logged. The method always returns 0, so it can never
        /// cause the exception in Run.
        /// </summary>
        private byte VerifyEmmcType()
        {
            //eCSD[192]
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[192])
            {
                Logger.Info("   DUT{0} - eCSD 'Extended CSD REVISIONS' does not match {1} - 1.{2}", _parms.DutId, _parms.EmmcVersion, _emmcEcsd.EcsdData[192]);
            }
            return 0;
        }

        private byte VerifyEnhUserAreaMaxSize()
        {
            if (_parms.EnhUserDataAreaMaxSize != 0)
            {
                // Builds a 24-bit little-endian value from bytes 157 to 159, so 0x10,0x02,0x00
                // gives 0x210. When the expected value is nonzero, it must match exactly with no
                // tolerance.
                int expectedEnhUserAreaMaxSize = _emmcEcsd.EcsdData[157] + (_emmcEcsd.EcsdData[158] * 0x100) + (_emmcEcsd.EcsdData[159] * 0x10000);
                if (_parms.EnhUserDataAreaMaxSize != expectedEnhUserAreaMaxSize)
                {
                    _err = string.Format("eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{0:X} - from device 0x{1:X}.", _parms.EnhUserDataAreaMaxSize, expectedEnhUserAreaMaxSize);
                    Logger.Info(_err);
                    return 1;
                }
            }
            return 0;
        }

        private byte VerifyHighCapWriteProtGroupSize()
        {
            // Requires an exact match of eCSD byte 221 even when the expected value is zero. This
            // byte also scales the multipliers summed in the sector count and preload checks.
            if ((byte)_parms.HighCapWriteProtGroupeSize != _emmcEcsd.EcsdData[221])
            {
                _err = string.Format("eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {0} - from device {1}.", (byte)_parms.HighCapWriteProtGroupeSize, _emmcEcsd.EcsdData[221]);
                Logger.Info(_err);
                return 1;
            }
            return 0;
        }

        private byte VerifyHighCapEraseUnitSize()
        {
            // Requires an exact match of eCSD byte 224, the other factor used when summing
            // enhancement multipliers.
            if ((byte)_parms.HighCapEraseUnitSize != _emmcEcsd.EcsdData[224])
            {
                _err = string.Format("eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {0} - from device {1}.", (byte)_parms.HighCapEraseUnitSize, _emmcEcsd.EcsdData[224]);
                Logger.Info(_err);
                return 1;
            }
            return 0;
        }

        #endregion
    }
}
