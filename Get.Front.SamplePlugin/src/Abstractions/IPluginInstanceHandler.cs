using System;
using System.Collections.Generic;
using Get.Front.SamplePlugin.EventArguments;
using Get.Front.SamplePlugin.Dtos;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс для работы с инстансами плагинов
    /// </summary>
    public interface IPluginInstanceHandler : IDisposable
    {
        /// <summary>
        /// Путь до инстансов плагинов
        /// </summary>
        string InstancePath { get; set; }

        /// <summary>
        /// Версия инстанса плагина
        /// </summary>
        Version InstanceVersion { get; set; }

        /// <summary>
        /// Попытка запуска последней версии инстанса плагина
        /// </summary>
        /// <returns>Результат запуска</returns>
        bool TryStartInstance();

        /// <summary>
        /// Получение предпочтительного инстанса
        /// </summary>
        /// <returns>Предпочтительный инстанс</returns>
        KeyValuePair<string, Version>? GetMaxVersionInstanceInfo();

        /// <summary>
        /// Обработчик события запуска инстанса плагина
        /// </summary>
        event EventHandler OnInstanceStarted;

        /// <summary>
        /// Обработчик события изменения конфигурации
        /// </summary>
        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;

        /// <summary>
        /// Обработчик события настройки инстанса после его запуска
        /// </summary>
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        /// <summary>
        /// Обработчик события перед перезагрузкой
        /// </summary>
        /// <param name="sender">Источник события</param>
        void BeforeReboot(string sender);

        /// <summary>
        /// Обновить уже имеющуюся конфигурацию
        /// </summary>
        /// <param name="newConfig">Новая конфигурация</param>
        void UpdateConfig(InstanceConfigurations newConfig);
    }
}
