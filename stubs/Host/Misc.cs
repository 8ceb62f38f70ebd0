// Stand-in for the host SDK's logger (DataIO.Logger), its exception type (ViperExceptions) and the
// utility namespaces the files import.
using System;
using AlgoFoundation;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message)
        {
            Console.WriteLine(message);
        }

        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        private static readonly DAIOLogger Shared = new DAIOLogger();

        public static DAIOLogger GetCurrentClassLogger()
        {
            return Shared;
        }
    }
}

namespace ViperExceptions
{
    /// <summary>The failure a driver or operation reports to the host.</summary>
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

namespace DataIO.LumenX.Utilities
{
    internal static class NamespacePlaceholder { }
}

namespace DataIO.LumenX.Utilities.Aes
{
    internal static class NamespacePlaceholder { }
}
