using System;
using System.Runtime.CompilerServices;

namespace ManagerAPP
{
    public class Logger
    {
        public static Logger Log = null;

        #region Instance methods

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

        public static void I(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }


        public static void E(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        public static void W(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        public static void D(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        public static void T(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        public static void F(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        public static void S(string tag, string msg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
        }

        #endregion
    }
}
