/*
 * Writes log lines to the console as level, tag, source file name and line, calling member and
 * message. The per-level instance methods differ only in the six-character label they hand to
 * LogEntry, and GetFileName cuts the directory from the caller path. Caller file, member and line
 * are filled in at each call site by the caller-information attributes. The static one-letter
 * methods forward to the shared Log instance and drop messages until Log is assigned.
 */
using System;
using System.Runtime.CompilerServices;

namespace ManagerAPP
{
    public class Logger
    {
        /// <summary>
        /// Shared instance used by the static methods; while it is null, every static call does
        /// nothing.
        /// </summary>
        public static Logger Log = null;

        #region Instance methods

        /// <summary>
        /// Level labels are padded to six characters so the messages line up in the console.
        /// </summary>
        public void Info(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "INFO  ", msg, file, member, line);
        }

        public void Debug(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "DEBUG ", msg, file, member, line);
        }

        public void Trace(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "TRACE ", msg, file, member, line);
        }

        public void Warn(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "WARN  ", msg, file, member, line);
        }

        public void Error(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "ERROR ", msg, file, member, line);
        }

        public void Fatal(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "FATAL ", msg, file, member, line);
        }

        public void Status(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogEntry(tag, "STATUS", msg, file, member, line);
        }

        private void LogEntry(string tag, string level, string msg, string file, string member, int line)
        {
            Console.WriteLine("{0} {1} {2}:{3} {4}: {5}", level, tag, GetFileName(file), line, member, msg);
        }

        private string GetFileName(string file)
        {
            // Check for null file name
            if (file == null)
            {
                return "";
            }

            // Try Windows directory character
            var sep = file.LastIndexOf('\\');
            // A path containing any backslash is cut at its last backslash only; otherwise the
            // last slash is used, and a path with neither is returned whole. Example:
            // src/Utils/Logger.cs gives Logger.cs.
            if (sep == -1)
            {
                // Try *nix directory character
                sep = file.LastIndexOf('/');
            }

            if (sep != -1)
            {
                return file.Substring(sep + 1);
            }
            else
            {
                return file;
            }
        }

        #endregion

        #region Class methods

        /// <summary>
        /// The caller information is passed on explicitly, so the logged location is the original
        /// call site rather than this wrapper.
        /// </summary>
        public static void I(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Info(tag, msg, file, member, line);
        }


        public static void E(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Error(tag, msg, file, member, line);
        }

        public static void W(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Warn(tag, msg, file, member, line);
        }

        public static void D(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Debug(tag, msg, file, member, line);
        }

        public static void T(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Trace(tag, msg, file, member, line);
        }

        public static void F(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Fatal(tag, msg, file, member, line);
        }

        public static void S(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log?.Status(tag, msg, file, member, line);
        }

        #endregion
    }
}
