/*
 * Writes timestamped text lines to a per-name log file under the assembly's Logs folder. The
 * constructor must call createFolder before initializeWriter, because the writer is opened only
 * when m_path was set. The writer opens, in append mode, a file named after the creation time.
 * Failures in setup, writing and closing go to Trace instead of being thrown, so a logger whose
 * writer could not be opened drops messages without error.
 */
using System;
using System.IO;
using System.Diagnostics;
using PluginPathHelper;

namespace PluginLogger
{
    public class PLogger : IDisposable
    {
        private string m_path;

        private string m_name;

        private StreamWriter m_streamWriter;


        public PLogger(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("Argument 'name' can not be null or empty");
            }
            m_name = name;
            createFolder(name);
            initializeWriter();
        }

        public void Log(string message)
        {
            try
            {
                if (m_streamWriter != null)
                {
                    // The line starts with [name][time][Info] and the message follows with no
                    // separator. StreamWriter buffers output, so lines reach disk on a flush or on
                    // Dispose.
                    m_streamWriter.WriteLine(beginFormatLineLog(logType.Info) + message);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error write data [Logger]" + ex.Message);
            }
        }

        private void createFolder(string name)
        {
            try
            {
                m_path = Path.Combine(PathHelper.folderLog(), name);
                Directory.CreateDirectory(m_path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error create folder [Logger]" + ex.Message);
            }
        }

        private void initializeWriter()
        {
            try
            {
                if (!string.IsNullOrEmpty(m_path))
                {
                    m_streamWriter = new StreamWriter(m_path + "\\" + dateNowString() + ".txt", true);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error initialize streamWriter [Logger]" + ex.Message);
            }
        }

        private string dateNowString()
        {
            // Hyphens replace colons so the value can serve as a file name; for example,
            // 14:05:09.123 becomes 14-05-09.123.
            return DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss.fff");
        }

        private string beginFormatLineLog(logType type = logType.Info)
        {
            return $"[{m_name}][{dateNowString()}][{type.ToString()}]";
        }

        public void Dispose()
        {
            if (m_streamWriter != null)
            {
                try
                {
                    m_streamWriter.Close();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error close Writer [Logger]" + ex.Message);
                }
            }
        }
    }
}
