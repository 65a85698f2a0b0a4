using Get.Front.SamplePlugin.Dtos;
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс для работы с обновлением плагинов
    /// </summary>
    public interface IUpdateService : IDisposable
    {
        /// <summary>
        /// Флаг инициализации обновления плагинов
        /// </summary>
        bool IsInitialized { get; set; }

        /// <summary>
        /// Попытка инициализации обновления пагинов
        /// </summary>
        /// <returns>Результат инициализации обновления плагинов</returns>
        Task<bool> TryInit();

        /// <summary>
        /// Проверка обновлений основного плагина и его инстанса
        /// </summary>
        /// <param name="isPluginStarted">Флаг запуска плагина</param>
        /// <returns>Результат проверки обновления</returns>
        Task CheckUpdates(bool isPluginStarted = false);

        /// <summary>
        /// Обновление основного плагина
        /// </summary>
        /// <param name="restartAfterUpdate">Флаг перезагрузки плагина после обновления</param>
        void StartUpdateMainPlugin(bool restartAfterUpdate);

        /// <summary>
        /// Проверка совместимости версии плагина с текущим СДК
        /// </summary>
        /// <param name="instancePluginVersion">Версия плагина</param>
        /// <returns>Результат проверки совместимости</returns>
        bool IsSupportCurrentSDK(Version instancePluginVersion);

        /// <summary>
        /// Принудительное обновление до указанной версии
        /// </summary>
        /// <param name="version">Версия инстанса</param>
        void ForceUpdate(Version version);
    }
}
