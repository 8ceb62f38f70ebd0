/*
 * Exercises BasicSdDriver against simulated SD and eMMC cards in two ways. Some tests build the
 * driver and a SimSdCard in process, run its power-up and init operation lists directly, and check
 * the card state and the parameters the driver read back. The rest save a simulated card to
 * JobRunner's card file and run whole program, verify, read and erase jobs through jobs.Run,
 * checking the exit code, the output text and the bytes read back. Tests with several job runs
 * reuse the same card file, so what one run wrote is what the next run sees.
 */
using System.IO;
using System.Linq;
using Sd;
using SdPhy;
using SdPhy.Simulation;
using Xunit;

namespace Tests
{
    /// <summary>SD card jobs S1-S4 through BasicSdDriver.</summary>
    public class SdCardJobs
    {
        /// <summary>
        /// Builds an in-process driver wired to a fresh simulated card and brings it up in the
        /// order the driver needs: Init, then PowerUp, then each pre-region operation in list
        /// order. Only after that is the card expected to be in Tran state, ready for data.
        /// </summary>
        private static (BasicSdDriver Driver, SimSdCard Card) Initialised(bool sdHc, SdCardProfile profile)
        {
            var card = new SimSdCard(null, profile);
            var driver = new BasicSdDriver { SdHc = sdHc, SdApi = new SimSdApi(card) };
            driver.Init();
            driver.PowerUp.Run();
            driver.PreRegionOperations.ForEach(op => op.Run());
            return (driver, card);
        }

        [Fact]
        public void S1_Sd20CardIsInitialisedWithVoltageSwitchAndBusSpeedChange()
        {
            // The CID is the bytes 1 to 16, so the last CID byte the driver reads back must be 16.
            var (driver, card) = Initialised(true, new SdCardProfile { Cid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray() });

            Assert.Equal(CardState.Tran, card.State);
            Assert.True(card.LowVoltageSignalling);
            Assert.True(driver.Parameters.Sd20);
            Assert.True(driver.Parameters.SdHc);
            Assert.Equal(0xAAAA0000u, driver.Parameters.Rca);
            Assert.Equal(16, driver.Parameters.Cid[15]);
            Assert.Equal(0xC1, driver.Parameters.Ocr[3]);
        }

        [Fact]
        public void S1_StandardCapacityCardTakesTheSdInitWithMmcFallback()
        {
            var (driver, card) = Initialised(false, new SdCardProfile { HighCapacity = false });

            Assert.Equal(CardState.Tran, card.State);
            // With SdHc off, the pre-region list must hold exactly one operation, the SD init with
            // MMC fallback; Single throws if the list is empty or holds more.
            Assert.IsType<SdMmcInitOperation>(driver.PreRegionOperations.Single());
            Assert.True(driver.Parameters.IsSdCard);
            Assert.False(driver.Parameters.SdHc);
            // Unlike the SDHC path in the test above, a standard-capacity card ends without
            // low-voltage signalling.
            Assert.False(card.LowVoltageSignalling);
        }

        [Theory]
        [InlineData("sd1x", "CMD8 - card timed out")]
        [InlineData("busy", "ACMD41 - card timed out")]
        [InlineData("sdsc", "card isn't SDHC")]
        public void S1_CardThatCannotBeInitialisedIsRefused(string fault, string message)
        {
            // Each fault sets one profile flag: sd1x marks the card SD 1.x, busy keeps it never
            // ready, and sdsc clears high capacity. Only one holds per case, because fault has a
            // single value.
            using var jobs = new JobRunner();
            new SimSdCard(jobs.Card, new SdCardProfile
            {
                Sd1x = fault == "sd1x",
                NeverReady = fault == "busy",
                HighCapacity = fault != "sdsc",
            }).Save();

            // A 200 ms init timeout bounds the timed-out cases. The job must stop at init, so no
            // Program line may appear.
            var (code, output) = jobs.Run("BasicSdDriver", "program", "--card", jobs.Card,
                "--region", "0=" + jobs.Image("img.bin", 4096), "--set", "InitTimeoutMs=200");

            Assert.Equal(1, code);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Program:", output);
        }

        [Fact]
        public void S2_ImageIsProgrammedAndVerified_AndAChangedByteFailsTheVerify()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("img.bin", 200000);

            var program = jobs.Run("BasicSdDriver", "program", "--card", jobs.Card, "--region", "0=" + image);
            Assert.Equal(0, program.Code);
            Assert.Contains("Verify: User Data Area", program.Output);

            var changed = File.ReadAllBytes(image);
            // Flipping every bit of byte 70000 guarantees a difference there. With 512-byte pages,
            // 70000 = 136 × 512 + 368, which is the position the mismatch message must name.
            changed[70000] ^= 0xFF;
            File.WriteAllBytes(jobs.File("changed.bin"), changed);
            // A verify job on its own must fail without programming anything, so the card still
            // holds the original image.
            var verify = jobs.Run("BasicSdDriver", "verify", "--card", jobs.Card, "--region", "0=" + jobs.File("changed.bin"));

            Assert.Equal(1, verify.Code);
            Assert.DoesNotContain("Program:", verify.Output);
            Assert.Contains("Verify mismatch at page 136 byte 368", verify.Output);
        }

        /// <summary>An MMC device (IsSdCard=false, or found by the SD init's fallback) is erased by erase group,
        /// byte addressed up to 2 GB.</summary>
        [Theory]
        [InlineData("SdHc=true", "0x10000")]
        [InlineData("SdHc=false", "0x10000")]
        [InlineData("IsSdCard=false", "0x10000")]
        [InlineData("IsSdCard=false", "0x760000")]
        [InlineData("IsSdCard=false", "0x760000", "SdHc=false")]
        public void S2_EraseBeforeProgrammingLeavesTheCardBlankAfterTheNewImage(string device, string pages, string init = null)
        {
            using var jobs = new JobRunner();
            // Local helper that builds the argument list shared by all three jobs: the device
            // setting, the page count under test and a 300 ms init timeout, followed by any
            // job-specific arguments.
            string[] Job(string job, string setting, params string[] more) => new[] { "BasicSdDriver", job, "--card", jobs.Card,
                "--set", setting, "--set", "NumUserPages=" + pages, "--set", "InitTimeoutMs=300" }.Concat(more).ToArray();
            // First a 300000-byte image is programmed, so old data sits beyond where the shorter
            // new image ends.
            Assert.Equal(0, jobs.Run(Job("program", device, "--region", "0=" + jobs.Image("old.bin", 300000, 1))).Code);

            // The erase and read runs use the init override when one is given. In the last case
            // the image is programmed as an MMC device, then erased and read with SdHc=false, so
            // the SD init has to find the MMC device through its fallback.
            var erase = jobs.Run(Job("program", init ?? device, "--erase", "--region", "0=" + jobs.Image("new.bin", 20000, 2)));
            var read = jobs.Run(Job("read", init ?? device, "--region", "0=" + jobs.File("out.bin") + ":300000"));

            Assert.Equal(0, erase.Code);
            Assert.Contains("Run: Full Chip Erase", erase.Output);
            Assert.Equal(0, read.Code);
            // The read-back must be the 20000 new bytes followed by 280000 zero bytes: 20000 +
            // 280000 covers the whole 300000-byte read, so nothing of the old image may survive
            // the erase.
            Assert.Equal(File.ReadAllBytes(jobs.File("new.bin")).Concat(new byte[280000]), File.ReadAllBytes(jobs.File("out.bin")));
        }

        [Fact]
        public void S2_Sdr104RunsAfterTheVoltageSwitch()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("img.bin", 100000);

            // Speed200M selects the SDR104 mode that the test name ties to the voltage switch made
            // during init.
            var (code, output) = jobs.Run("BasicSdDriver", "program", "--card", jobs.Card, "--region", "0=" + image, "--set", "ClockSpeed=Speed200M");

            Assert.Equal(0, code);
            Assert.Contains("Verify: User Data Area", output);
        }

        [Fact]
        public void S3_ReadGivesBackWhatIsOnTheCard()
        {
            using var jobs = new JobRunner();
            // The odd length 150001 leaves a partial last page, so the read must return exactly
            // the requested byte count.
            var image = jobs.Image("img.bin", 150001);
            Assert.Equal(0, jobs.Run("BasicSdDriver", "program", "--card", jobs.Card, "--region", "0=" + image).Code);

            var read = jobs.Run("BasicSdDriver", "read", "--card", jobs.Card, "--region", "0=" + jobs.File("out.bin") + ":150001");

            Assert.Equal(0, read.Code);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(jobs.File("out.bin")));
        }

        [Fact]
        public void S4_PowerDownTurnsTheRailsOff_AndTheNextPowerUpStartsClean()
        {
            var (driver, card) = Initialised(true, new SdCardProfile());

            driver.PostRegionOperationsSet2.ForEach(op => op.Run());
            driver.PowerDown.Run();
            Assert.False(card.Powered);

            // A second PowerUp on the same driver and card must reset the card to Idle, clear the
            // RCA and return signalling to the default voltage, before the init list brings it to
            // Tran again.
            driver.PowerUp.Run();
            Assert.Equal(CardState.Idle, card.State);
            Assert.Equal(0u, card.Rca);
            Assert.False(card.LowVoltageSignalling);
            driver.PreRegionOperations.ForEach(op => op.Run());
            Assert.Equal(CardState.Tran, card.State);
        }

        /// <summary>With the OCR bit 31 workaround the ACMD41 polls run to the deadline; an MMC device that never
        /// answered them is taken to the MMC path (whose CMD1 loop the workaround keeps from ending).</summary>
        [Fact]
        public void S1_WithTheOcrBit31WorkaroundAnMmcDeviceWithoutAcmd41AnswerTakesTheMmcPath()
        {
            using var jobs = new JobRunner();
            // An eMMC simulation is saved as the card, so the SD driver meets a device that does
            // not answer as an SD card.
            new SimEmmcCard(jobs.Card, EmmcCardProfile.Create(new byte[16], 0x200000, 0, 0, 0, 1, 1, 0, 8, 0, 0)).Save();

            // FpgaBit31Issue turns the workaround on, and SdHc=false selects the SD init with MMC
            // fallback. The expected failure is a CMD1 timeout after the 300 ms limit, not an
            // ACMD41 timeout.
            var (code, output) = jobs.Run("BasicSdDriver", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("img.bin", 4096),
                "--set", "SdHc=false", "--set", "InitTimeoutMs=300", "--set", "SdMmcInitOperation.FpgaBit31Issue=true");

            Assert.Equal(1, code);
            Assert.Contains("FAIL: Run: Initialize: [error code 1] DUT0: CMD1 - InitCard - Time out error.", output);
        }

        [Theory]
        [InlineData("SdHc=false", "SdMmcInitOperation")]
        [InlineData("IsSdCard=false", "EmmcInitOperation")]
        public void S1_SdDriverInitialisesAnMmcDevice(string setting, string init)
        {
            using var jobs = new JobRunner();
            new SimEmmcCard(jobs.Card, EmmcCardProfile.Create(new byte[16], 0x200000, 0, 0, 0, 1, 1, 0, 8, 0, 0)).Save();
            var image = jobs.Image("img.bin", 70000);

            var (code, output) = jobs.Run("BasicSdDriver", "program", "--card", jobs.Card, "--region", "0=" + image,
                "--set", setting, "--set", "InitTimeoutMs=300");
            // A separate read job with the same setting initialises the device again and reads
            // back the 70000 bytes.
            Assert.Equal(0, jobs.Run("BasicSdDriver", "read", "--card", jobs.Card, "--region", "0=" + jobs.File("out.bin") + ":70000",
                "--set", setting, "--set", "InitTimeoutMs=300").Code);

            Assert.Equal(0, code);
            // IsSdCard=false selects the eMMC init, which logs a different run line from the SD
            // init with fallback.
            Assert.Contains(init == "EmmcInitOperation" ? "Run: Emmc Initialize" : "Run: Initialize", output);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(jobs.File("out.bin")));
        }
    }
}
