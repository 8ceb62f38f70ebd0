namespace eMMC510.Torsafen
{
    /// <summary>
    /// The torsafen error code.
    /// </summary>
    public enum TorsafenErrorCode : ushort
    {
        /// <summary>
        /// The STATUS_OK.
        /// </summary>
        kSTATUS_OK = 0,

        /// <summary>
        /// The STATUS_ERR_DATA_IS_NULL.
        /// </summary>
        kSTATUS_ERR_DATA_IS_NULL = 1,

        /// <summary>
        /// The STATUS_ERR_READ_RECORD.
        /// </summary>
        kSTATUS_ERR_READ_RECORD = 2,

        /// <summary>
        /// The STATUS_ERR_RECORD_LEN.
        /// </summary>
        kSTATUS_ERR_RECORD_LEN = 3,

        /// <summary>
        /// The STATUS_ERR_KEYPAIR_GEN.
        /// </summary>
        kSTATUS_ERR_KEYPAIR_GEN = 10,

        /// <summary>
        /// The STATUS_ERR_KEYPAR_DECODE_PUBLIC.
        /// </summary>
        kSTATUS_ERR_KEYPAR_DECODE_PUBLIC = 11,

        /// <summary>
        /// The STATUS_ERR_KEYPAR_PUBLIC_NULL.
        /// </summary>
        kSTATUS_ERR_KEYPAR_PUBLIC_NULL = 12,

        /// <summary>
        /// The STATUS_ERR_KEYPAR_PUBLIC_LEN.
        /// </summary>
        kSTATUS_ERR_KEYPAR_PUBLIC_LEN = 13,

        /// <summary>
        /// The STATUS_ERR_KEYPAR_DECODE_PRIVATE.
        /// </summary>
        kSTATUS_ERR_KEYPAR_DECODE_PRIVATE = 14,

        /// <summary>
        /// The STATUS_ERR_KEYPAR_PRIVATE_NULL.
        /// </summary>
        kSTATUS_ERR_KEYPAR_PRIVATE_NULL = 15,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_GEN.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_GEN = 20,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_UPDATE.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_UPDATE = 21,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_UPDATE_NULL.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_UPDATE_NULL = 22,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_SIGN.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_SIGN = 23,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_SIGN_NULL.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_SIGN_NULL = 24,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_MERGE_SIG.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_MERGE_SIG = 25,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_MERGE_SIG_NULL.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_MERGE_SIG_NULL = 26,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_NULL_SN.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_NULL_SN = 27,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_PARAM_NULL.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_PARAM_NULL = 28,

        /// <summary>
        /// The STATUS_ERR_CERTIFICATE_LEN_OVER_4K.
        /// </summary>
        kSTATUS_ERR_CERTIFICATE_LEN_OVER_4K = 30,

        /// <summary>
        /// The STATUS_ERR_EC_PRIV_KEY_LEN_OVER_4K.
        /// </summary>
        kSTATUS_ERR_EC_PRIV_KEY_LEN_OVER_4K = 31,

        /// <summary>
        /// The STATUS_ERR_OJECT_DER_IS_NULL.
        /// </summary>
        kSTATUS_ERR_OJECT_DER_IS_NULL = 40,

        /// <summary>
        /// The STATUS_ERR_PRIVBLOB_INVALID_PARAMS.
        /// </summary>
        kSTATUS_ERR_PRIVBLOB_INVALID_PARAMS = 41,

        /// <summary>
        /// The STATUS_ERR_PRIVBLOB_INVALID_PRIVKEY.
        /// </summary>
        kSTATUS_ERR_PRIVBLOB_INVALID_PRIVKEY = 42,

        /// <summary>
        /// The STATUS_ERR_PRIVBLOB_INVALID_PUBKEY.
        /// </summary>
        kSTATUS_ERR_PRIVBLOB_INVALID_PUBKEY = 43,

        /// <summary>
        /// The STATUS_ERR_CID_IS_NULL.
        /// </summary>
        kSTATUS_ERR_CID_IS_NULL = 50,

        /// <summary>
        /// The STATUS_ERR_CID_STR_LEN.
        /// </summary>
        kSTATUS_ERR_CID_STR_LEN = 51,

        /// <summary>
        /// The STATUS_ERR_MD5_NOT_GENERATED.
        /// </summary>
        kSTATUS_ERR_MD5_NOT_GENERATED = 60,

        /// <summary>
        /// Invalid Parameters
        /// </summary>
        kSTATUS_ERR_INVALID_PARAM = 70,
    }
}
