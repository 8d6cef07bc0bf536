using System;

namespace ForwardContracts
{
    /// <summary>
    /// Интерфейс для автономных (получающих данные от ПОСа) плагинов
    /// </summary>
    public interface IAutonomousPosPlugin : IBasePosPlugin, IDisposable
    {
        /// <summary>
        /// Происходит при установке соединения с POS-терминалом
        /// </summary>
        event EventHandler OnConnected;

        /// <summary>
        /// Происходит при разрыве соединения с POS-терминалом
        /// </summary>
        event EventHandler OnDisconnected;

        /// <summary>
        /// Происходит при получении данных от POS-терминала
        /// </summary>
        event EventHandler<DataReadyEventArgs> OnDataReady;

        /// <summary>
        /// Устанавливает оболочку с инициализацией настроек плагина и лога
        /// </summary>
        /// <param name="settings">Параметры плагина</param>
        /// <param name="privateLog">Вести отдельный лог</param>
        /// <param name="errorMesage">Описание возможной ошибки в случае неудачной установки параметров</param>
        bool Setup(string settings, bool privateLog, ref string errorMesage);

        /// <summary>
        /// Запуск плагина. Отдельный поток, который будет прослушивать сокет.
        /// </summary>
        bool Start();

        /// <summary>
        /// Остановка плагина
        /// </summary>
        void Stop();
    }
}
