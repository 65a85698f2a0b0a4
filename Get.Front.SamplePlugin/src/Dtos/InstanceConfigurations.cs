using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Dtos
{
    /// <summary>
    /// Конфигурации инстансов: имя инстанса → содержимое его файла конфигурации
    /// </summary>
    public class InstanceConfigurations : Dictionary<string, string>
    {
    }
}
