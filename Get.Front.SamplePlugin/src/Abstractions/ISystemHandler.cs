/*
 * Exposes system information as string key-value pairs, plain or with a caption.
 */
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Abstractions
{
    public interface ISystemHandler
    {
        Dictionary<string, string> GetCurrentSystemInfo();

        (string Caption, Dictionary<string, string> Params) GetSystemInfo();
    }
}
