using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using MMC510;
using SdPhy;

namespace Emmc500
{
    /// <summary>
    /// Product state awareness setup (eCSD[17], PRE_LOADING_DATA_SIZE eCSD[25:22], eCSD[133]) in the
    /// mode the user selects; the Micron setup without its vendor hybrid mode.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperation : EmmcAlgo510MicronPsaOperation, IRun, IOperation
    {
        public EmmcAlgo500ProductStateAwarenessOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
            : base(api, parms, emmcEcsd, 0, false, enforcePsa)
        {
        }

        /// <summary>True when an error was added.</summary>
        public new virtual bool Validate(Collection<DriverValidationError> errors)
        {
            return base.Validate(errors);
        }

        /// <summary>Adds an error when the mode is not the one the device supports.</summary>
        protected bool RequireMode(Collection<DriverValidationError> errors, PsaMode mode)
        {
            if (Enabled && PsaModeFlag != mode)
            {
                errors.Add(new DriverValidationError(17, $"ERROR: eCSD[17] - Bit 5: this device supports only {mode}."));
                return true;
            }
            return false;
        }
    }

    /// <summary>Product state awareness setup of a device that supports only the manual mode.</summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperationManualOnly : EmmcAlgo500ProductStateAwarenessOperation
    {
        public EmmcAlgo500ProductStateAwarenessOperationManualOnly(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
            : base(api, parms, emmcEcsd, enforcePsa)
        {
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            return base.Validate(errors) | RequireMode(errors, PsaMode.PsaModeManual);
        }
    }

    /// <summary>Product state awareness setup of a device that supports only the automatic mode.</summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly : EmmcAlgo500ProductStateAwarenessOperation
    {
        public EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
            : base(api, parms, emmcEcsd, enforcePsa)
        {
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            return base.Validate(errors) | RequireMode(errors, PsaMode.PsaModeAutomatic);
        }
    }
}
