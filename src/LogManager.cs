using System.Diagnostics;

namespace CommonsLib.Utility
{
    /// <summary>
    /// 日志: messages go out through System.Diagnostics.Trace, so a program's trace listeners receive them.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Writes a debug line.
        /// </summary>
        public static void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }
    }
}
