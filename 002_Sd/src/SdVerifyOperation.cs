/*
 * Verifies card contents against job data by consuming it slice by slice through IConsumeDataV3.
 * BeginRange issues a multi-block read at the range's start address and checks the card status.
 * BeginWrite and EndWrite bracket each batch of slices with the API's verify-data calls, and
 * EndRange sends stop-transmission with the card's relative address. The parameters and API are
 * shared with the other SD steps and are only read here. When Simulate is set, the card commands
 * in BeginRange and EndRange are skipped, yet the verify-data calls still run. Any failed response
 * becomes a ViperException with FUNCTION_COMMAND_ERROR.
 */
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using DataIO.Viper.DriverBase;

namespace Sd
{
    [Serializable]
    public class SdVerifyOperation :
     IConsumeDataV3
    {
        private bool _enabled;

        private readonly SdParameters _parameters;
        private readonly ISdApi _api;

        // Constructor
        public SdVerifyOperation( ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            _enabled = true;
        }


        public string Name
        {
            get
            {
                return "Verify";
            }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// One slice is one page, so BeginVerifyData below receives the page size twice.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return _parameters.PageSize;
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // A failed response is rethrown with the batch's starting slice offset in the message.
            SdApiResponse resp = _api.BeginVerifyData( slice.NumberOfSlices, _parameters.PageSize, this.SliceSize, slice.SliceOffset);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.FUNCTION_COMMAND_ERROR, string.Format("Page: {0} - {1}", slice.SliceOffset, resp.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse resp =_api.EndVerifyData( _parameters.BusyTimeoutMs, 0L);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.FUNCTION_COMMAND_ERROR, string.Format("Page: {0} - {1}", slice.SliceOffset, resp.ResponseString));
            }
        }



        #region IConsumeDataV3

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Byte address for standard-capacity cards: with 512-byte slices, start index 4 gives
            // 2048.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // Read Multi Block need to adjust the address based on SDHC or not
            if (_parameters.SdHc)
            {
                // SDHC cards take block addresses, so the same start index 4 is sent as 4.
                address = (uint)startSliceIndex;
            }

            if (!_parameters.Simulate)
            {
                SdResponse res = _api.SendCommand( SdCommand.ReadMultiBlock, address, SdResponseType.Short);

                Console.WriteLine("   DUT{0} - CMD25 Stat (31-0): {1:X} {2:X} {3:X} {4:X} @ startSliceIndex:{5:X}, offset:{6:X}", _parameters.DutId, res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0], startSliceIndex, address);

                // ResponseData[3] holds status bits 31 to 24, as the log line above orders them;
                // its top bit 0x80 is bit 31, which the thrown message names ADDRESS_OUT_OF_RANGE.
                if ((res.ResponseData[3] & 0x080) == 0x080)
                {
                    throw new ViperException(ErrorCodes.FUNCTION_COMMAND_ERROR, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (!_parameters.Simulate)
            {
                // Ends the open multi-block read; the response of this command is not inspected.
                _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.Short);
            }
        }

        #endregion

        #region IOperation members

        /// <summary>
        /// No checks are made, so validation always passes.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return true; }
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

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IConsumeData members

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
