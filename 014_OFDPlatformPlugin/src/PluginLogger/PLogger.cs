/*
 * Appends log lines to a text file in a per-name subfolder of the plugin's Logs directory. The
 * constructor creates the folder, then opens a writer on a file named after the current time, so
 * each instance writes its own file. Setup failures are only traced; they leave the writer null,
 * and Log then does nothing. Each line starts with the name, a timestamp and the level. Dispose
 * closes the writer.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PluginLogger
{
    /// <summary>
    /// Логгер плагина
    /// </summary>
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

        /// <summary>
        /// Записать сообщение в лог
        /// </summary>
        /// <param name="message">Сообщение</param>
        public void Log(string message)
        {
            try
            {
                if (m_streamWriter != null)
                {
                    // StreamWriter buffers output, so lines may only reach the file once Dispose
                    // closes it.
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
                m_path = Path.Combine(PluginPathHelper.PathHelper.folderLog(), name);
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
                    // Opened in append mode, with a file name that carries a millisecond
                    // timestamp.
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
            // Uses hyphens instead of colons, which Windows file names do not allow, and includes
            // milliseconds.
            return DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss.fff");
        }

        private string beginFormatLineLog(logType type = logType.Info)
        {
            // Produces [name][time][level] with the message appended directly after it.
            return string.Format("[{0}][{1}][{2}]", m_name, dateNowString(), type.ToString());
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
