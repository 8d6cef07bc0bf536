/*
 * Declares a logging contract: configure the logger once from a configuration file, then write
 * entries at five severity levels (Debug, Info, Warn, Error, Fatal), each with an overload that
 * also takes an exception.
 */
using System;

using log4net;

using DRAREREX.Framework.Utility.Logging;

namespace DRAREREX.Framework.Utility.Logging
{
    interface ILogger
    {
		void Configure(string configFile);
        void Debug(object logEntry);
        void Debug(Exception t, object logEntry);
        void Info(object logEntry);
        void Info(Exception t, object logEntry);
        void Warn(object logEntry);
        void Warn(Exception t, object logEntry);
        void Error(object logEntry);
        void Error(Exception t, object logEntry);
        void Fatal(object logEntry);
        void Fatal(Exception t, object logEntry);
    }
}
