using System;

namespace Example
{
    /// <summary>
    /// The start: does the host's part for one job on the simulated card.
    /// dotnet run --project example -- &lt;DriverClass&gt; &lt;job&gt; --card DIR [--region N=FILE[:BYTES]]... [--erase]
    ///     [--ecsd program|verify|ignore] [--set [Operation.]Property=Value]...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Host.Run(args, Console.Out);
        }
    }
}
