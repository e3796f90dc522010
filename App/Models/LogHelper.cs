/*
 * LogHelper writes timestamped, level-tagged lines to the console and appends them to log.txt in
 * the application's base folder. GlobalTimer runs registered actions on a thread-pool timer about
 * once a second and logs their failures through LogHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AcceleriderLite.Models
{
    public static class LogHelper
    {
        /// <summary>
        /// Serializes writers so lines from concurrent threads neither interleave nor collide on
        /// the file append.
        /// </summary>
        private static readonly object WriteLock = new object();

        public static void Info(string message) => Write("INFO", message);

        /// <summary>
        /// The exception is appended in its ToString form, including the stack trace.
        /// </summary>
        public static void Error(string message, Exception ex = null) => Write("ERROR", ex == null ? message : message + " " + ex);

        private static void Write(string level, string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            lock (WriteLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// Calls every action once a second; the next tick is scheduled after the last action returns.
    /// </summary>
    public static class GlobalTimer
    {
        public static List<Action> Actions { get; } = new List<Action>();

        /// <summary>
        /// A period of Infinite makes the timer fire once; Tick re-arms it at its end, so ticks
        /// never overlap.
        /// </summary>
        private static readonly Timer Timer = new Timer(Tick, null, 1000, Timeout.Infinite);

        private static void Tick(object state)
        {
            // A snapshot lets actions be added or removed mid-tick without breaking the loop.
            foreach (var action in Actions.ToArray())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // A failing action is logged and the remaining actions still run.
                    LogHelper.Error("Timer action failed.", ex);
                }
            }
            Timer.Change(1000, Timeout.Infinite);
        }
    }
}
