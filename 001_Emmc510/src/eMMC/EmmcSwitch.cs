/*
 * Sends the two commands the eMMC operations share. CMD6 writes one eCSD byte, waits out the busy
 * period and checks the status. CMD8 reads the 512-byte eCSD into a caller's buffer. Both throw
 * ViperException carrying the DUT number, so a failing command ends the operation instead of
 * returning a status.
 */
using System;
using AlgoFoundation;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>CMD6 and CMD8 as the eMMC operations send them.</summary>
    internal static class EmmcSwitch
    {
        /// <summary>CMD6 access/index/value, busy wait, then CMD13 with the SWITCH_ERROR check.</summary>
        public static void Switch(ISdApi api, EmmcParameters parms, byte access, byte index, byte value, long timeoutMs, string what)
        {
            // Access fills bits 31:24, index 23:16 and value 15:8, and the low byte stays 0. For
            // example, access 3, index 34 and value 2 give 0x03220200.
            uint argument = ((uint)access << 24) | ((uint)index << 16) | ((uint)value << 8);
            api.SendCommand(EmmcCommand.Cmd6SwitchFunc, argument, SdResponseType.R1b);
            // A timeout of 0 falls back to BusyTimeoutMs, and a true result from the wait is
            // raised as Timeout.
            if (api.WaitForCardNotBusy(timeoutMs == 0 ? parms.BusyTimeoutMs : timeoutMs))
            {
                throw new ViperException(ErrorCodes.Timeout, $"DUT{parms.DutId}: CMD6 - {what} - Time out error.");
            }
            var status = api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdResponseType.R1);
            // CMD13 with the RCA reads the status after the busy period. If bit 0x80 of
            // ResponseData[0] is set, EmmcSwitchError is thrown even though the wait ended.
            if ((status.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.EmmcSwitchError, $"DUT{parms.DutId}: CMD6 - Switch error - {what}");
            }
        }

        /// <summary>CMD8 into the given buffer (one of the EmmcEcsdAndCo buffers).</summary>
        public static void ReadExtCsd(ISdApi api, EmmcParameters parms, byte[] buffer)
        {
            api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1);
            // Any Fail result from the read is reported as Timeout, whatever its cause.
            if (api.ReadDataEcsd(1, 512, buffer, parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.Timeout, $"DUT{parms.DutId}: CMD8 - Read eCSD - Time out error.");
            }
        }
    }
}
