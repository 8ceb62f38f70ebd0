/*
 * Streams card data to the driver one range at a time. BeginRange stores the region and sends
 * CMD18 at the start address. Read fills the slice buffer with the requested number of slices of
 * that region's size. EndRange(int[]) sends CMD12 and waits until the card is no longer busy.
 * Calls must come in that order, because Read uses the region stored by BeginRange; the
 * parameterless EndRange throws.
 */
using System;
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdReadOperation :  IProduceDataV3
    {
        private SdPhy.ISdApi _api;
        private SdParameters _parameters;
        private IMemoryRegion _currentRegion;
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read from the shared parameters each time it is requested, so a changed PageSize takes
        /// effect at once.
        /// </summary>
        public long SliceSize => _parameters.PageSize;

        public SdReadOperation(SdPhy.ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // The busy timeout from the parameters bounds the transfer of the whole slice batch.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parameters.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;

            // for high capacity cards index and address are the same. 
            var address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // High capacity cards take block numbers, others take byte addresses. Example: slice
            // 10 of 512-byte slices is sent as 10 when SdHc is set and as 5120 otherwise. The byte
            // product is cast to uint, keeping only its low 32 bits.
            if (_parameters.SdHc)
            {
                address = (uint)startSliceIndex;
            }
            
            //Begin Range - Send command - CMD18 - Read Multiple blocks 
            _api.SendCommand(SdCommand.ReadMultiBlock, address, SdPhy.SdResponseType.SdStatusResponse, false);
        }

        public void EndRange(int[] rangeCrc)
        {    
            _api.SendCommand(SdCommand.StopTrans, SdPhy.SdResponseType.SdStatusResponse, false);

            // The wait is bounded by BusyTimeoutMs; EndRange returns only once the card has left
            // busy, ready for the next command.
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => true;

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Read";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
