namespace DRAREREX.Misc
{
    /// <summary>
    /// Обработчик события с одним входным параметром
    /// </summary>
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

}
