/*
 * Matches the connected device against a list of candidate device parameter sets and, once exactly
 * one remains, copies that set's sizes and chip ID into the shared EmmcParameters. Run starts with
 * every candidate index enabled, then calls a series of Verify methods. Each Verify method
 * compares one eCSD or CID field and drops each candidate that does not match, recording the
 * mismatch text in _err. A Verify method returns 1 only when no candidate is left. Run ORs the
 * results and throws if any returned 1, or if other than one candidate survives. In simulation
 * none of this runs and the parameters are left untouched.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Emmc510;
using eMMC;
using SdPhy;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoFoundation;

namespace eMMC510.SuperAlgo
{
    [Serializable]
    public class EmmcSuperAlgoIdCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds only the latest mismatch message. It becomes the exception text, so the reported
        /// reason is whichever check logged last.
        /// </summary>
        string _err;
        SdPhy.ISdApi _api;
        eMMC.EmmcParameters _parms;
        readonly eMMC.EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Indexes into EmmcDeviceParameter of the candidates still matching. It is rebuilt at the
        /// start of each Run, so results never carry over between runs.
        /// </summary>
        List<int> _enabledDevices;
        EmmcAlgoSuperAlgo _algoRef;

        public EmmcSuperAlgoIdCheck(SdPhy.ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        public bool Optional => false;

        [Configurable("Device Id Check - Enable", ConfigurationAccess.TestTime, "To enable or disable the device id check operation")]
        public bool Enabled { get; set; }

        public string Name => "Device Id Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public void Run()
        {
            // The cast throws InvalidCastException unless BaseAlgoRef holds an EmmcAlgoSuperAlgo,
            // so it must be assigned before Run.
            _algoRef = (EmmcAlgoSuperAlgo)_parms.BaseAlgoRef;

            int nrDevices = _algoRef.EmmcDeviceParameter.Count;

            _enabledDevices = new List<int>();
            for (int i = 0; i < nrDevices; i++)
            {
                _enabledDevices.Add(i);
            }

            if (!_parms.Simulate)
            {
                int verifiedNr = 0;
                // Print out chip ID
                Console.WriteLine("DUT{0}   I D   C H E C K  ", _parms.DutId);

                // The non-short-circuit | makes every check run even after one has emptied the
                // list. The checks run left to right, each narrowing the list the next one sees:
                // if the erase-unit check drops candidates 0 and 2 of three, only candidate 1 is
                // tested further.
                verifiedNr = verifiedNr |
                    VerifyHighCapEraseUnitSize() |
                    VerifyHighCapWriteProtGroupSize() |
                    VerifyEnhUserAreaMaxSize() |
                    VerifyEmmcType() |
                    VerifyMaxPreLoadSize() |
                    VerifyBootSize() |
                    VerifySectorCount() |
                    VerifyChipId();

                if (verifiedNr != 0)
                    throw new ViperException(ErrorCodes.SomethingIsWrong, _err);

                // Checks only ever remove candidates, so two candidates with identical checked
                // fields both survive and end up here.
                if (_enabledDevices.Count != 1) //should be drived to 1 by ID verification above, except there is a driver bug
                {
                    _err = "Identified device count is not 1 !?";
                    throw new ViperException(ErrorCodes.SomethingIsWrong, _err);
                }

                // Overwrites the configured values with the matched candidate's, so operations run
                // after this one use the identified device's sizes.
                _parms.MaxPreLoadSize = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].MaxPreLoadSize;
                _parms.NumUserPages = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].NumUserPages;
                _parms.NumBoot1Pages = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].NumBoot1Pages;
                _parms.NumBoot2Pages = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].NumBoot2Pages;
                _parms.EnhUserDataAreaMaxSize = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].EnhUserDataAreaMaxSize;
                _parms.HighCapWriteProtGroupeSize = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].HighCapWriteProtGroupeSize;
                _parms.HighCapEraseUnitSize = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].HighCapEraseUnitSize;
                _parms.ChipId = _algoRef.EmmcDeviceParameter[_enabledDevices[0]].ChipId;
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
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
            return null;
        }

        /// <summary>
        /// Compares each candidate's ChipId[0] with CID byte 15, then ChipId[2..7] with CID bytes
        /// 12 down to 7. ChipId[1] and CID bytes 14 and 13 take no part.
        /// </summary>
        byte VerifyChipId()
        {
            // check first byte
            foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
            {
                byte id = _algoRef.EmmcDeviceParameter[i].ChipId[0];

                if (id != _parms.Cid[15])
                {
                    _err = string.Format("DUT{0} Expected: 0x{1:X2} - From Chip 0x{2:X2}.", _parms.DutId, id, _parms.Cid[15]);
                    Logger.Info(_err);
                    _enabledDevices.Remove(i);
                }
            }

            // Returns early once no candidate is left, so the CID comparison never runs on an
            // empty list.
            if (_enabledDevices.Count == 0)
                return 1;

            // check CID 12 down to 7
            foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
            {
                byte[] chipIdComponent = new byte[6];
                byte[] expectedIdComponent = new byte[6];

                for (int j = 0; j < 6; j++)
                {
                    // j = 0 pairs CID[12] with ChipId[2], and j = 5 pairs CID[7] with ChipId[7].
                    chipIdComponent[j] = _parms.Cid[(12 - j)];
                    expectedIdComponent[j] = _algoRef.EmmcDeviceParameter[i].ChipId[(2 + j)];
                }
                for (int j = 0; j < 6; j++)
                {
                    if (chipIdComponent[j] != expectedIdComponent[j])
                    {
                        _err = string.Format("Expected: '{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}' - From Chip: '{6:X2}-{7:X2}-{8:X2}-{9:X2}-{10:X2}-{11:X2}'.",
                            expectedIdComponent[0], expectedIdComponent[1], expectedIdComponent[2], expectedIdComponent[3], expectedIdComponent[4], expectedIdComponent[5],
                            chipIdComponent[0], chipIdComponent[1], chipIdComponent[2], chipIdComponent[3], chipIdComponent[4], chipIdComponent[5]);
                        Logger.Info(_err);
                        _enabledDevices.Remove(i);
                    }
                }
            }

            if (_enabledDevices.Count == 0)
                return 1;

            return 0;
        }

        byte VerifySectorCount()
        {
            // Little-endian 32-bit value from bytes 212-215. Because + binds before &, the mask
            // applies to the whole sum and yields the unsigned value; for example, bytes 00 00 A0
            // 03 give 0x03A00000.
            long eCsdSec = _emmcEcsd.EcsdData[212] + (_emmcEcsd.EcsdData[213] << 8) + (_emmcEcsd.EcsdData[214] << 16) + (_emmcEcsd.EcsdData[215] << 24) & 0xFFFFFFFF;
            // Sums five three-byte fields at 140-154, each multiplied by eCSD[224], eCSD[221] and
            // 1024; only zero versus nonzero matters below. For example, bytes 140-142 = 01 00 00
            // with [224] = 8 and [221] = 16 give 8*16*1024 = 131072.
            long enhUsrAreaSecFromEcsd =
                (long)((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024) +
                (_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024;

            // Any nonzero sum skips the size check and keeps every candidate.
            if (enhUsrAreaSecFromEcsd != 0L)
            {
                Logger.Info(" Enhancements detected - Skip SECTOR_COUNT size test. Value from device: 0x{0:X}", eCsdSec);
            }
            else
            {
                foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
                {
                    long refSize = _algoRef.EmmcDeviceParameter[i].NumUserPages;

                    // Drops a candidate only when it expects more sectors than the device reports,
                    // so a device at least as large as expected passes.
                    if (refSize > eCsdSec)
                    {
                        _err = string.Format("Memory size from device - 0x{0:X} - does not match expected size of 0x{1:X}", eCsdSec, refSize);
                        Logger.Info(_err);
                        _enabledDevices.Remove(i);
                    }
                }

                if (_enabledDevices.Count == 0)
                    return 1;
            }

            return 0;
        }

        byte VerifyBootSize()
        {
            byte bootSizeMult = _emmcEcsd.EcsdData[226];
            // The multiplier is in 128 KiB units. For example, [226] = 32 with PageSize 512 gives
            // 32*131072/512 = 8192 pages, which must equal each candidate's boot page count
            // exactly.
            long bootPartitionSizeMulPageSize = bootSizeMult * 128 * 1024 / _parms.PageSize;

            // Gated on the value in _parms, not the candidate's, so a zero configured Boot1 count
            // skips this comparison for all candidates. The Boot2 block below works the same way
            // against the same computed size.
            if (_parms.NumBoot1Pages != 0L)
            {
                foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
                {
                    long refSize = _algoRef.EmmcDeviceParameter[i].NumBoot1Pages;

                    if (refSize != bootPartitionSizeMulPageSize)
                    {
                        _err = string.Format("BOOT_SIZE_MULT from device: {0}*128k does not match expected size of Boot1 {1}*{2}.", bootSizeMult, refSize, _parms.PageSize);
                        Logger.Info(_err);
                        _enabledDevices.Remove(i);
                    }
                }

                if (_enabledDevices.Count == 0)
                    return 1;
            }

            if (_parms.NumBoot2Pages != 0L)
            {
                foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
                {
                    long refSize = _algoRef.EmmcDeviceParameter[i].NumBoot2Pages;

                    if (refSize != bootPartitionSizeMulPageSize)
                    {
                        _err = string.Format("BOOT_SIZE_MULT from device: {0}*128k does not match expected size of Boot2 {1}*{2}.", bootSizeMult, refSize, _parms.PageSize);
                        Logger.Info(_err);
                        _enabledDevices.Remove(i);
                    }
                }

                if (_enabledDevices.Count == 0)
                    return 1;
            }

            return 0;
        }

        byte VerifyMaxPreLoadSize()
        {
            // A configured size of zero skips this check and keeps every candidate.
            if (_parms.MaxPreLoadSize == 0L)
                return 0;

            // Uses the same unsigned 32-bit read as VerifySectorCount, from bytes 18-21, and the
            // same enhancement skip. Unlike the sector check, the match here must be exact.
            long eCsdSec = _emmcEcsd.EcsdData[18] + (_emmcEcsd.EcsdData[19] << 8) + (_emmcEcsd.EcsdData[20] << 16) + (_emmcEcsd.EcsdData[21] << 24) & 0xFFFFFFFF;
            long enhUsrAreaSecFromEcsd =
                (long)((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024) +
                (_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024 +
                (_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16)) * _emmcEcsd.EcsdData[224] * _emmcEcsd.EcsdData[221] * 1024;

            if (enhUsrAreaSecFromEcsd != 0L)
            {
                Logger.Info(" Enhancements detected - Skip MAX_PRE_LOADING_DATA_SIZE test. Value from device: 0x{0:X}", eCsdSec);
            }
            else
            {
                foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
                {
                    long refSize = _algoRef.EmmcDeviceParameter[i].MaxPreLoadSize;

                    if (refSize != eCsdSec)
                    {
                        _err = string.Format("MAX_PRE_LOADING_DATA_SIZE from device: 0x{0:X} does not match expected size of 0x{1:X}.", eCsdSec, refSize);
                        Logger.Info(_err);
                        _enabledDevices.Remove(i);
                    }
                }

                if (_enabledDevices.Count == 0)
                    return 1;
            }

            return 0;
        }

        byte VerifyEmmcType()
        {
            // Only logs a mismatch with revision byte 192 and always returns 0, so it never
            // removes a candidate.
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[192])
            {
                // Do not fail - just notify the info
                Logger.Info("   DUT{0} - eCSD 'Extended CSD REVISIONS' does not match {1} - 1.{2}", _parms.DutId, _parms.EmmcVersion, _emmcEcsd.EcsdData[192]);
            }

            return 0;
        }

        byte VerifyEnhUserAreaMaxSize()
        {
            // A configured size of zero skips this check.
            if (_parms.EnhUserDataAreaMaxSize == 0L)
                return 0;

            // Bytes 157-159 form a little-endian 24-bit value; for example, 00 02 00 gives 0x200,
            // which must equal the candidate's value exactly.
            int eCsdMaxEnhSize = _emmcEcsd.EcsdData[157] + _emmcEcsd.EcsdData[158] * 0x100 + _emmcEcsd.EcsdData[159] * 0x10000;
            foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
            {
                long refMaxEnhSize = _algoRef.EmmcDeviceParameter[i].EnhUserDataAreaMaxSize;

                if (refMaxEnhSize != eCsdMaxEnhSize)
                {
                    _err = string.Format("eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{0:X} - from device 0x{1:X}.", refMaxEnhSize, eCsdMaxEnhSize);
                    Logger.Info(_err);
                    _enabledDevices.Remove(i);
                }
            }

            if (_enabledDevices.Count == 0)
                return 1;

            return 0;
        }

        byte VerifyHighCapWriteProtGroupSize()
        {
            foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
            {
                // The candidate value is cast to byte before comparing with eCSD[221], so only its
                // low 8 bits count.
                byte refSize = (byte)_algoRef.EmmcDeviceParameter[i].HighCapWriteProtGroupeSize;

                if (refSize != _emmcEcsd.EcsdData[221])
                {
                    _err = string.Format("eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {0} - from device {1}.", refSize, _emmcEcsd.EcsdData[221]);
                    Logger.Info(_err);
                    _enabledDevices.Remove(i);
                }
            }

            if (_enabledDevices.Count == 0)
                return 1;

            return 0;
        }

        byte VerifyHighCapEraseUnitSize()
        {
            foreach (int i in _enabledDevices.ToList()) // clone list for isolated access
            {
                // As in the write-protect check, only the low 8 bits of the candidate value are
                // compared with eCSD[224].
                byte refSize = (byte)_algoRef.EmmcDeviceParameter[i].HighCapEraseUnitSize;

                if (refSize != _emmcEcsd.EcsdData[224])
                {
                    _err = string.Format("eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {0} - from device {1}.", refSize, _emmcEcsd.EcsdData[224]);
                    Logger.Info(_err);
                    _enabledDevices.Remove(i);
                }
            }

            if (_enabledDevices.Count == 0)
                return 1;

            return 0;
        }
    }
}
