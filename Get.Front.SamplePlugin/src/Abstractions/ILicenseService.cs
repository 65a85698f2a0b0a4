using Data.DTOs;
using Data.Enums;
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Сервис для работы с лицензированием
    /// </summary>
    public interface ILicenseService
    {

        /// <summary>
        /// Попытка проверки лицензирвоания
        /// </summary>
        Task<LicenseType> TryCheckLicense(Version updaterVersion);
    }
}
