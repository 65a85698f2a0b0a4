using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.EventArguments;
using System;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс инстанса плагина
    /// </summary>
    public interface IPluginInstance : IDisposable
    {
        /// <summary>
        /// Имя инстанса плагина
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Путь инстанса плагина
        /// </summary>
        string InstancePath { get; }

        /// <summary>
        /// Полное имя инстанса плагина
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Версия инстанса плагина
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Флаг инициализации инстанса
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Флаг остановки инстанса
        /// </summary>
        bool IsStoped { get; }

        /// <summary>
        /// Событие запроса от инстанса плагина на перезагрузку инстанса
        /// </summary>
        event EventHandler<bool> OnRequestRebootFromInstance;

        /// <summary>
        /// Событие необходимость конфигурирования инстанса плагина с помощью переданной конфигурации
        /// </summary>
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        /// <summary>
        /// Событие изменение конфигурации инстанса и необходимость её отправить на сервер
        /// </summary>
        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;

        /// <summary>
        /// Попытка инициализации инстанса плагина
        /// </summary>
        void Init();

        /// <summary>
        /// Попытка запуска инстанса плагина
        /// </summary>
        void Execute();

        /// <summary>
        /// Событие перед перезагрузкой инстанса плагина
        /// </summary>
        /// <param name="sender">Источник события</param>
        void BeforeReboot(string sender);

        /// <summary>
        /// Обновление конфигурации
        /// </summary>
        /// <param name="newConfig">Новая конфигурация</param>
        void UpdateConfig(InstanceConfigurations newConfig);
    }
}
