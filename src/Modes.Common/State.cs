namespace Modes.Common
{
    /// <summary>
    /// Состояние элемента, переданного на сохранение: без изменений (как в базе), добавлен (изменён), удалён
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Add also marks changed items, not only new ones.
        /// </summary>
        Fine,
        Add,
        Delete
    }
}
