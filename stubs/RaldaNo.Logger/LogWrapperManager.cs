// Stand-in for the maker's logging library RaldaNo.Logger, which can't be had: hands out console
// loggers named after the calling type.
using System;

namespace RaldaNo.Logger
{
    public static class LogWrapperManager
    {
        /// <summary>
        /// The flag is passed by callers but nothing shows what it does, so it changes nothing here.
        /// </summary>
        public static ILogWrapper GetLogWrapper(Type type, bool? flag = null)
        {
            return new ConsoleLogWrapper(type);
        }

        private class ConsoleLogWrapper : ILogWrapper
        {
            private readonly string m_Name;

            public ConsoleLogWrapper(Type type)
            {
                m_Name = type?.Name;
            }

            private void Write(string level, string message)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} - {3}", DateTime.Now, level, m_Name, message);
            }

            public void Info(string message) => Write("INFO", message);
            public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
            public void Warn(string message) => Write("WARN", message);
            public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
            public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
            public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));
            public void Fatal(string message) => Write("FATAL", message);
            public void FatalFormat(string format, params object[] args) => Write("FATAL", string.Format(format, args));
            public void DebugFormat(string format, params object[] args) => Write("DEBUG", string.Format(format, args));
        }
    }
}
