/*
 * Writes filtered, prefixed lines to System.Diagnostics.Trace. A line is written only when its
 * level is at or below Level and its class name passes the optional show and hide patterns, which
 * callers set through ShowOnlyClasses and HideClasses. The Print flags choose which prefix fields
 * appear.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System;
using System.Threading;

namespace PrileVel
{
    public static class Logger
    {
        public enum LogLevel
        {
            None = 0,
            Fatal = 1,
            Error = 2,
            Warning = 3,
            Info = 4,
            Debug = 5,
            Trace = 6,
            Scope = 7,
            All = 8
        }

        private static Dictionary<LogLevel, char> LogLevelText = new Dictionary<LogLevel, char>
        {
            { LogLevel.None, ' ' },
            { LogLevel.Fatal, '%' },
            { LogLevel.Error, '!' },
            { LogLevel.Warning, '?' },
            { LogLevel.Info, '-' },
            { LogLevel.Debug, '*' },
            { LogLevel.Trace, '|' },
            { LogLevel.Scope, '{' },
            { LogLevel.All, ' ' }
        };

        /// <summary>
        /// Levels compare by number, so Info lets through Fatal, Error, Warning and Info but not
        /// Debug, Trace or Scope.
        /// </summary>
        public static LogLevel Level = LogLevel.Info;

        public static bool PrintClass = true;
        public static bool PrintThread = false;
        public static bool PrintTime = false;

        static Regex ShownClasses = null;
        static Regex HiddenClasses = null;

        public static void ShowOnlyClasses (String regex)
        {
            // The pattern is anchored to the whole class name, so "CMD" does not match "CMDX";
            // null removes the filter.
            ShownClasses = regex == null ? null : new Regex("^(?:"+regex+")$", RegexOptions.Compiled);
        }

        public static void HideClasses(String regex)
        {
            HiddenClasses = regex == null ? null : new Regex("^(?:"+regex+")$", RegexOptions.Compiled);
        }

        public static void Write(String CLASS, LogLevel level, String message, params object[] args)
        {
            // A hide match wins over a show match, since both tests must pass.
            if (level <= Level
                && (ShownClasses?.IsMatch(CLASS) ?? true)
                && !(HiddenClasses?.IsMatch(CLASS) ?? false)
                )
            {
                // Example with only PrintClass set: Info text "Arg x" from class CMD becomes "-
                // CMD Arg x", with the name right-aligned in six columns; PrintThread would add "
                // #007" for thread 7.
                Trace.WriteLine(String.Format("{0}{1}{2}{3} {4}",
                    LogLevelText[level],
                    PrintThread ? String.Format(" #{0,-3}", Thread.CurrentThread.ManagedThreadId.ToString("D3")) : "",
                    PrintTime ? DateTime.Now.ToString(" HH:mm:ss.fff") : "",
                    PrintClass ? String.Format(" {0,6}", CLASS) : "",
                    String.Format(message, args)
                    ));
            }
        }

        public static void Flush()
        {
            Trace.Flush();
        }

        public static Boolean AutoFlush
        {
            get { return Trace.AutoFlush; }
            set { Trace.AutoFlush = value; }
        }
    }
}
