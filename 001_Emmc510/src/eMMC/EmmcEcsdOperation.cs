using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using AlgoFoundation;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Common part of the eMMC operations that work on the extended CSD: the job roles, CMD6 with its
    /// busy wait and SWITCH_ERROR check, CMD8 reads, and the IOperation members.
    /// </summary>
    [Serializable]
    public abstract class EmmcEcsdOperation : IRun, IOperation
    {
        #region Declarations

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        protected internal const byte Cmd6AccessSetBits = 0x1;
        protected internal const byte Cmd6AccessClearBits = 0x2;
        protected internal const byte Cmd6AccessWriteByte = 0x3;

        protected readonly ISdApi _api;
        protected readonly EmmcParameters _parms;
        protected readonly EmmcEcsdAndCo _emmcEcsd;

        #endregion

        protected EmmcEcsdOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        #region IOperation Members

        public abstract string Name { get; }
        public abstract bool Enabled { get; set; }
        public virtual bool Optional => true;
        public virtual bool ModifiesDevice => true;
        public bool RunSerial => true;

        /// <summary>Runs the step of the job role: ignore, program and verify, verify only, read.</summary>
        public virtual void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            switch (_parms.JobType)
            {
                case EcsdJobOperation.LoadConfigNotRequired:
                    Logger.Info($"   DUT{_parms.DutId} - IGNORE {Name} - operation is NOT enabled");
                    break;
                case EcsdJobOperation.LoadAndConfigure:
                    Program();
                    break;
                case EcsdJobOperation.VerifyOnly:
                    Verify();
                    break;
                case EcsdJobOperation.ReadOnly:
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        LoadFromDevice();
                    }
                    break;
            }
        }

        /// <summary>Returns true when an error was added.</summary>
        public virtual bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>"algo_read" and "algo_lfm" enable the step.</summary>
        public virtual string Put(string cmd)
        {
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                return "ok";
            }
            return "unknown command";
        }

        #endregion

        #region Job roles

        /// <summary>Programs the setting when the device differs, then reads back and verifies.</summary>
        protected virtual void Program() { }

        /// <summary>Compares the device with the setting; writes nothing.</summary>
        protected virtual void Verify() { }

        /// <summary>Copies the device's setting into the properties and Enabled (load from master).</summary>
        protected virtual void LoadFromDevice() { }

        #endregion

        #region Device access

        /// <summary>CMD6 access/index/value, busy wait, then CMD13 with the SWITCH_ERROR check.</summary>
        protected void Switch(byte access, byte index, byte value, long timeoutMs = 0)
        {
            Logger.Info($"DUT{_parms.DutId}: CMD6: eCSD[{index}] access {access} value 0x{value:X2}");
            EmmcSwitch.Switch(_api, _parms, access, index, value, timeoutMs, $"eCSD[{index}] = 0x{value:X2}");
        }

        /// <summary>CMD8 into the given buffer (one of the EmmcEcsdAndCo buffers).</summary>
        protected void ReadExtCsd(byte[] buffer)
        {
            EmmcSwitch.ReadExtCsd(_api, _parms, buffer);
        }

        /// <summary>Writes a byte unless it already holds the value, then verifies the read-back.</summary>
        protected void ProgramByte(byte index, byte value, byte mask = 0xFF)
        {
            if ((_emmcEcsd.EcsdData[index] & mask) == (value & mask))
            {
                Logger.Info($"DUT{_parms.DutId}  eCSD[{index}] = 0x{value:X2} - already configured ");
                return;
            }
            Switch(Cmd6AccessWriteByte, index, value);
            ReadExtCsd(_emmcEcsd.EcsdTempData);
            ExpectByte(_emmcEcsd.EcsdTempData, index, value, mask);
            Logger.Info($"DUT{_parms.DutId}: CMD6: Configuration of eCSD[{index}] with value: 0x{value:X2} passed");
        }

        /// <summary>Throws ViolationOfTest when ecsd[index] differs from the expected value under the mask.</summary>
        protected void ExpectByte(byte[] ecsd, byte index, byte expected, byte mask = 0xFF)
        {
            if ((ecsd[index] & mask) != (expected & mask))
            {
                throw new ViperException(ErrorCodes.ViolationOfTest,
                    $"DUT{_parms.DutId}: {Name}: eCSD[{index}] Expected: 0x{expected & mask:X2} - from eMMC 0x{ecsd[index] & mask:X2}");
            }
        }

        #endregion
    }
}
