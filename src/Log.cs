using System;
using System.Diagnostics;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Writes diagnostics through System.Diagnostics.Trace, so the host's trace listeners decide
    /// where they go.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes a warning with the exception that caused it.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public static void Warn(string message, Exception ex)
        {
            Trace.TraceWarning("{0}{1}{2}", message, Environment.NewLine, ex);
        }
    }
}
