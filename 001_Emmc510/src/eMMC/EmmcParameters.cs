using System;
using System.Linq;
using Emmc500;
using Sd;
using SdPhy;
using ViperExceptions;
using AlgoFoundation;

namespace eMMC
{
    /// <summary>
    /// The parameters of an eMMC job, captured from the driver when Init runs and shared by its
    /// operations.
    /// </summary>
    [Serializable]
    public class EmmcParameters : SdParameters
    {
        #region Constructors

        /// <summary>Constructor</summary>
        public EmmcParameters()
        {
            IsSdCard = false;
            JobType = EcsdJobOperation.UnknownOrDoNothing;
            LoadType = LoadOperationFlag.OperationNotSet;
            EmmcVersion = eMMCVersionType.v510;
            EmmcMemoryType = EmmcNandMemoryType.NotSet;
            HighCapWriteProtGroupeSize = 1L;
            HighCapEraseUnitSize = 1L;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>How the eCSD settings are processed; hides the SD job type.</summary>
        public new EcsdJobOperation JobType { get; set; }
        public LoadOperationFlag LoadType { get; set; }
        /// <summary>The driver whose job this is.</summary>
        [field: NonSerialized]
        public EmmcAlgo500 BaseAlgoRef { get; set; }

        public long NumBoot1Pages { get; set; }
        public long NumBoot2Pages { get; set; }
        public byte BlankState { get; set; }
        /// <summary>A second accepted chip id.</summary>
        public byte[] ChipId2Nd { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public EmmcNandMemoryType EmmcMemoryType { get; set; }
        /// <summary>Default of WR_REL_SET, eCSD[167].</summary>
        public byte WriteReliabilitySettingDefaultValue { get; set; }
        /// <summary>Default of BKOPS_EN, eCSD[163].</summary>
        public byte BkOpsDefaultValue { get; set; }
        /// <summary>Driver strength, the upper nibble of HS_TIMING, eCSD[185].</summary>
        public byte InterfaceDriveStrength { get; set; }
        /// <summary>MAX_ENH_SIZE_MULT, eCSD[159:157].</summary>
        public long EnhUserDataAreaMaxSize { get; set; }
        /// <summary>HC_WP_GRP_SIZE, eCSD[221].</summary>
        public long HighCapWriteProtGroupeSize { get; set; }
        /// <summary>HC_ERASE_GRP_SIZE, eCSD[224].</summary>
        public long HighCapEraseUnitSize { get; set; }
        /// <summary>Pre-loading limit in pages; 0 = no limit.</summary>
        public long MaxPreLoadSize { get; set; }
        public bool FullEnhancedFromFactory { get; set; }
        /// <summary>PSA mode set up in this job: 0 none, 1 manual, 3 automatic.</summary>
        public long PsaModeFlags { get; set; }
        /// <summary>User area pages left after the partition configuration.</summary>
        public long UsableUserPartitionSize { get; set; }
        /// <summary>Firmware names (8 ASCII bytes each) of the device generations the erase knows.</summary>
        public byte[] Firmware { get; set; }
        /// <summary>Resets the PSA state with the vendor CMD56 sequence (Toshiba).</summary>
        public bool ResetPsaCmd56 { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>CMD35 with the first sector: its number on a sector addressed device, else its byte address.</summary>
        public void WriteCmd35StartEraseGroup(ISdApi api, uint startEraseGroup)
        {
            WriteCmd35StartEraseBlk(api, SdHc ? startEraseGroup : startEraseGroup * (uint)PageSize);
        }

        /// <summary>CMD36 with the last sector, addressed as CMD35's.</summary>
        public void WriteCmd36EndEraseGroup(ISdApi api, uint endEraseGroup)
        {
            WriteCmd36EndEraseBlk(api, SdHc ? endEraseGroup : endEraseGroup * (uint)PageSize);
        }

        /// <summary>CMD6 write byte SANITIZE_START, eCSD[165] = 1. The caller waits for busy.</summary>
        public void WriteCmd6Sanitize(ISdApi api)
        {
            var r = api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03A50100u, SdResponseType.R1b);
            if (r.Status != SdResponseStatus.Ok)
            {
                throw new ViperException(ErrorCodes.SdEraseError, $"DUT{DutId}: CMD6 - Sanitize - no response.");
            }
        }

        /// <summary>The bytes as hex pairs separated by '-', e.g. "00-00-63".</summary>
        public string ByteArrayToString(byte[] bytes)
        {
            return BitConverter.ToString(bytes);
        }

        /// <summary>Logs the text, then the buffer in hex, bytesPerLine bytes a line.</summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer, int bytesPerLine)
        {
            Logger.Info(startText);
            for (int i = 0; buffer != null && i < buffer.Length; i += bytesPerLine)
            {
                Logger.Info(string.Concat(buffer.Skip(i).Take(bytesPerLine).Select(b => $"{b:X2} ")));
            }
        }

        #endregion Public Methods
    }
}
