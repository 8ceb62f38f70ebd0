/*
 * Runs the eMMC drivers that work without an operation queue through a JobRunner on a simulated
 * card. The tests check exit codes, log lines, eCSD bytes and read-back files. Some tests replace
 * the runner's card before the first run with an EmmcCardProfile saved as a SimEmmcCard at the
 * card path, so the driver meets a given part, size or register state. Runs in one test share that
 * card, so a later job sees what an earlier one wrote. The D10 test alone creates driver objects
 * directly and calls their use-case lookups without running a job.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Emmc510;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SdPhy;
using SdPhy.Simulation;
using Xunit;

namespace Tests
{
    /// <summary>The eMMC drivers without an operation queue, their own jobs D5-D8, D10 and their rules.</summary>
    public class EmmcDriverJobs
    {
        /// <summary>
        /// Builds a 16-byte CID from chip id bytes: the first goes into byte 15, and bytes 2 to 7
        /// go into bytes 12 down to 7. For example, Cid(0x45, 0, 0x44, ...) puts 0x45 at byte 15
        /// and 0x44 at byte 12, and every other CID byte stays zero. At least eight bytes must be
        /// passed, or indexing chipId fails.
        /// </summary>
        private static byte[] Cid(params byte[] chipId)
        {
            var cid = new byte[16];
            cid[15] = chipId[0];
            for (int i = 0; i < 6; i++)
                cid[12 - i] = chipId[2 + i];
            return cid;
        }

        /// <summary>
        /// Each driver is paired with the id check option name its settings use; the super algo has
        /// its own.
        /// </summary>
        [Theory]
        [InlineData("EmmcAlgo510For", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgo510Kin", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgo510SamTlc", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgo510SdcSmartPartition", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgo510SdcTlc", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgo510Tos", "EmmcAlgo500IdCheckOperationSmartPartition")]
        [InlineData("EmmcAlgoSuperAlgo", "EmmcSuperAlgoIdCheck")]
        public void E1_DriverProgramsVerifiesAndReadsBackItsPart(string driver, string idCheck)
        {
            using var jobs = new JobRunner();
            var user = jobs.Image("user.bin", 90000, 1);
            var boot = jobs.Image("boot.bin", 20000, 2);

            // One run writes a 90000-byte user image and a 20000-byte boot image with the id check
            // on; a read job then fetches both back at those lengths.
            var (code, output) = jobs.Run(driver, "program", "--card", jobs.Card, "--region", "0=" + user, "--region", "1=" + boot,
                "--set", idCheck + ".Enabled=true");
            var read = jobs.Run(driver, "read", "--card", jobs.Card, "--region", "0=" + jobs.File("u.bin") + ":90000",
                "--region", "1=" + jobs.File("b.bin") + ":20000");

            Assert.Equal(0, code);
            Assert.Contains("Run: Device Id Check", output);
            Assert.Contains("Verify: Boot Area Partition 1", output);
            Assert.Equal(0, read.Code);
            Assert.Equal(File.ReadAllBytes(user), File.ReadAllBytes(jobs.File("u.bin")));
            Assert.Equal(File.ReadAllBytes(boot), File.ReadAllBytes(jobs.File("b.bin")));
        }

        [Fact]
        public void E3_AByteAddressedDeviceIsErasedWholeBeforeProgramming()
        {
            using var jobs = new JobRunner();
            // Puts 20000 bytes of old data into boot area 1.
            Assert.Equal(0, jobs.Run("EmmcAlgo510Kin", "program", "--card", jobs.Card, "--region", "1=" + jobs.Image("old.bin", 20000, 1)).Code);

            // Erases and then writes only 1000 new bytes to the same region.
            var erase = jobs.Run("EmmcAlgo510Kin", "program", "--erase", "--card", jobs.Card, "--region", "1=" + jobs.Image("new.bin", 1000, 2));
            var read = jobs.Run("EmmcAlgo510Kin", "read", "--card", jobs.Card, "--region", "1=" + jobs.File("out.bin") + ":20000");

            Assert.Equal(0, erase.Code);
            Assert.Equal(0, read.Code);
            // Reading the old 20000-byte length must give the 1000 new bytes followed by 19000
            // zeros, so the erase cleared the old data beyond what the new image covers.
            Assert.Equal(File.ReadAllBytes(jobs.File("new.bin")).Concat(new byte[19000]), File.ReadAllBytes(jobs.File("out.bin")));
        }

        [Fact]
        public void D5_SmartPartitionResizesBootAndRpmbWithCmd62()
        {
            using var jobs = new JobRunner();
            const string config = "Emmc450Ecsd52_136_156_226SmartPartitionConfig";
            // A 6 MiB boot image; with BootSizeMultiple 64 the boot area is 64 * 128 KiB = 8 MiB
            // in eMMC size units, enough room for it.
            var boot = jobs.Image("boot.bin", 6 * 1024 * 1024);

            var (code, output) = jobs.Run("EmmcAlgo510SdcSmartPartition", "program", "--card", jobs.Card, "--region", "1=" + boot, "--ecsd", "program",
                "--set", config + ".Enabled=true", "--set", config + ".ModifyBootAreaSize=true", "--set", config + ".BootSizeMultiple=64",
                "--set", config + ".RpmbSizeMultiple=16", "--set", config + ".PartSettingCompleted=NotifyDevice0x1");

            Assert.Equal(0, code);
            // eCSD[226] and eCSD[168] take the boot and RPMB multiples given, 64 and 16.
            Assert.Equal(64, jobs.Ecsd[226]);
            Assert.Equal(16, jobs.Ecsd[168]);
            Assert.Equal(0, jobs.Run("EmmcAlgo510SdcSmartPartition", "read", "--card", jobs.Card, "--region", "1=" + jobs.File("out.bin") + $":{6 * 1024 * 1024}").Code);
            Assert.Equal(File.ReadAllBytes(boot), File.ReadAllBytes(jobs.File("out.bin")));
        }

        [Fact]
        public void D6_SmartSlcGuardFailsWhenTheDataMovesTheDeviceToTlc_AndThenRefusesTheDevice_ButReadsIt()
        {
            using var jobs = new JobRunner();
            // A profile with SmartSlc on; the assertions below rely on 40000 bytes keeping the
            // device out of TLC mode and 60000 bytes moving it into TLC mode.
            var profile = EmmcCardProfile.Create(Cid(0x45, 0, 0x44, 0x46, 0x34, 0x30, 0x33, 0x32), 61071360, 32, 32, 1170, 16, 1, 100, 8, 0, 0);
            profile.SmartSlc = true;
            new SimEmmcCard(jobs.Card, profile).Save();

            // The runs go in order on one card: a small image that passes, a large one that fails
            // the check after programming, the small one again, and a read at the large length.
            var small = jobs.Run("EmmcAlgo510SdcTlc", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("small.bin", 40000));
            var large = jobs.Run("EmmcAlgo510SdcTlc", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("large.bin", 60000));
            var next = jobs.Run("EmmcAlgo510SdcTlc", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("small.bin", 40000));
            var read = jobs.Run("EmmcAlgo510SdcTlc", "read", "--card", jobs.Card, "--region", "0=" + jobs.File("out.bin") + ":60000");

            Assert.Equal(0, small.Code);
            Assert.Equal(1, large.Code);
            Assert.Contains("FAIL: Run: SmartSLC vs TLC mode check - after programming", large.Output);
            Assert.Equal(1, next.Code);
            // Once the device is in TLC mode, the driver refuses it before writing, so the third
            // run logs no Program: line.
            Assert.Contains("device is in TLC mode", next.Output);
            Assert.DoesNotContain("Program:", next.Output);
            Assert.Equal(0, read.Code);
            // The read returns the large image, so the failed run wrote its data before the check
            // after programming failed.
            Assert.Equal(File.ReadAllBytes(jobs.File("large.bin")), File.ReadAllBytes(jobs.File("out.bin")));
        }

        [Fact]
        public void D6_E6_SdcTlcOverItsPreLoadLimitFailsValidation_AndNothingRuns_UnlessTheTlcCheckIsOff()
        {
            using var jobs = new JobRunner();

            // 60000 bytes round up to 118 pages of 512 bytes (60416 = 0xEC00), against a limit of
            // 100 pages; the 0xEA60 in the note is the 60000 bytes themselves.
            var (code, output) = jobs.Run("EmmcAlgo510SdcTlc", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("large.bin", 60000),
                "--set", "MaxPreLoadingDataSize=100");
            // Reuses large.bin from the first run; with TlcStatusCheck off, the same overrun is
            // only noted and programming goes ahead.
            var withoutCheck = jobs.Run("EmmcAlgo510SdcTlc", "program", "--card", jobs.Card, "--region", "0=" + jobs.File("large.bin"),
                "--set", "MaxPreLoadingDataSize=100", "--set", "TlcStatusCheck=false");

            Assert.Equal(1, code);
            Assert.Contains("Note: The data added in the 'User Data Area' (size from file(s): 0xEC00, optimized data size: 0xEA60) will exceed", output);
            Assert.Contains("FAIL: validation error(s), nothing run", output);
            Assert.DoesNotContain("Run:", output);
            Assert.Equal(0, withoutCheck.Code);
            Assert.Contains("will exceed", withoutCheck.Output);
            Assert.Contains("Program: User Data Area", withoutCheck.Output);
        }

        [Fact]
        public void D7_TosChecksTheVendorRegisters_SetsTheSecureRemovalType_AndReportsBoth()
        {
            using var jobs = new JobRunner();

            // A report job with the register check and a secure removal type; --ecsd program lets
            // the type reach the device.
            var (code, output) = jobs.Run("EmmcAlgo510Tos", "report", "--card", jobs.Card, "--ecsd", "program",
                "--set", "DoRegisterCheck=true",
                "--set", "EmmcAlgo500SecureRemovalType.Enabled=true", "--set", "EmmcAlgo500SecureRemovalType.SecureRemovalType=OverwriteThenErase");

            Assert.Equal(0, code);
            // eCSD[16] must read 0x1F once the secure removal type is set.
            Assert.Equal(0x1F, jobs.Ecsd[16]);
            // Exactly one log line may start with Report: because Single throws otherwise and the
            // test fails.
            var report = output.Split('\n').Single(l => l.StartsWith("Report: "));
            Assert.Contains("\"cmd\":5", report);
            Assert.Contains("\"content1\":\"CID(127-0):11-01-00-30-33-32-47-31-38", report);
            Assert.Contains("Reg(0x0000-0x1FF):", report);
        }

        [Fact]
        public void D7_TosRegisterCheckFailsOnAWrongRegisterPage()
        {
            using var jobs = new JobRunner();
            // Healthy vendor registers except one byte at 14 * 512 + 0x120 = 7456, which is offset
            // 0x120 of register page 14.
            var profile = EmmcCardProfile.Create(Cid(0x11, 0, 0x30, 0x33, 0x32, 0x47, 0x31, 0x38), 61071360, 255, 32, 1243, 16, 1, 61071360, 8, 0x1F, 0);
            profile.VendorRegisters = EmmcCardProfile.HealthyVendorRegisters();
            profile.VendorRegisters[14 * 512 + 0x120] = 0x01;
            new SimEmmcCard(jobs.Card, profile).Save();

            var (code, output) = jobs.Run("EmmcAlgo510Tos", "report", "--card", jobs.Card,
                "--set", "DoRegisterCheck=true");

            Assert.Equal(1, code);
            Assert.Contains("FAIL: Run: Check Controller Register", output);
        }

        [Fact]
        public void D8_SuperAlgoTakesTheVariantItFindsByIdAndRefusesAnUnknownPart()
        {
            using var jobs = new JobRunner();
            // The second variant has more sectors than the driver's own defaults, which the erase refuses
            // unless the id check has taken the variant's sizes over.
            var second = EmmcCardProfile.Create(Cid(0x45, 0x00, 0x44, 0x47, 0x34, 0x30, 0x30, 0x38), 0xE90E80, 32, 32, 0x1B5, 16, 1, 0xE90E80, 8, 0x1F, 0);
            new SimEmmcCard(jobs.Card, second).Save();
            // The local Args builds an erase-and-program run of a 5000-byte user image on the
            // current card, with extra options added at the end.
            string[] Args(params string[] more) => new[] { "EmmcAlgoSuperAlgo", "program", "--card", jobs.Card, "--erase",
                "--region", "0=" + jobs.Image("user.bin", 5000) }.Concat(more).ToArray();

            var withoutCheck = jobs.Run(Args());
            var withCheck = jobs.Run(Args("--set", "EmmcSuperAlgoIdCheck.Enabled=true"));
            // Deletes the card directory and saves in its place a part whose CID the super algo
            // does not know, for the last run.
            Directory.Delete(jobs.Card, true);
            new SimEmmcCard(jobs.Card, EmmcCardProfile.Create(Cid(0x11, 0, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77), 0xE90000, 32, 32, 437, 16, 1, 0xE90000, 8, 0x1F, 0)).Save();
            var unknown = jobs.Run(Args("--set", "EmmcSuperAlgoIdCheck.Enabled=true"));

            // The first two runs differ only in the id check option.
            Assert.Equal(1, withoutCheck.Code);
            Assert.Contains("is larger than device size", withoutCheck.Output);
            Assert.Equal(0, withCheck.Code);
            Assert.Equal(1, unknown.Code);
            Assert.Contains("FAIL: Run: Device Id Check", unknown.Output);
        }

        /// <summary>
        /// Each driver type must answer the same mechanism and template lookups.
        /// </summary>
        [Theory]
        [InlineData(typeof(EmmcAlgo510Tos))]
        [InlineData(typeof(EmmcAlgo510TorsafenSanDisk))]
        [InlineData(typeof(EmmcAlgoTorsafenMicron))]
        public void D10_UseCaseLookupsGiveTheMechanismsAndTemplates(System.Type type)
        {
            // The driver is created directly, given a SimSdApi built on null, and initialised
            // before any lookup.
            var driver = (Emmc500.EmmcAlgo500)System.Activator.CreateInstance(type);
            driver.SdApi = new SimSdApi(null);
            driver.Init();

            var useCases = (DataIO.Viper.DriverInterface.Driver.IDriverUseCaseDefinitions)driver;
            var mechanism = (IMechanism)useCases.GetUseCaseMechanism("CKM_ECDSA_SHA256");
            var template = (List<IObjectAttribute>)useCases.GetUseCaseObjectTemplate("ECDSA_PUBLIC_KEY_TEMPLATE");

            Assert.Equal((ulong)CKM.CKM_ECDSA_SHA256, mechanism.Type);
            // The EC parameters attribute of the public key template must hold exactly these
            // bytes.
            Assert.Equal(new byte[] { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 },
                template.Single(a => a.Type == (ulong)CKA.CKA_EC_PARAMS).GetValueAsByteArray());
            // Unknown names give null rather than an exception.
            Assert.Null(useCases.GetUseCaseMechanism("CKM_UNKNOWN"));
            Assert.Null(useCases.GetUseCaseObjectTemplate("UNKNOWN_TEMPLATE"));
        }

        [Theory]
        [InlineData("EmmcAlgo510Kin")]
        [InlineData("EmmcAlgo510Tos")]
        public void VersionOtherThan51IsRefused(string driver)
        {
            using var jobs = new JobRunner();

            // EmmcVersion=eMmc50 makes both drivers refuse with error 111.
            var (code, output) = jobs.Run(driver, "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 1000),
                "--set", "EmmcVersion=eMmc50");

            Assert.Equal(1, code);
            Assert.Contains("111: This Algo supports only version eMMC 5.10", output);
        }

        [Fact]
        public void E7_GenericBackgroundOperationsSettingSetsBit0Only_AndNeverClearsIt()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 1000);

            // The first run turns background operations on; the second asks to turn them off on
            // the same card.
            var set = jobs.Run("EmmcAlgo510For", "program", "--card", jobs.Card, "--region", "0=" + image, "--ecsd", "program",
                "--set", "EmmcEcsd163BkopsEnable.Enabled=true", "--set", "EmmcEcsd163BkopsEnable.BkopsEnable=BkopsEnableOn");
            var clear = jobs.Run("EmmcAlgo510For", "program", "--card", jobs.Card, "--region", "0=" + image, "--ecsd", "program",
                "--set", "EmmcEcsd163BkopsEnable.Enabled=true", "--set", "EmmcEcsd163BkopsEnable.BkopsEnable=BkopsEnableOff");

            Assert.Equal(0, set.Code);
            Assert.Equal(0x01, jobs.Ecsd[163]);
            // The off request fails because bit 0 of eCSD[163] is already set from the first run
            // and cannot be cleared.
            Assert.Equal(1, clear.Code);
            Assert.Contains("eCSD[163] BKOPS_EN (R/W) can not be cleared", clear.Output);
        }

        [Fact]
        public void ForeseePreLoadLimitCountsBytes()
        {
            using var jobs = new JobRunner();

            // 1025 bytes against a limit of 1024, and the run fails, so the limit counts bytes;
            // counted as pages, 1024 pages would let 1025 bytes (3 pages) through.
            var (code, output) = jobs.Run("EmmcAlgo510For", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 1025),
                "--set", "ForeseeMaxPreLoadingDataSize=1024");

            Assert.Equal(1, code);
            Assert.Contains("1000018: This device pre-burn data size limited to", output);
        }

        [Fact]
        public void E6_TosCountsTheBootImagesIntoThePreLoadSize()
        {
            using var jobs = new JobRunner();

            // The 1000-byte user image alone is 2 pages, far under the limit of 100; only the
            // added 70000-byte boot image pushes the count past 100, so the failure shows that
            // boot images are counted.
            var (code, output) = jobs.Run("EmmcAlgo510Tos", "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 1000),
                "--region", "1=" + jobs.Image("boot.bin", 70000), "--set", "MaxPreLoadingDataSize=100");

            Assert.Equal(1, code);
            Assert.Contains("User image of 138 pages optimized data size", output);
        }
    }
}
