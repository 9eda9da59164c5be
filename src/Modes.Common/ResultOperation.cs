namespace Modes.Common
{
    /// <summary>
    /// Результат операции: выполнена ли она и сообщение для пользователя
    /// </summary>
    public class ResultOperation
    {
        public bool Completed { get; set; }
        public string CompletedMessage { get; set; }
    }
}
