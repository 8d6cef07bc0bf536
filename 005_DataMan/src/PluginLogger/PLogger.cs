/*
 * Appends timestamped lines to a text file in a per-name subfolder of the plugin's log folder. The
 * constructor creates the folder, then opens a writer on a file named after the current time. If
 * either step fails, the error goes to Trace and Log afterwards writes nothing. Dispose closes the
 * writer.
 */
using PluginPathHelper;
using System;
using System.Diagnostics;
using System.IO;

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
            
            // If Path.Combine throws, m_path stays null and initializeWriter skips creating the
            // writer. If only CreateDirectory fails, opening the file is still attempted.
            createFolder(name);

            initializeWriter();
        }

        /// <summary>
        /// Log raw message
        /// </summary>
        /// <param name="message"></param>
        public void Log(string message)
        {
            try
            {
                if (m_streamWriter != null)
                {
                    // StreamWriter does not flush automatically by default, so lines can stay
                    // buffered until Close runs in Dispose.
                    m_streamWriter.WriteLine(beginFormatLineLog() + message);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error write data [Logger]" + e.Message);
            }
        }
        
        private void createFolder(string name)
        {
            try
            {
                m_path = Path.Combine(PathHelper.folderLog(), name);
                
                Directory.CreateDirectory(m_path);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error create folder [Logger]" + e.Message);
            }
        }

        private void initializeWriter()
        {
            try
            {
                if (!string.IsNullOrEmpty(m_path))
                {
                    // The file is opened in append mode. Its name uses the dateNowString format,
                    // with hyphens in place of colons so the time is valid in a file name.
                    m_streamWriter = new StreamWriter(m_path + "\\" + dateNowString() + ".txt", true);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error initialize streamWriter [Logger]" + e.Message);
            }
        }
        
        private string dateNowString()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss.fff");
        }
        
        /// <summary>
        /// Builds a prefix such as "[name][timestamp][Info]". Every call here uses the default Info
        /// level.
        /// </summary>
        private string beginFormatLineLog(logType type = logType.Info)
        {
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
                catch (Exception e)
                {
                    Trace.WriteLine("Error close Writer [Logger]" + e.Message);
                }
            }
        }
    }
}
