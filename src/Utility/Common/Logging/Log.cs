using System;
using System.Configuration;
using System.Diagnostics;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// Writes log lines through System.Diagnostics.Trace, so the application's config picks the
    /// listeners where they go
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// True when the appSettings value "TimingLoggingEnabled" is true
        /// </summary>
        public static bool IsTimingLoggingEnabled
        {
            get
            {
                bool enabled;
                return bool.TryParse(ConfigurationManager.AppSettings["TimingLoggingEnabled"], out enabled) && enabled;
            }
        }

        public static void Info(string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), "Info");
        }

        public static void Error(Exception exception, string message)
        {
            Trace.WriteLine(message + " " + exception, "Error");
        }

        /// <summary>
        /// Writes the message with the time elapsed on the stopwatch
        /// </summary>
        public static void Timing(Stopwatch stopwatch, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args) + " in " + stopwatch.ElapsedMilliseconds + " ms", "Timing");
        }
    }
}
