using System;
using System.Xml.Serialization;
using Emmc500;

namespace eMMC510.Torsafen
{
    /// <summary>
    /// Secure provisioning data of one job. The settings travel with the job: the PKCS#11 module, token
    /// and PIN, the token's signing key, the record file with each device's MAC address and
    /// certificate id, and the public keys blob file. The blocks are made per device by
    /// EmmcAlgoTorsafenKeysAndCert and handed to the host through GetSerialData.
    /// SecurityBlock layout (12288 bytes): [0..15] CID, [256..290] certificate id (35 ASCII),
    /// [512..528] MAC address (17 ASCII), [1024..1055] device private key (P-256 scalar),
    /// [1088..1152] device public key (uncompressed point), [4096..] device certificate (DER).
    /// </summary>
    [Serializable]
    public class EmmcAlgoTorsafenData
    {
        public const int SecurityBlockSize = 12288;
        public const int CidOffset = 0;
        public const int CertificateIdOffset = 256;
        public const int CertificateIdLength = 35;
        public const int MacAddressOffset = 512;
        public const int MacAddressLength = 17;
        public const int PrivateKeyOffset = 1024;
        public const int PublicKeyOffset = 1088;
        public const int DeviceCertificateOffset = 4096;
        public const int PublicKeysBlobUnit = 4096;

        public EmmcAlgoTorsafenData()
        {
            Pkcs11Library = "/usr/lib/softhsm/libsofthsm2.so";
            IssuerName = "CN=Device Provisioning CA";
            ProvisionDevCert = true;
            SecurityBlock = new byte[SecurityBlockSize];
            PublicKeysBlob = new byte[0];
            PublicKeysBlobChecksum = string.Empty;
        }

        #region Job settings

        /// <summary>Path of the PKCS#11 module.</summary>
        public string Pkcs11Library { get; set; }
        public string TokenLabel { get; set; }
        public string UserPin { get; set; }
        /// <summary>CKA_LABEL of the token's EC P-256 key that signs the device certificates.</summary>
        public string SigningKeyLabel { get; set; }
        /// <summary>Issuer of the device certificates: the subject of the signing key's certificate.</summary>
        public string IssuerName { get; set; }
        /// <summary>Text file, a record a line: "MAC;certificate id"; a used record gets ";CID" appended.</summary>
        public string RecordFile { get; set; }
        /// <summary>The public keys blob that every device gets (padded to 4096-byte units).</summary>
        public string PublicKeysBlobFile { get; set; }
        public bool ProvisionDevCert { get; set; }
        public bool ProvisionPubKeysBlob { get; set; }

        #endregion

        #region Per device

        [XmlIgnore]
        public byte[] SecurityBlock { get; set; }
        [XmlIgnore]
        public byte[] PublicKeysBlob { get; set; }
        /// <summary>MD5 of PublicKeysBlob as hex bytes separated by spaces.</summary>
        [XmlIgnore]
        public string PublicKeysBlobChecksum { get; set; }
        [XmlIgnore]
        public int DeviceCertificateLen { get; set; }

        #endregion

        /// <summary>Clears the blocks of the last device; the driver calls it in its Init.</summary>
        public void Init(EmmcAlgo500 algo)
        {
            SecurityBlock = new byte[SecurityBlockSize];
            PublicKeysBlob = new byte[0];
            PublicKeysBlobChecksum = string.Empty;
            DeviceCertificateLen = 0;
        }
    }
}
