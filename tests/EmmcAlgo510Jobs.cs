/*
 * Runs the EmmcAlgo510 driver through a JobRunner against a simulated card, one job per command
 * line. Each test checks the exit code, the printed log, and either the card's eCSD bytes or the
 * files read back. Args puts the driver name, the job and the runner's card path ahead of the
 * extra options, so every run in a test works on the same card and sees what earlier runs left
 * there. Exit code 0 means success and 1 means a failure or refusal. The log prefixes matched
 * (Verify:, Run:, Program:, FAIL:, LFM:) show which steps ran and in what order.
 */
using System.IO;
using System.Linq;
using SdPhy.Simulation;
using Xunit;

namespace Tests
{
    /// <summary>eMMC jobs E1-E7 through EmmcAlgo510, and the rules they rest on.</summary>
    public class EmmcAlgo510Jobs
    {
        /// <summary>
        /// Driver name passed as the first argument of every run in this class.
        /// </summary>
        private const string Driver = "EmmcAlgo510";

        /// <summary>
        /// Option pairs that turn on the general-purpose partition setup with sizes 1, 1, 1 and 2
        /// for the four partitions and then mark the partition setting as completed. E1 checks the
        /// completed flag and the size 2 of the fourth partition in the eCSD afterwards.
        /// </summary>
        private static readonly string[] FourGpPartitions =
        {
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.Enabled=true",
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartition1Size=1",
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartition2Size=1",
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartition3Size=1",
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartition4Size=2",
            "--set", "Emmc450Ecsd52_136_156PartitionConfig.PartSettingCompleted=NotifyDevice0x1",
        };

        /// <summary>--region arguments with an image for each of the seven regions.</summary>
        private static string[] AllRegions(JobRunner jobs)
        {
            // Region i gets an image of 70000 + i*1000 bytes with i as the third argument, so
            // region 0 has 70000 bytes and region 6 has 76000, and each region's content differs
            // from the others on read-back.
            return Enumerable.Range(0, 7)
                .SelectMany(i => new[] { "--region", $"{i}=" + jobs.Image($"r{i}.bin", 70000 + i * 1000, i) })
                .ToArray();
        }

        /// <summary>
        /// The card path comes from the runner, so all runs of one test share one simulated card.
        /// </summary>
        private static string[] Args(JobRunner jobs, string job, params string[] more)
        {
            return new[] { Driver, job, "--card", jobs.Card }.Concat(more).ToArray();
        }

        [Fact]
        public void E1_E4_EveryRegionIsProgrammedAndVerified_AfterThePartitionSetup_AndReadBack()
        {
            using var jobs = new JobRunner();

            // One program run writes all seven regions, sets up the four partitions and programs
            // the eCSD; the partition options and --ecsd program go in the same run as the images.
            var (code, output) = jobs.Run(Args(jobs, "program", AllRegions(jobs).Concat(FourGpPartitions).Concat(new[] { "--ecsd", "program" }).ToArray()));
            // Each region is read back at its original length, 70000 + i*1000 bytes, so the output
            // files can be compared whole with the images.
            var read = Enumerable.Range(0, 7).SelectMany(i => new[] { "--region", $"{i}=" + jobs.File($"out{i}.bin") + $":{70000 + i * 1000}" });

            Assert.Equal(0, code);
            foreach (var region in new[] { "User Data Area", "Boot Area Partition 1", "Boot Area Partition 2",
                         "General User Partition 1", "General User Partition 4" })
                Assert.Contains("Verify: " + region, output);
            // eCSD[155] reads 1 after NotifyDevice0x1, and eCSD[152] holds the size 2 given for
            // the fourth partition, so the partition setup reached the device.
            Assert.Equal(1, jobs.Ecsd[155]);
            Assert.Equal(2, jobs.Ecsd[152]);
            Assert.Equal(0, jobs.Run(Args(jobs, "read", read.ToArray())).Code);
            for (int i = 0; i < 7; i++)
                Assert.Equal(File.ReadAllBytes(jobs.File($"r{i}.bin")), File.ReadAllBytes(jobs.File($"out{i}.bin")));
        }

        [Fact]
        public void E2_VerifyPassesOnTheSameImages_AndNamesRegionAndPageOfADifferentByte()
        {
            using var jobs = new JobRunner();
            // A 40000-byte image for region 2, which the log names Boot Area Partition 2.
            var image = jobs.Image("boot2.bin", 40000);
            Assert.Equal(0, jobs.Run(Args(jobs, "program", "--region", "2=" + image)).Code);

            // Verifying against the unchanged file passes first, so the later failure comes only
            // from the changed byte.
            Assert.Equal(0, jobs.Run(Args(jobs, "verify", "--region", "2=" + image)).Code);
            var changed = File.ReadAllBytes(image);
            // Flipping the low bit of byte 20000 gives one differing byte; with 512-byte pages
            // that is page 39 (39*512 = 19968) at byte 32 (20000 - 19968).
            changed[20000] ^= 0x01;
            File.WriteAllBytes(jobs.File("changed.bin"), changed);
            var (code, output) = jobs.Run(Args(jobs, "verify", "--region", "2=" + jobs.File("changed.bin")));

            Assert.Equal(1, code);
            Assert.Contains("FAIL: Verify: Boot Area Partition 2", output);
            // Page and byte count from zero, as the trace of byte 20000 shows.
            Assert.Contains("mismatch at page 39 byte 32", output);
        }

        [Fact]
        public void E3_EraseRunsBeforeProgramming_AndLeavesBlankWhereTheNewImageHasNoData()
        {
            using var jobs = new JobRunner();
            // The first run puts old data into the user area (90000 bytes) and boot area 1 (5000
            // bytes).
            Assert.Equal(0, jobs.Run(Args(jobs, "program", "--region", "0=" + jobs.Image("old.bin", 90000, 1),
                "--region", "1=" + jobs.Image("oldboot.bin", 5000, 2))).Code);

            // The second run has --erase and only a 30000-byte user image; region 1 gets nothing
            // new.
            var program = jobs.Run(Args(jobs, "program", "--erase", "--region", "0=" + jobs.Image("new.bin", 30000, 3)));
            Assert.Equal(0, program.Code);
            // Compares log positions, so the erase line must come earlier than the first user-area
            // program line.
            Assert.True(program.Output.IndexOf("Run: Device Erase") < program.Output.IndexOf("Program: User Data Area"));

            // Reads back the old lengths, 90000 and 5000 bytes, to see what the erase left beyond
            // the new data.
            Assert.Equal(0, jobs.Run(Args(jobs, "read", "--region", "0=" + jobs.File("user.bin") + ":90000",
                "--region", "1=" + jobs.File("boot.bin") + ":5000")).Code);
            var user = File.ReadAllBytes(jobs.File("user.bin"));
            Assert.Equal(File.ReadAllBytes(jobs.File("new.bin")), user.Take(30000));
            // Bytes 30000 to 89999 of the user area and all of boot area 1 must read as zero, so
            // the erase covered regions the new job never wrote.
            Assert.All(user.Skip(30000), b => Assert.Equal(0, b));
            Assert.All(File.ReadAllBytes(jobs.File("boot.bin")), b => Assert.Equal(0, b));
        }

        [Fact]
        public void E5_LoadFromMasterTakesTheDeviceSettingsIntoTheOperations()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 10000);
            // Stores reset pin and background operation settings on the card together with a
            // 10000-byte user image, so the later load from master has device settings to take
            // over.
            Assert.Equal(0, jobs.Run(Args(jobs, "program", "--region", "0=" + image, "--ecsd", "program",
                "--set", "EmmcEcsd162ResetPinConfig.Enabled=true", "--set", "EmmcEcsd162ResetPinConfig.ResetPinFunction=PermanentlyEnabled",
                "--set", "Emmc510Ecsd163BkopsEnable.Enabled=true", "--set", "Emmc510Ecsd163BkopsEnable.BkopsAutoEn=BkopsAutoEnableOn")).Code);

            // The lfm job reads the user area into master.bin and logs each device setting it
            // takes over on an LFM line.
            var (code, output) = jobs.Run(Args(jobs, "lfm", "--region", "0=" + jobs.File("master.bin") + ":10000"));

            Assert.Equal(0, code);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(jobs.File("master.bin")));
            Assert.Contains("LFM: EmmcEcsd162ResetPinConfig Enabled: ResetPinFunction=PermanentlyEnabled", output);
            Assert.Contains("BkopsAutoEn=BkopsAutoEnableOn", output);
            // The firmware configuration line appears although the program run set nothing for it,
            // so LFM reports what it finds on the device and not only the settings that were
            // given.
            Assert.Contains("LFM: EmmcEcsd169FwConfig Enabled: UpdateDisable=FwUpdateEnabled", output);
        }

        /// <summary>
        /// Each case must fail in validation: a 5 MiB image too large for boot area 1; 100000 bytes
        /// (196 pages of 512) against a pre-load limit of 100 pages; and write reliability 0xFF,
        /// which sets bits 5 to 7 where only bits 0 to 4 are allowed.
        /// </summary>
        [Theory]
        [InlineData("1", 5 * 1024 * 1024, null, "does not fit into region 'Boot Area Partition 1'")]
        [InlineData("0", 100000, "MaxPreLoadingDataSize=100", "exceeds the max. pre-load data size of 100 pages")]
        [InlineData("0", 1000, "EmmcEcsd167WriteRelSetting.WriteReliability=0xFF", "eCSD[167] - only bits 0-4 can be set")]
        public void E6_ABadInputIsRefusedByValidate_AndNothingRuns(string region, int bytes, string setting, string error)
        {
            using var jobs = new JobRunner();
            var args = Args(jobs, "program", "--region", $"{region}=" + jobs.Image("img.bin", bytes)).ToList();
            // The setting is null for the size-only case, so no --set pair is added.
            if (setting != null)
                args.AddRange(new[] { "--set", setting });

            var (code, output) = jobs.Run(args.ToArray());

            Assert.Equal(1, code);
            Assert.Contains(error, output);
            // No Run: line in the log shows that validation stopped the job before any device
            // step.
            Assert.Contains("validation error(s), nothing run", output);
            Assert.DoesNotContain("Run:", output);
        }

        [Fact]
        public void E7_SettingsReachTheDevice_AndTheVerifyRoleReportsOneThatDiffers()
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 10000);
            // The same settings serve the program run and the first verify run, so that verify
            // compares exactly what was written.
            string[] settings =
            {
                "--set", "EmmcEcsd162ResetPinConfig.Enabled=true", "--set", "EmmcEcsd162ResetPinConfig.ResetPinFunction=PermanentlyDisabled",
                "--set", "Emmc510Ecsd163BkopsEnable.Enabled=true", "--set", "Emmc510Ecsd163BkopsEnable.BkopsManualEn=BkopsEnableOn",
                "--set", "EmmcEcsd167WriteRelSetting.Enabled=true", "--set", "EmmcEcsd167WriteRelSetting.WriteReliability=0x03",
                "--set", "EmmcEcsd169FwConfig.Enabled=true", "--set", "EmmcEcsd169FwConfig.UpdateDisable=FwUpdateDisabled",
                "--set", "EmmcEcsd177_178_179BootConfig.Enabled=true", "--set", "EmmcEcsd177_178_179BootConfig.BootBusConditions=0x02",
                "--set", "EmmcEcsd177_178_179BootConfig.BootAck=true", "--set", "EmmcEcsd177_178_179BootConfig.BootPartitionEnable=Boot2",
                "--set", "EmmcEcsd177_178_179BootConfig.BootConfigProt=0x01",
                "--set", "EmmcEcsd173174WpConfig.Enabled=true", "--set", "EmmcEcsd173174WpConfig.PermanentWriteProtect=true",
            };

            Assert.Equal(0, jobs.Run(Args(jobs, "program", new[] { "--region", "0=" + image, "--ecsd", "program" }.Concat(settings).ToArray())).Code);
            var ecsd = jobs.Ecsd;
            // Expected bytes are listed in the order of eCSD 162, 163, 167, 169, 177, 178 and 179.
            // The 0x50 for 179 is boot acknowledge (0x40) plus Boot2 in the boot partition enable
            // field at bits 3 to 5 (2 << 3 = 0x10).
            Assert.Equal(new byte[] { 2, 1, 3, 1, 2, 1, 0x50 }, new[] { ecsd[162], ecsd[163], ecsd[167], ecsd[169], ecsd[177], ecsd[178], ecsd[179] });
            // eCSD[174] must read 0x0A once permanent write protection has been requested.
            Assert.Equal(0x0A, ecsd[174]);

            Assert.Equal(0, jobs.Run(Args(jobs, "verify", new[] { "--region", "0=" + image, "--ecsd", "verify" }.Concat(settings).ToArray())).Code);
            // Asks for write reliability 0x1F, which passes validation because it uses only bits 0
            // to 4. It differs from the 0x03 on the device, so only the verify role fails.
            var (code, output) = jobs.Run(Args(jobs, "verify", "--region", "0=" + image, "--ecsd", "verify",
                "--set", "EmmcEcsd167WriteRelSetting.Enabled=true", "--set", "EmmcEcsd167WriteRelSetting.WriteReliability=0x1F"));
            Assert.Equal(1, code);
            Assert.Contains("eCSD[167] Expected: 0x1F - from eMMC 0x03", output);
        }

        [Theory]
        [InlineData("PsaManualOnly=true", "EmmcAlgo500ProductStateAwarenessOperationManualOnly", "PsaModeManual", 0x02)]
        [InlineData("PsaAutoOnly=true", "EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly", "PsaModeAutomatic", 0x03)]
        public void E7_ProductStateAwarenessIsSetUpBeforeAndCompletedAfterTheData(string mode, string operation, string psaMode, int state)
        {
            using var jobs = new JobRunner();

            // The 51200-byte user image is exactly 100 pages of 512 bytes, which eCSD[22] is
            // checked against below.
            var (code, output) = jobs.Run(Args(jobs, "program", "--region", "0=" + jobs.Image("user.bin", 51200), "--ecsd", "program",
                "--set", "PsaManualOnly=false", "--set", mode, "--set", operation + ".Enabled=true",
                "--set", operation + ".PsaEnablementFlag=PsaEnableOn", "--set", operation + ".PsaModeFlag=" + psaMode));

            Assert.Equal(0, code);
            var ecsd = jobs.Ecsd;
            // eCSD[133] takes the state of the case: 2 for manual and 3 for automatic.
            Assert.Equal(state, ecsd[133]);
            // eCSD[22] holds the amount of data loaded: 51200 / 512 = 100 pages.
            Assert.Equal(100, ecsd[22]);
            Assert.Equal(state == 2 ? 0x13 : 0x33, ecsd[17]);
        }

        [Fact]
        public void IdCheckRefusesAnotherPart()
        {
            using var jobs = new JobRunner();
            // Replaces the runner's card with a profile built on a zeroed 16-byte CID whose byte
            // 15 is then set to 0x45, a part the id check refuses.
            var other = EmmcCardProfile.Create(new byte[16], 30785536, 32, 32, 626, 16, 1, 30212096, 8, 0x1F, 0);
            other.Cid[15] = 0x45;
            new SimEmmcCard(jobs.Card, other).Save();

            var (code, output) = jobs.Run(Args(jobs, "program", "--region", "0=" + jobs.Image("user.bin", 1000),
                "--set", "EmmcAlgo500IdCheckOperation.Enabled=true"));

            Assert.Equal(1, code);
            Assert.Contains("FAIL: Run: Device Id Check", output);
            // No Program: line shows that the failed id check stopped the job before any data was
            // written.
            Assert.DoesNotContain("Program:", output);
        }
    }
}
