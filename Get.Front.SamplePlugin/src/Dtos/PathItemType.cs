/*
 * Marks a path entry as a folder (0) or a file (1).
 */
namespace Get.Front.SamplePlugin.Dtos
{
    public enum PathItemType
    {
        FOLDER = 0,
        FILE = 1
    }
}
