using Get.Front.SamplePlugin.Dtos;
using System;

namespace Get.Front.SamplePlugin.EventArguments
{
    /// <summary>
    /// Данные события конфигурирования инстанса
    /// </summary>
    public class ConfigInstanceEventArgs : EventArgs
    {
        /// <summary>
        /// Конфигурация, переданная инстансу
        /// </summary>
        public InstanceConfigurations Config { get; set; }
    }
}
