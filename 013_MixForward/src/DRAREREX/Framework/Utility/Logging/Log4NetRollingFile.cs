using System;
using System.Collections.Generic;

using log4net;
using log4net.Appender;
using log4net.Layout;

namespace DRAREREX.Framework.Utility.Logging
{
    /// <summary>
    /// Rolling file log on log4net, in a repository of its own named by the constructor.
    /// The file is <see cref="LogFileName"/>.log, rolled at <see cref="MaxFileSize"/> bytes.
    /// Entries written before <see cref="WriteInfo"/> opens the file are held and written then.
    /// </summary>
    public class Log4NetRollingFile
    {
        private readonly string _name;
        private ILog _log;
        private List<object> _pending = new List<object>();

        public Log4NetRollingFile(string name)
        {
            _name = name;
            LogFileName = name;
        }

        public string LogFileName { get; set; }

        public int MaxFileSize { get; set; }

        /// <summary>
        /// Opens the log file, writes the start entry and then the entries held so far.
        /// </summary>
        public void WriteInfo()
        {
            lock (_pending)
            {
                if (_log == null)
                {
                    var appender = new RollingFileAppender
                    {
                        File = LogFileName + ".log",
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaxFileSize = MaxFileSize,
                        MaxSizeRollBackups = 1,
                        StaticLogFileName = true,
                        Layout = new PatternLayout("%date [%thread] %-5level %message%newline")
                    };
                    appender.ActivateOptions();
                    var repository = LogManager.CreateRepository(_name);
                    log4net.Config.BasicConfigurator.Configure(repository, appender);
                    _log = LogManager.GetLogger(_name, _name);
                }

                _log.Info(string.Format("{0} started, log {1}", AppDomain.CurrentDomain.FriendlyName, LogFileName));
                _pending.ForEach(_log.Info);
                _pending.Clear();
            }
        }

        public void Info(object logEntry)
        {
            lock (_pending)
            {
                if (_log == null)
                    _pending.Add(logEntry);
                else
                    _log.Info(logEntry);
            }
        }
    }
}
