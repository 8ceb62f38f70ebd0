using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Emmc500
{
    /// <summary>
    /// eMMC 5.0 algorithm base of the Toshiba-style drivers: the start page of the first user image
    /// and the crypto use cases the host looks up.
    /// </summary>
    [Serializable]
    public abstract class EmmcAlgo500Tos : EmmcAlgo500
    {
        /// <summary>Start page of the first user area range, rounded down to 1024 pages.</summary>
        public uint FirstImageMemoryAddress { get; set; }

        /// <summary>PKCS#11 mechanisms by use-case key.</summary>
        [XmlIgnore]
        public Dictionary<string, IMechanism> EmmcMechanisms;

        /// <summary>PKCS#11 object attribute templates by use-case key.</summary>
        [XmlIgnore]
        public Dictionary<string, List<IObjectAttribute>> EmmcAttributes;
    }
}
