/*
 * Pads a dotted version string with ".0" parts up to four parts. Longer strings come back
 * unchanged, so "1.2.3.4.5" stays as it is.
 */
using System.Linq;

namespace Data.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// Дополняет версию до четырёх частей: "1.2" → "1.2.0.0"
        /// </summary>
        public static string EnsureFullVersionFormat(string version)
        {
            var parts = version.Split('.').ToList();
            while (parts.Count < 4)
            {
                parts.Add("0");
            }
            return string.Join(".", parts);
        }
    }
}
