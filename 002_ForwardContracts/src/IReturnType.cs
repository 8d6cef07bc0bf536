namespace ForwardContracts
{
    /// <summary>
    /// Содержит результат обработки ответа
    /// </summary>
    public interface IReturnType
    {
        /// <summary>
        /// Успешно обработан ответ
        /// </summary>
        /// <returns>Признак оплаты</returns>
        long Result();

        /// <summary>
        /// Сообщение о некорректном ответе
        /// </summary>
        string GetMessageError();

        /// <summary>
        /// Некорректная информация(в формате POS-терминала)
        /// </summary>
        object GetErrorForPos();

        /// <summary>
        /// Некорректная дополнительная информация(информация добавленная плагином при обработке ответа у POS-терминала)
        /// </summary>
        object GetErrorData();
    }
}
