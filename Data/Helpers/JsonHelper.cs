/*
 * Shares one options instance, so every reader and writer here handles enums as strings and
 * ignores property-name case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Data.Helpers.V1
{
    public static class JsonHelper
    {
        /// <summary>
        /// Перечисления передаются строками
        /// </summary>
        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
