using System.Linq;

namespace eMMC510.Torsafen
{
    public static class EmmcAlgoTorsafenHelper
    {
        /// <summary>The bytes as hex pairs, each followed by a space ("0A 1B ").</summary>
        public static string ConvertByteToString(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => $"{b:X2} "));
        }
    }
}
