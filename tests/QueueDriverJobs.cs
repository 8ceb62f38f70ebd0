/*
 * Runs the drivers that build an operation queue through a JobRunner on a simulated card. Each job
 * logs a single Queue: line listing the queued operations in order, and the tests check it
 * together with exit codes, eCSD bytes and read-back files. Program jobs queue writes and then
 * verifies, and read jobs queue one read over all regions. Optional steps such as erase, firmware
 * update and device settings add further entries. Runs in one test share a card, so a verify or a
 * second setup sees what an earlier run left.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The drivers with an operation queue (McxLt, MicronNoPreCheck, SamAuto): E1, D1-D4 and the queue rules.</summary>
    public class QueueDriverJobs
    {
        /// <summary>
        /// Constants so the driver names can appear in InlineData attributes.
        /// </summary>
        private const string Micron = "EmmcAlgo510MicronNoPreCheck";
        private const string Samsung = "EmmcAlgo510SamAuto";

        /// <summary>
        /// Picks the one log line starting with Queue: and throws if there is none or more than
        /// one.
        /// </summary>
        private static string QueueLine(string output) => output.Split('\n').Single(l => l.StartsWith("Queue: "));

        [Theory]
        [InlineData("EmmcAlgo510McxLt")]
        [InlineData(Micron)]
        [InlineData(Samsung)]
        public void E1_D1_TheProgramFlowProgramsThenVerifiesTheRegions_AndTheReadFlowReadsThemBack(string driver)
        {
            using var jobs = new JobRunner();
            var user = jobs.Image("user.bin", 50000, 1);
            var boot = jobs.Image("boot.bin", 10000, 2);

            var program = jobs.Run(driver, "program", "--card", jobs.Card, "--region", "0=" + user, "--region", "1=" + boot);
            var read = jobs.Run(driver, "read", "--card", jobs.Card, "--region", "0=" + jobs.File("u.bin") + ":50000", "--region", "1=" + jobs.File("b.bin") + ":10000");

            Assert.Equal(0, program.Code);
            // Writes come in the order region 1 then region 0, and every write precedes every
            // verify.
            Assert.Contains("Write[1], Write[0], Verify[1], Verify[0]", QueueLine(program.Output));
            Assert.Equal(0, read.Code);
            // A read is a single queue entry covering both regions.
            Assert.Contains("Read[0,1]", QueueLine(read.Output));
            Assert.Equal(File.ReadAllBytes(user), File.ReadAllBytes(jobs.File("u.bin")));
            Assert.Equal(File.ReadAllBytes(boot), File.ReadAllBytes(jobs.File("b.bin")));
        }

        [Fact]
        public void VerifyOnlyFlowWritesNothing()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 20000, 1);
            Assert.Equal(0, jobs.Run("EmmcAlgo510McxLt", "program", "--card", jobs.Card, "--region", "0=" + image).Code);

            // An image of the same length with a different third argument; it differs from the
            // programmed data at page 0 byte 0.
            var verify = jobs.Run("EmmcAlgo510McxLt", "verify", "--card", jobs.Card, "--region", "0=" + jobs.Image("other.bin", 20000, 2));

            Assert.Equal(1, verify.Code);
            Assert.DoesNotContain("Write", QueueLine(verify.Output));
            Assert.Contains("Verify mismatch at page 0 byte 0", verify.Output);
            // The original image still verifies afterwards, so the failed verify wrote nothing.
            Assert.Equal(0, jobs.Run("EmmcAlgo510McxLt", "verify", "--card", jobs.Card, "--region", "0=" + image).Code);
        }

        [Fact]
        public void EraseIsQueuedOnlyWithTheEraseJobBit()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 1000);

            var plain = jobs.Run(Samsung, "program", "--card", jobs.Card, "--region", "0=" + image);
            var erase = jobs.Run(Samsung, "program", "--card", jobs.Card, "--region", "0=" + image, "--erase");

            Assert.Equal(0, plain.Code);
            Assert.DoesNotContain("Erase", QueueLine(plain.Output));
            Assert.Equal(0, erase.Code);
            Assert.Contains("Erase", QueueLine(erase.Output));
            Assert.Contains("Run: Device Erase", erase.Output);
        }

        /// <summary>
        /// Region 7 is the firmware region, which cannot be read; the other case gives no region at
        /// all. Both must fail before any Run: step.
        /// </summary>
        [Theory]
        [InlineData(Micron, "7", "Please un-select the FW Region - it can not be read.")]
        [InlineData("EmmcAlgo510McxLt", null, "Construct Operation Queue has been called without a region enabled.")]
        public void ReadFlowRefusesTheFirmwareRegionAndAnEmptyRegionList(string driver, string region, string error)
        {
            using var jobs = new JobRunner();
            var args = new[] { driver, "read", "--card", jobs.Card }.ToList();
            if (region != null)
                args.AddRange(new[] { "--region", region + "=" + jobs.File("fw.bin") + ":512" });

            var (code, output) = jobs.Run(args.ToArray());

            Assert.Equal(1, code);
            Assert.Contains(error, output);
            Assert.DoesNotContain("Run:", output);
        }

        [Fact]
        public void D2_SamsungFirmwareUpdateThroughFfu_ThenTheVersionCheck()
        {
            using var jobs = new JobRunner();
            var firmware = File.ReadAllBytes(jobs.Image("fw.bin", 30000));
            new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }.CopyTo(firmware, 0);
            File.WriteAllBytes(jobs.File("fw.bin"), firmware);
            // Each run updates the firmware from region 7 as a Fw14nmAutoFile and then checks the
            // version against the expected one given.
            string[] Args(string expected) => new[] { Samsung, "program", "--card", jobs.Card, "--region", "7=" + jobs.File("fw.bin"),
                "--set", "FwUpdateFileType=Fw14nmAutoFile", "--set", "EmmcSamFwVersionCheck.Enabled=true",
                "--set", "EmmcSamFwVersionCheck.ExpectedFwVersion=" + expected };

            // The chip reports the version in reverse byte order: the bytes 1 to 8 at the image
            // start read as 08-07-06-05-04-03-02-01, so this run matches and the 00-...-63 run
            // does not.
            var update = jobs.Run(Args("08-07-06-05-04-03-02-01"));
            var other = jobs.Run(Args("00-00-00-00-00-00-00-63"));

            Assert.Equal(0, update.Code);
            Assert.Contains("Write[7], Run", QueueLine(update.Output));
            // eCSD bytes 254 to 261 hold the firmware's first eight bytes in file order.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, jobs.Ecsd.Skip(254).Take(8));
            Assert.Equal(1, other.Code);
            Assert.Contains("Different FW detected: Expected: 00-00-00-00-00-00-00-63 - From Chip: 08-07-06-05-04-03-02-01", other.Output);
        }

        [Fact]
        public void D2_MicronFirmwareUpdateTakesTheVersionFromTheImageHeader()
        {
            using var jobs = new JobRunner();
            // The four bytes of P123 go at offset 44 of the image, where the Micron flow takes the
            // version from.
            var firmware = File.ReadAllBytes(jobs.Image("fw.bin", 30000));
            "P123"u8.ToArray().CopyTo(firmware, 44);
            File.WriteAllBytes(jobs.File("fw.bin"), firmware);

            var (code, output) = jobs.Run(Micron, "program", "--card", jobs.Card, "--region", "7=" + jobs.File("fw.bin"));

            Assert.Equal(0, code);
            // Two Run steps are queued ahead of the firmware write.
            Assert.StartsWith("Queue: Run, Run, Write[7]", QueueLine(output));
            // eCSD 254 to 261 hold the four version bytes padded with four zeros.
            Assert.Equal("P123"u8.ToArray().Concat(new byte[4]), jobs.Ecsd.Skip(254).Take(8));
        }

        [Fact]
        public void D3_RefreshIsSetUpOnMicronAndSamsung_AndTheOneTimeSetupRefusesACardAlreadySet()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 1000);

            // The Micron refresh update writes 0x64 and 0xA1 into eCSD 72 and 73.
            var update = jobs.Run(Micron, "program", "--card", jobs.Card, "--region", "0=" + image, "--set", "EmmcAlgoMicronRefreshUpdate.Enabled=true");
            // The one-time refresh setup runs on the same card, which already holds the update's
            // values.
            var setup = jobs.Run(Micron, "program", "--card", jobs.Card, "--region", "0=" + image,
                "--set", "RefreshSupportEnabled=RefreshOtp", "--set", "EmmcAlgoMicronRefreshSetup.Enabled=true",
                "--set", "EmmcAlgoMicronRefreshSetup.RefreshConfig=RefreshEnabledNoRtc");
            // A second runner gives Samsung a fresh card, while the image path from the first
            // runner is reused.
            using var samsung = new JobRunner();
            var refresh = samsung.Run(Samsung, "program", "--card", samsung.Card, "--region", "0=" + image,
                "--set", "EmmcSamRefresh.Enabled=true", "--set", "EmmcSamRefresh.RefreshValue=2");

            Assert.Equal(0, update.Code);
            Assert.Equal(new byte[] { 0x64, 0xA1 }, jobs.Ecsd.Skip(72).Take(2));
            Assert.Equal(1, setup.Code);
            Assert.Contains("eCSD[71-73] Refresh Setup already contains values - from eMMC 0x00, 0x64, 0xA1", setup.Output);
            Assert.Equal(0, refresh.Code);
            // Only the low two bits of eCSD[126] are compared; they take the refresh value 2.
            Assert.Equal(2, samsung.Ecsd[126] & 0x03);
        }

        [Fact]
        public void D4_MicronExceptionEventsHybridPsaMultiplePsaEraseAndStatusReport()
        {
            using var jobs = new JobRunner();

            var program = jobs.Run(Micron, "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 20480), "--erase",
                "--set", "MultiplePsaMode=true", "--set", "FirmwareIdBytes=4F-4C-44-46-57-30-30-31",
                "--set", "EmmcAlgoMicronExceptionEventBitSuppression.Enabled=true",
                "--set", "EmmcAlgoMicronExceptionEventBitSuppression.ExceptionEventBitSuppressionConfig=Enabled",
                "--set", "EmmcAlgo510MicronPsaOperation.Enabled=true", "--set", "EmmcAlgo510MicronPsaOperation.PsaEnablementFlag=PsaEnableOn");
            // A status report with the SSR read enabled, on the card the program run left.
            var report = jobs.Run(Micron, "report", "--card", jobs.Card, "--set", "EmmcAlgo500ReadSsr.Enabled=true");

            Assert.Equal(0, program.Code);
            var ecsd = jobs.Ecsd;
            Assert.Equal(1, ecsd[123]);
            // Only bit 0 of eCSD[124] is checked for the exception event suppression.
            Assert.Equal(1, ecsd[124] & 0x01);
            Assert.Equal(0x53, ecsd[17]);
            // eCSD[22] comes from the 20480-byte image: 20480 / 512 = 40 pages.
            Assert.Equal(40, ecsd[22]);
            Assert.Equal(2, ecsd[133]);
            Assert.Equal(0, report.Code);
            Assert.Contains("\"content3\":\"SSR(0-511):53-53-52-01-28-00-00-00-02-00-00-00-03-00-00-00", report.Output);
        }

        [Fact]
        public void E7_McxLtSetsUpTheAutomaticPsa()
        {
            using var jobs = new JobRunner();
            const string psa = "EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly";

            var (code, output) = jobs.Run("EmmcAlgo510McxLt", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 51200),
                "--ecsd", "program", "--set", psa + ".Enabled=true", "--set", psa + ".PsaEnablementFlag=PsaEnableOn",
                "--set", psa + ".PsaModeFlag=PsaModeAutomatic");

            Assert.Equal(0, code);
            // eCSD[133] reads 3 for the automatic mode.
            Assert.Equal(3, jobs.Ecsd[133]);
        }

        [Fact]
        public void D3_D4_TheVerifyRoleComparesTheRefreshAndExceptionEventSettingsWithTheDevice()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 1000);
            string[] suppression = { "--set", "EmmcAlgoMicronExceptionEventBitSuppression.Enabled=true" };
            string[] refresh = { "--set", "RefreshSupportEnabled=RefreshOtp", "--set", "EmmcAlgoMicronRefreshSetup.Enabled=true",
                "--set", "EmmcAlgoMicronRefreshSetup.RefreshConfig=RefreshEnabledNoRtc" };
            string[] verify = { Micron, "verify", "--card", jobs.Card, "--region", "0=" + image, "--ecsd", "verify" };

            // Programs with the refresh setup and the exception event suppression set to Enabled;
            // the verify runs after it compare against this device state.
            var program = jobs.Run([Micron, "program", "--card", jobs.Card, "--region", "0=" + image, "--ecsd", "program", .. refresh,
                .. suppression, "--set", "EmmcAlgoMicronExceptionEventBitSuppression.ExceptionEventBitSuppressionConfig=Enabled"]);
            // The same refresh settings verify without a difference.
            var same = jobs.Run([.. verify, .. refresh]);
            // The refresh update setting expects 0x64 in eCSD[72], but the setup wrote 0x34, so
            // the verify reports that byte.
            var otherDelay = jobs.Run([.. verify, "--set", "EmmcAlgoMicronRefreshUpdate.Enabled=true"]);
            // The suppression option on its own expects Disabled, while the device holds 1 from
            // the program run.
            var otherSuppression = jobs.Run([.. verify, .. suppression]);

            Assert.Equal(0, program.Code);
            Assert.Equal(0, same.Code);
            Assert.Contains("eCSD[72] Delay 1 (R/W) Expected: 0x64 - from eMMC 0x34", otherDelay.Output);
            Assert.Contains("eCSD[124] Exception Event Bit Suppression (R/W/E) Expected: Disabled - from eMMC 1", otherSuppression.Output);
        }

        [Fact]
        public void E7_MicronEnlargesTheBootAreasThroughEcsd127To125()
        {
            using var jobs = new JobRunner();
            // 32 MB, above the device's 31.5 MB boot areas.
            var image = jobs.Image("boot.bin", 32 << 20);
            // Options shared by the program and read runs: a boot size multiple of 0x100 with the
            // partition setting completed.
            string[] partition = { "--card", jobs.Card, "--set", "EmmcAlgoNornetraPartitionBootConfigSkipPreCheck.Enabled=true",
                "--set", "EmmcAlgoNornetraPartitionBootConfigSkipPreCheck.ModifyBootAreaSize=true",
                "--set", "EmmcAlgoNornetraPartitionBootConfigSkipPreCheck.BootSizeMultiple=0x100",
                "--set", "EmmcAlgoNornetraPartitionBootConfigSkipPreCheck.PartSettingCompleted=NotifyDevice0x1" };

            var program = jobs.Run([Micron, "program", "--region", "1=" + image, "--ecsd", "program", .. partition]);
            // The read asks for the full 32 << 20 = 33554432 bytes and gets the same partition
            // options as the program run.
            var read = jobs.Run([Micron, "read", "--region", "1=" + jobs.File("out.bin") + ":" + (32 << 20), .. partition]);

            Assert.Equal(0, program.Code);
            // eCSD 125 to 127 read 00 01 00, which is the multiple 0x100 stored low byte first
            // from eCSD[125].
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00 }, jobs.Ecsd.Skip(125).Take(3));
            Assert.Equal(0, read.Code);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(jobs.File("out.bin")));
        }
    }
}
