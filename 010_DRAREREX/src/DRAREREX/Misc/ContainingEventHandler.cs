namespace DRAREREX.Misc
{
    /// <summary>
    /// Представляет метод, который будет обрабатывать события, содержащие данные.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
    /// <param name="sender">Не типизованный объект, вызвавший событие.</param>
    /// <param name="e">Типизованные данные события.</param>
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
