using Data.DTOs;
using Get.Front.SamplePlugin.Dtos;
using System;
using System.Threading.Tasks;
namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс подключения к серверу API
    /// </summary>
    public interface IServerConnector : IDisposable
    {
        /// <summary>
        /// Событие изменения правил обновления
        /// </summary>
        event EventHandler UpdateRulesChanged;

        /// <summary>
        /// Событие завершения иницализации
        /// </summary>
        event EventHandler Initialized;

        /// <summary>
        /// Отправить обновлённый конфиг на сервер
        /// </summary>
        /// <param name="newConfig">Новый конфиг</param>
        Task SendUpdatedConfig(InstanceConfigurations newConfig);

        /// <summary>
        /// Отправить информацию о версии запущенного инстанса
        /// </summary>
        /// <param name="pluginInstanceVersion">Версия инстанса</param>
        Task<SetStartedInstanceResponse> SendStartedInstanceVersion(Version pluginInstanceVersion);

        /// <summary>
        /// Получить конфигурацию
        /// </summary>
        /// <returns>Конфигурация</returns>
        Task<InstanceConfigurations> GetConfig();

        /// <summary>
        /// Получить настройки обновлений
        /// </summary>
        Task GetUpdateSettings();

        /// <summary>
        /// Получить правила обновлений
        /// </summary>
        /// <returns>Правила обновлений</returns>
        Task<UpdateRulesInfo> GetUpdateRules();

        /// <summary>
        /// Изменения правил обновления
        /// </summary>
        void ChangedRulesMethod();

        /// <summary>
        /// Получить адреса репозиториев плагинов
        /// </summary>
        Task GetPluginsRepoUrls();
    }
}
