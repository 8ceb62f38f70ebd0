/*
 * Runs the Torsafen eMMC drivers through provisioning, verify-only and load-from-master jobs, plus
 * the provisioning error paths. A softhsm2 token, created once for the test class and deleted
 * after its tests, holds the P-256 key the provisioning job signs the device certificate with. The
 * test keeps the same key in memory so it can check the signature itself. Provision builds the
 * shared argument list, and each error test appends one setting or range that breaks a single part
 * of it.
 */
using System;
using System.Diagnostics;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    /// <summary>A softhsm2 token of the test class with the EC P-256 key that signs the device certificates.</summary>
    public sealed class ProvisioningToken : IDisposable
    {
        /// <summary>
        /// Creates the token under a random 12-hex-character label, writes the new key to a
        /// temporary PEM file, imports it into the token as signer with id 01, then deletes the
        /// file. The key pair also stays in SigningKey so signatures can be checked.
        /// </summary>
        public ProvisioningToken()
        {
            Label = "prov-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var keyFile = Path.GetTempFileName();
            File.WriteAllText(keyFile, SigningKey.ExportPkcs8PrivateKeyPem());
            SoftHsm($"--init-token --free --label {Label} --pin {Pin} --so-pin 99999999");
            SoftHsm($"--import {keyFile} --token {Label} --label signer --id 01 --pin {Pin}");
            File.Delete(keyFile);
        }

        public const string Pin = "1234";
        public string Label { get; }
        public ECDsa SigningKey { get; }

        /// <summary>
        /// Runs softhsm2-util and fails the test on any nonzero exit code, putting the tool's
        /// standard error text in the assertion message.
        /// </summary>
        private static void SoftHsm(string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("softhsm2-util", arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, "softhsm2-util " + arguments + ": " + process.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            // Removes the token by its label once the class's tests are done.
            SoftHsm($"--delete-token --token {Label}");
        }
    }

    /// <summary>Secure provisioning (D9) with the Torsafen drivers, and its error paths.</summary>
    public class TorsafenJobs : IClassFixture<ProvisioningToken>
    {
        /// <summary>
        /// One token instance, shared by every test in the class through IClassFixture.
        /// </summary>
        private readonly ProvisioningToken _token;

        public TorsafenJobs(ProvisioningToken token)
        {
            _token = token;
        }

        /// <summary>
        /// Builds the provisioning arguments for a driver: a 4096-byte user image, SecurityBlock at
        /// offset 0 and PublicKeysBlob at offset 12288 of area 1, the token label, PIN and key
        /// label, the record file and a 3000-byte public-keys file. Extra arguments come last, so a
        /// test can add settings or ranges.
        /// </summary>
        private string[] Provision(JobRunner jobs, string driver, params string[] more)
        {
            // Writes three records, each a MAC address and a certificate id. D2 and D30 zero-pad,
            // so record 1 is 02:00:00:00:00:01;CERT- followed by 29 zeros and a 1.
            File.WriteAllLines(jobs.File("records.txt"), Enumerable.Range(1, 3).Select(i => $"02:00:00:00:00:{i:D2};CERT-{i:D30}"));
            return new[]
            {
                driver, "provision", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 4096),
                "--serial", "SecurityBlock=1@0:12288", "--serial", "PublicKeysBlob=1@12288:4096",
                "--set", "EmmcAlgoTorsafenData.TokenLabel=" + _token.Label, "--set", "EmmcAlgoTorsafenData.UserPin=" + ProvisioningToken.Pin,
                "--set", "EmmcAlgoTorsafenData.SigningKeyLabel=signer", "--set", "EmmcAlgoTorsafenData.RecordFile=" + jobs.File("records.txt"),
                "--set", "EmmcAlgoTorsafenData.ProvisionPubKeysBlob=true", "--set", "EmmcAlgoTorsafenData.PublicKeysBlobFile=" + jobs.Image("keys.bin", 3000),
            }.Concat(more).ToArray();
        }

        [Theory]
        [InlineData("EmmcAlgo510TorsafenSanDisk")]
        [InlineData("EmmcAlgoTorsafenMicron")]
        public void D9_TheDeviceGetsKeysAndACertificateSignedOnTheToken_AndTheReportNamesThem(string driver)
        {
            using var jobs = new JobRunner();

            var (code, output) = jobs.Run(Provision(jobs, driver));
            // Reads 16384 bytes from area 1, which covers both serial ranges (12288 + 4096).
            Assert.Equal(0, jobs.Run(driver, "read", "--card", jobs.Card, "--region", "1=" + jobs.File("boot.bin") + ":16384").Code);

            Assert.Equal(0, code);
            var block = File.ReadAllBytes(jobs.File("boot.bin"));
            // The certificate is expected to start at offset 4096 of the block. ReadEncodedValue
            // gives the full DER length of the value there, header included, so Take cuts out
            // exactly the certificate.
            AsnDecoder.ReadEncodedValue(block.AsSpan(4096), AsnEncodingRules.DER, out _, out _, out int length);
            var certificateBytes = block.Skip(4096).Take(length).ToArray();
            using var certificate = X509CertificateLoader.LoadCertificate(certificateBytes);
            Assert.Equal("CN=CERT-000000000000000000000000000001", certificate.Subject);
            // Splits the certificate's outer SEQUENCE into three parts: the signed TBSCertificate,
            // the signature algorithm (skipped) and the signature BIT STRING.
            var reader = new AsnReader(certificateBytes, AsnEncodingRules.DER).ReadSequence();
            var signed = reader.ReadEncodedValue().ToArray();
            reader.ReadSequence();
            var signature = reader.ReadBitString(out _);
            // The signature must verify with the in-memory copy of the token's key, as ECDSA over
            // SHA-256 in DER sequence form.
            Assert.True(_token.SigningKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            // The 3000-byte keys file must sit at offset 12288 of the block.
            Assert.Equal(File.ReadAllBytes(jobs.File("keys.bin")), block.Skip(12288).Take(3000));

            var report = output.Split('\n').Single(l => l.StartsWith("Report: "));
            // The report's UniqueId must equal the certificate serial number, written as hex byte
            // pairs separated by spaces.
            var cid = BitConverter.ToString(certificate.GetSerialNumber()).Replace('-', ' ');
            Assert.Contains($"\"UniqueId\":\"{cid}\"", report);
            Assert.Contains("\"EthernetMacAddress\":\"02:00:00:00:00:01\"", report);
            Assert.Contains("\"UniqueCertificateId\":\"CERT-000000000000000000000000000001\"", report);
            // The MD5 covers the whole 4096-byte PublicKeysBlob range, not only the 3000 bytes of
            // the keys file.
            Assert.Contains($"\"MD5PubKeyBlob\":\"{Convert.ToHexString(MD5.HashData(block.Skip(12288).Take(4096).ToArray()))}\"", report);
        }

        [Theory]
        [InlineData("EmmcAlgo510TorsafenSanDisk")]
        [InlineData("EmmcAlgoTorsafenMicron")]
        public void D1_E2_AVerifyOnlyJobWritesNothing(string driver)
        {
            using var jobs = new JobRunner();
            var image = jobs.Image("user.bin", 8192, 1);
            Assert.Equal(0, jobs.Run(driver, "program", "--card", jobs.Card, "--region", "0=" + image).Code);

            // Verifying against a different image must fail at the first byte and queue no write.
            // The final verify shows the card still holds the first image.
            var verify = jobs.Run(driver, "verify", "--card", jobs.Card, "--region", "0=" + jobs.Image("other.bin", 8192, 2));

            Assert.Equal(1, verify.Code);
            Assert.DoesNotContain("Write", verify.Output.Split('\n').Single(l => l.StartsWith("Queue: ")));
            Assert.Contains("FAIL: Verify: User Data Area: [error code 17] Page: 0 - Verify mismatch at page 0 byte 0", verify.Output);
            Assert.Equal(0, jobs.Run(driver, "verify", "--card", jobs.Card, "--region", "0=" + image).Code);
        }

        [Theory]
        [InlineData("EmmcAlgo510TorsafenSanDisk")]
        [InlineData("EmmcAlgoTorsafenMicron")]
        public void D1_E5_LoadFromMasterTakesTheDeviceSettingsOver(string driver)
        {
            using var jobs = new JobRunner();
            // Programs the device with WriteReliability 0x05 through the
            // EmmcEcsd167WriteRelSetting settings; the lfm job must then report that setting back
            // as 5.
            Assert.Equal(0, jobs.Run(driver, "program", "--card", jobs.Card, "--region", "0=" + jobs.Image("user.bin", 4096), "--ecsd", "program",
                "--set", "EmmcEcsd167WriteRelSetting.Enabled=true", "--set", "EmmcEcsd167WriteRelSetting.WriteReliability=0x05").Code);

            var (code, output) = jobs.Run(driver, "lfm", "--card", jobs.Card, "--region", "0=" + jobs.File("out.bin") + ":4096");

            Assert.Equal(0, code);
            Assert.Contains("LFM: EmmcEcsd167WriteRelSetting Enabled: WriteReliability=5", output);
        }

        [Theory]
        [InlineData("EmmcAlgoTorsafenData.TokenLabel=no-such-token", "token 'no-such-token' not found")]
        [InlineData("EmmcAlgoTorsafenData.UserPin=0000", "refused the login: CKR_PIN_INCORRECT")]
        public void D9_AMissingTokenOrAWrongPinIsRefused(string setting, string error)
        {
            using var jobs = new JobRunner();

            // Each case breaks only the token lookup or the login. The failure must surface as the
            // keys-and-certificate operation failing with code 22, before any programming.
            var (code, output) = jobs.Run(Provision(jobs, "EmmcAlgo510TorsafenSanDisk", "--set", setting));

            Assert.Equal(1, code);
            Assert.Contains("FAIL: Run: Torsafen Keys and Device Certificate: [error code 22] DUT0: kSTATUS_ERR_INVALID_PARAM (70): ", output);
            Assert.Contains(error, output);
            Assert.DoesNotContain("Program:", output);
        }

        [Fact]
        public void D9_ASerialRangeAtAWrongOffsetIsRefused()
        {
            using var jobs = new JobRunner();

            // The extra range moves SecurityBlock to offset 512. The job must refuse it before any
            // operation runs.
            var (code, output) = jobs.Run(Provision(jobs, "EmmcAlgoTorsafenMicron", "--serial", "SecurityBlock=1@512:12288"));

            Assert.Equal(1, code);
            Assert.Contains("Invalid offset (512) for SecurityBlock", output);
            Assert.DoesNotContain("Run:", output);
        }

        [Fact]
        public void D9_TheQueueThrowsWhenTheProvisioningOperationIsDisabled()
        {
            using var jobs = new JobRunner();

            // With the provisioning operation disabled, adding it to the queue fails, and the job
            // ends with code 1.
            var (code, output) = jobs.Run(Provision(jobs, "EmmcAlgo510TorsafenSanDisk", "--set", "EmmcAlgoTorsafenKeysAndCert.Enabled=false"));

            Assert.Equal(1, code);
            Assert.Contains("Failed adding EmmcAlgoTorsafenKeysAndCert operation in Queue.", output);
        }
    }
}
