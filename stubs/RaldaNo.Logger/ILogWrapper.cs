// Stand-in for the maker's logging library RaldaNo.Logger, which can't be had: only the members
// the library calls, each writing one line to the console.
using System;

namespace RaldaNo.Logger
{
    public interface ILogWrapper
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
        void Fatal(string message);
        void FatalFormat(string format, params object[] args);
        void DebugFormat(string format, params object[] args);
    }
}
