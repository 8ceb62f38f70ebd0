/*
 * Programs job data to the card by consuming it slice by slice through IConsumeDataV3, mirroring
 * SdVerifyOperation. BeginRange issues the multi-block write command (CMD25) at the range's start
 * address and checks the card status. BeginWrite and EndWrite bracket each batch of slices with
 * the API's write-data calls, and EndRange sends stop-transmission with the card's relative
 * address. In Simulate mode only the card commands in BeginRange and EndRange are skipped.
 * Failures become a ViperException with CACHE_BUFF_WRITING_ERROR.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using SdPhy;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase;

namespace Sd
{
    [Serializable]
    public class SdWriteOperation :
    IConsumeDataV3
    {
        /// <summary>
        /// One logger is shared by every instance; BeginWrite uses it to mark each batch with the
        /// DUT number.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private bool _enabled;
        private SdParameters _parameters;
        private ISdApi _api;

        // Constructor
        public SdWriteOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            _enabled = true;
        }

        /// <summary>
        /// One slice is one page, and the page size is passed again to BeginWriteData.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return _parameters.PageSize;
            }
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

        public string Name
        {
            get
            {
                return "Program";
            }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Logger.Info("DUT{0}: Write - BeginWrite", _parameters.DutId);

            SdApiResponse resp = _api.BeginWriteData( slice.NumberOfSlices, _parameters.PageSize);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.CACHE_BUFF_WRITING_ERROR, string.Format("Cache begin write error at Page: {0} - {1}", slice.SliceOffset, resp.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // EndWriteData gets the configured busy timeout in milliseconds, unlike
            // BeginWriteData, which takes no timeout.
            SdApiResponse resp = _api.EndWriteData( _parameters.BusyTimeoutMs);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.CACHE_BUFF_WRITING_ERROR, string.Format("Cache end write error at Page: {0} - {1}", slice.SliceOffset, resp.ResponseString));
            }
        }

        #region IConsumeDataV3

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Byte address for standard-capacity cards: for example, start index 10 with 512-byte
            // slices gives 5120.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // CMD25 - Write Multi Block need to adjust the address based on SDHC or not
            if (_parameters.SdHc)
            {
                // SDHC cards use block addresses, so index 10 is sent unchanged as 10.
                address = (uint)startSliceIndex;
            }

            if (!_parameters.Simulate)
            {
                SdResponse res = _api.SendCommand( SdCommand.WriteMultBlock, address, SdResponseType.Short);

                // Logs the four status bytes from bit 31 down, followed by the card state decoded
                // by the parameters object.
                Console.WriteLine("CMD25 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}", res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0], _parameters.GetCurrentStateString(res));

                // Bit 0x80 of the top status byte is status bit 31, reported as
                // ADDRESS_OUT_OF_RANGE.
                if ((res.ResponseData[3] & 0x080) == 0x080)
                {
                    throw new ViperException(ErrorCodes.CACHE_BUFF_WRITING_ERROR, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (!_parameters.Simulate)
            {
                // Closes the open multi-block write; the response of this command is not
                // inspected.
                _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.Short);
            }
        }

        #endregion

        #region IOperation members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

    #endregion

        #region IConsumeData members

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
