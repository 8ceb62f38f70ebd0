/*
 * Enumerations for the SD job settings: program-and-verify versus verify-only, an optional
 * full-chip erase, secure verify (with a single no-data member), and how eCSD settings are
 * handled. Every member carries a Description text alongside its numeric value.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.ListDataSource;
using DataIO.Viper.DriverInterface.Driver.PropertyEditor;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;
using SdPhy;
using DataIO.LumenX.Utilities;

namespace Sd
{
    public enum JobProgVerifyProcess
    {
        [Description("Programming and Verify")]
        ProgrammingVerify = 0,
        [Description("Verify Only")]
        VerifyOnly = 1,
    }

    public enum JobBceProcess
    {
        [Description("Disabled")]
        None = 0,
        [Description("Full chip Erase")]
        Erase = 1,
    }

    public enum JobSecureProcess
    {
        [Description("No Data for Secure Verify is needed")]
        None = 0
    }

    /// <summary>
    /// The default member, 255, lies outside the 0x10, 0x20 and 0x30 values of the real choices, so
    /// it cannot be mistaken for one of them.
    /// </summary>
    public enum CsdJobOperation
    {
        [Description("Please make a selection from the list above - How to process eCSD.")]
        DefaultReadLfmSelection = 255,
        [Description("Ignore all eCSD settings.")]
        IgnoreAllEcsd = 0x10,
        [Description("Program and Verify all enabled eCSD settings with job settings.")]
        Programming = 0x20,
        [Description("Verify only all enabled eCSD settings with job settings.")]
        VerifyOnly = 0x30
    }
}
