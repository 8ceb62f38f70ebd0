using System;

namespace eMMC
{
    /// <summary>
    /// The device's extended CSD as the operations of one driver share it: EcsdData is the working
    /// copy, EcsdTempData the read-back after a write, EcsdFinalData the copy read at the end of a job.
    /// </summary>
    [Serializable]
    public class EmmcEcsdAndCo
    {
        public const int EcsdSize = 512;

        public EmmcEcsdAndCo()
        {
            Init();
        }

        public byte[] EcsdData { get; private set; }
        public byte[] EcsdTempData { get; private set; }
        public byte[] EcsdFinalData { get; private set; }
        /// <summary>The device's status report, when it was read.</summary>
        public byte[] SsrData { get; set; }

        /// <summary>Clears the three buffers; the operations read into them in place.</summary>
        public void Init()
        {
            EcsdData = new byte[EcsdSize];
            EcsdTempData = new byte[EcsdSize];
            EcsdFinalData = new byte[EcsdSize];
            SsrData = null;
        }
    }
}
