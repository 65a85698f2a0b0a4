using System;
using System.Net;
using System.Threading.Tasks;

namespace Data.Abstractions
{
    /// <summary>
    /// Клиент внешних HTTP сервисов
    /// </summary>
    public interface IExternalServiceClient : IDisposable
    {
        /// <summary>
        /// GET запрос; при неуспешном статусе возвращает значение по умолчанию
        /// </summary>
        Task<T> Get<T>(string url);

        /// <summary>
        /// POST запрос; тело ответа читается только при успешном статусе
        /// </summary>
        Task<(HttpStatusCode, TResp)> Post<TReq, TResp>(string url, TReq body);

        /// <summary>
        /// Скачивает архив url/fileName в tempPath, распаковывает его в extractPath и удаляет архив
        /// </summary>
        Task<bool> TryGetZipFile(string url, string fileName, string tempPath, string extractPath);
    }
}
