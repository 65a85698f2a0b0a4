using Get.Front.SamplePlugin.Dtos;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс для работы с репозиторием плагинов
    /// </summary>
    public interface IFileRepositoryService : IDisposable
    {
        /// <summary>
        /// Получить информацию о содержании папки
        /// </summary>
        /// <param name="directoryPath">Путь до папки</param>
        /// <returns>Информация о содержании папки</returns>
        PathInfo GetDirectoryInfo(string directoryPath);

        /// <summary>
        /// Отправить файл
        /// </summary>
        /// <param name="url">Адрес получателя файла</param>
        /// <param name="fileFullPath">Путь до файла</param>
        /// <returns>Результат отправки</returns>
        Task<bool> SendFileAsync(string url, string fileFullPath);

        /// <summary>
        /// Отправить файлы
        /// </summary>
        /// <param name="url">Адрес получателя файлов</param>
        /// <param name="filesFullNames">Пути до файлов</param>
        /// <returns>Результат отправки</returns>
        Task<bool> SendFilesAsync(string url, List<string> filesFullNames);
    }
}
