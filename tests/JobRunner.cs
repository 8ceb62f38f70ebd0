using System;
using System.IO;
using Example;
using SdPhy.Simulation;

namespace Tests
{
    /// <summary>Runs jobs through the start (example/Host) in a folder of its own.</summary>
    public sealed class JobRunner : IDisposable
    {
        public JobRunner()
        {
            Folder = Path.Combine(Path.GetTempPath(), "emmc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }
        public string Card => Path.Combine(Folder, "card");

        public string File(string name) => Path.Combine(Folder, name);

        /// <summary>An image of random bytes.</summary>
        public string Image(string name, int bytes, int seed = 1)
        {
            var data = new byte[bytes];
            new Random(seed).NextBytes(data);
            System.IO.File.WriteAllBytes(File(name), data);
            return File(name);
        }

        /// <summary>The extended CSD of the eMMC device in the card folder.</summary>
        public byte[] Ecsd => ((SimEmmcCard)SimCard.Open(Card)).Ecsd;

        /// <summary>Exit code and the host's own output of one job.</summary>
        public (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            int code = Host.Run(args, output);
            return (code, output.ToString());
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
