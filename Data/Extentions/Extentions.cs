using System;
using System.Text.Json;
using Data.Helpers.V1;

namespace Data.Extentions
{
    public static class VersionExtentions
    {
        /// <summary>
        /// Версия в виде части имени файла: 1.0.0.0 → "1_0_0_0"
        /// </summary>
        public static string TransformVersion(this Version version)
        {
            return version.ToString().Replace('.', '_');
        }
    }

    public static class MessageDataExtentions
    {
        /// <summary>
        /// Читает тело сообщения приложения обновления плагинов как тип V
        /// </summary>
        public static V Deserialize<V>(this object data)
        {
            var json = data is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(data, JsonHelper.JsonSerializerOptions);
            return JsonSerializer.Deserialize<V>(json, JsonHelper.JsonSerializerOptions);
        }
    }
}
