/*
 * Describes a folder listing: the folder path and its entries, each with a name, a folder-or-file
 * type, a read-only flag, and size and last-update time as text.
 */
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Dtos
{
    /// <summary>
    /// Содержимое папки
    /// </summary>
    public class PathInfo
    {
        public string Path { get; set; }
        public List<PathItemInfo> Items { get; set; }
    }

    /// <summary>
    /// Папка или файл
    /// </summary>
    public class PathItemInfo
    {
        public string Name { get; set; }
        public PathItemType Type { get; set; }
        public bool IsReadonly { get; set; }
        public string Size { get; set; }
        public string LastUpdate { get; set; }
    }
}
