namespace Emmc510
{
    /// <summary>
    /// The job prog verify process sentrix.
    /// </summary>
    public enum JobProgVerifyProcessSentrix
    {
        /// <summary>
        /// The programming verify.
        /// </summary>
        [System.ComponentModel.Description("Program and Verify")]
        ProgrammingVerify,

        /// <summary>
        /// The verify only.
        /// </summary>
        [System.ComponentModel.Description("Verify only")]
        VerifyOnly,

        // Skip 2 !!!
        /// <summary>
        /// The programming verify.and provisioning
        /// </summary>
        [System.ComponentModel.Description("Program and Verify including Provisioning")]
        SentriXProgrammingVerify = 4,

        /// <summary>
        /// The verify only and provisioning
        /// </summary>
        [System.ComponentModel.Description("Verify only including Provisioning")]
        SentriXVerifyOnly = 5,
    }
}
