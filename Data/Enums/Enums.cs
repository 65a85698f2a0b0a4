namespace Data.Enums
{
    /// <summary>
    /// Тип лицензии
    /// </summary>
    public enum LicenseType
    {
        unknown,
        unlicensed,
        standard,
        extended
    }

    /// <summary>
    /// Метод приложения обновления плагинов
    /// </summary>
    public enum ConsoleAppMethod
    {
        CheckUpdate,
        UpdateMain,
        ForceUpdate
    }

    /// <summary>
    /// Тип сообщения приложения обновления плагинов
    /// </summary>
    public enum ConsoleAppMessageType
    {
        SET,
        GET
    }

    /// <summary>
    /// Вид плагина в правилах обновления
    /// </summary>
    public enum PluginKind
    {
        Updater,
        Instance
    }
}
