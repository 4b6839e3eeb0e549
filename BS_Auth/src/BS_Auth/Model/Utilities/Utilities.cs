/*
 * Writes an exception's HResult, message, inner exception and stack trace to the Serilog error
 * log.
 */
using Serilog;
using System;
using System.Windows.Forms;

namespace BS_Auth.Model.Utilities
{
    public static class Utilities
    {
        /// <summary>
        /// Any failure while logging, including a null ex, is swallowed, so it never reaches the
        /// caller.
        /// </summary>
        public static void LogDetailedException(Exception ex)
        {
            try
            {
                Log.Error("Error: {0} \n\nMessage: {1} \n\nInnerException: {2} \n\nStacktrace:\n {3}",
                ex.HResult,
                ex.Message,
                ex.InnerException,
                ex.StackTrace);
            }
            catch { }
        }
    }
}
