namespace Data.Abstractions
{
    /// <summary>
    /// Тело сообщения приложения обновления плагинов
    /// </summary>
    public interface IConsoleAppMessageData
    {
    }
}
