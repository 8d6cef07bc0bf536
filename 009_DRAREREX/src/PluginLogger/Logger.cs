using System;
using System.IO;
using System.Diagnostics;
using PluginPathHelper;

namespace PluginLogger
{

    /// <summary>
    /// Класс для записи дополнительных логов.
    /// </summary>
    public class PLogger : IDisposable
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="name">Имя для папки с логами.</param>
        public PLogger(string name)
        {
            if(string.IsNullOrEmpty(name))
                throw new ArgumentNullException("Argument 'name' can not be null or empty");

            m_name = name;
            // The folder must exist before the writer opens a file in it.
            createFolder(name);
            initializeWriter();
        }

        /// <summary>
        /// Записывает сообщение в лог.
        /// </summary>
        /// <param name="message">Текст записи.</param>
        public void Log(string message)
        {   
            // Logging failures are sent to Trace only, so writing a log never throws into the
            // plugin.
            try
            {
                if (m_streamWriter != null)
                    m_streamWriter.WriteLine(beginFormatLineLog(logType.Info) + message);
            }
            catch(Exception e)
            {
                Trace.WriteLine("Error write data [Logger]" + e.Message);
            }
        }

        /// <summary>
        /// Создает папку для логов.
        /// </summary>
        /// <param name="name">Имя папки.</param>
        private void createFolder(string name)
        {
            try
            {
                // Logs go to Logs\<name> beside the plugin assembly.
                m_path = Path.Combine(PathHelper.folderLog(), name);
                Directory.CreateDirectory(m_path);
            }
            catch(Exception e)
            {
                Trace.WriteLine("Error create folder [Logger]" + e.Message);
            }
        }

        /// <summary>
        /// Создает StreamWriter.
        /// </summary>
        private void initializeWriter()
        {
            try
            {
                // If folder creation failed, m_path is null and no writer is made; Log then does
                // nothing.
                if (!string.IsNullOrEmpty(m_path))
                    m_streamWriter = new StreamWriter(m_path + "\\" + dateNowString() + ".txt", true);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error initialize streamWriter [Logger]" + e.Message);
            }
        }

        /// <summary>
        /// Возвращает текущее дату в виде строки.
        /// </summary>
        private string dateNowString()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss.fff"); 
        }

        /// <summary>
        /// Форматирует строку.
        /// </summary>
        /// <param name="type">Тип записи.</param>
        private string beginFormatLineLog(logType type = logType.Info)
        {   
            // Produces a prefix such as [SelvaVel][2024-01-05T13-07-09.123][Info], written directly
            // in front of the message.
            return string.Format("[{0}][{1}][{2}]", m_name, dateNowString(), type.ToString());
        }

        /// <summary>
        /// Закрывает StreamWriter.
        /// </summary>
        public void Dispose()
        {
            if (m_streamWriter != null)
            {
                try
                {
                    // The writer is never flushed explicitly, so buffered lines reach disk only on
                    // Close.
                    m_streamWriter.Close();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Error close Writer [Logger]" + e.Message);
                }
            }
        } 

        private string m_path;
        private string m_name;
        private StreamWriter m_streamWriter;

    } //public class PLogger : IDisposable

    enum logType
    {
        Info,
        Warning,
        Error
    }
} //namespace PluginLogger
