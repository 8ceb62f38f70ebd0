/*
 * Supplies default values for every setting of an EmmcParameters-derived parameter object, and
 * leaves three extra byte buffers null.
 */
using System;
using SdPhy;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using eMMC;

namespace eMMC510.Toshiba
{
    [Serializable]
    public class EmmcAlgo510TosParameter : EmmcParameters
    {
        /// <summary>
        /// The three buffers are never allocated here and stay null until other code assigns them.
        /// </summary>
        public byte[] ChipDataBuffer1 = null;
        public byte[] ChipDataBuffer15 = null;
        public byte[] ChipDataBuffer16 = null;

        public EmmcAlgo510TosParameter()
        {
            // Standard parameters initialization
            CommandResponseClocks = 0x40;
            ClockDelay = 0xFA;
            DataWidth = SdDataWidth.Width8Bit;
            SizeInPages = 0;
            // PageSize is the divisor the device ID check uses to turn the boot-size multiplier
            // into pages.
            PageSize = 512;
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdVoltage.Voltage1V8;
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
            DataMode = SdDataMode.Normal;
            ClockSpeed = SdClock.Sdr50;
            Simulate = false;
            IsHsType = false;
            // Standard parameters initialization
            ChipId = new byte[8] { 0xDE, 0xAD, 0xC0, 0xDE, 0xDE, 0xAD, 0xC0, 0xDE };
            // Zero boot page counts make the device ID check skip both boot-size comparisons.
            NumUserPages = 0;
            NumBoot1Pages = 0;
            NumBoot2Pages = 0;
            EraseTimeoutMs = 20000;
            BlankState = 0x00;

            DutId = 0xFF;
            // With UnknownOrDoNothing, the firmware-version check's Run does nothing. The refresh
            // operation acts only under a WriteScreen load, which this LoadType default is not.
            JobType = EcsdJobOperation.UnknownOrDoNothing;
            LoadType = LoadOperationFlag.OperationNotSet;
            EmmcVersion = eMMCVersionType.eMMCV51;
            // Zero enhanced-area and pre-load sizes make the device ID check skip those
            // comparisons.
            EnhUserDataAreaMaxSize = 0L;
            HighCapWriteProtGroupeSize = 1L;
            HighCapEraseUnitSize = 1L;
            MaxPreLoadSize = 0L;
            PsaModeFlags = 0L;
            EmmcMemoryType = EmmcNandMemoryType.NotSet;
            WriteReliabilitySettingDefaultValue = 0x00;
            UsableUserPartitionSize = 0L;

            InterfaceDriveStrength = 0x00;

            // Must be set to an EmmcAlgoSuperAlgo before the device ID check runs, since that
            // check casts it.
            BaseAlgoRef = null;
            ChipDataBuffer1 = null;
            ChipDataBuffer15 = null;
            ChipDataBuffer16 = null;
        }
    }
}
