using System;

namespace CardTable
{
    /// <summary>
    /// Reports from the Go Fish tables. They do nothing until pointed at a logger.
    /// </summary>
    internal static class FishLog
    {
        /// <summary>
        /// No-op defaults, so logging before a logger is assigned does nothing instead of throwing.
        /// </summary>
        public static Action<string> Info = _ => { };
        public static Action<string> Warn = _ => { };
    }
}
