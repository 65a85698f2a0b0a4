using Data.Abstractions;
using Data.Enums;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс для работы с приложением обновления плагинов
    /// </summary>
    public interface IConsoleAppHandler
    {
        /// <summary>
        /// Запуск приложения обновления плагинов
        /// </summary>
        /// <typeparam name="V">Тип получаемых данных</typeparam>
        /// <param name="method">Метод приложения обновления плагинов</param>
        /// <param name="obj">Тело сообщения</param>
        /// <returns>Ответ от приложения обновления плагинов</returns>
        V LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData obj = null) where V : IConsoleAppMessageData;
    }
}
