/*
 * Sends JSON GET and POST requests and downloads zip archives through one HttpClient that lives as
 * long as the instance and is released by Dispose. Bodies use the shared JsonHelper options, so
 * enums travel as strings and property names match case-insensitively. A non-success status is
 * reported, not thrown: Get returns default, Post returns the status with a default body, and
 * TryGetZipFile returns false.
 */
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.Helpers;
using Data.Helpers.V1;

namespace Data
{
    /// <summary>
    /// HTTP клиент внешних сервисов (JSON)
    /// </summary>
    public class ExternalServiceClient : IExternalServiceClient
    {
        private readonly HttpClient _httpClient = new HttpClient();

        public async Task<T> Get<T>(string url)
        {
            // The response is disposed when the method returns; network errors here propagate to
            // the caller.
            using var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return default;

            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonHelper.JsonSerializerOptions);
        }

        public async Task<(HttpStatusCode, TResp)> Post<TReq, TResp>(string url, TReq body)
        {
            using var content = new StringContent(JsonSerializer.Serialize(body, JsonHelper.JsonSerializerOptions), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
                return (response.StatusCode, default);

            return (response.StatusCode, JsonSerializer.Deserialize<TResp>(await response.Content.ReadAsStringAsync(), JsonHelper.JsonSerializerOptions));
        }

        public async Task<bool> TryGetZipFile(string url, string fileName, string tempPath, string extractPath)
        {
            try
            {
                using var response = await _httpClient.GetAsync($"{url.TrimEnd('/')}/{fileName}");
                if (!response.IsSuccessStatusCode)
                    return false;

                Directory.CreateDirectory(tempPath);
                File.WriteAllBytes(Path.Combine(tempPath, fileName), await response.Content.ReadAsByteArrayAsync());
                // The file name is passed as a prefix, so every zip in tempPath whose name starts
                // with it is extracted and then deleted, not only the one just written.
                ZipFileHalper.ExtractToDirectory(tempPath, new List<string> { fileName }, extractPath, true);
                return true;
            }
            catch (HttpRequestException)
            {
                // Only HTTP and I/O errors become false; others, such as InvalidDataException from
                // a corrupt archive, propagate.
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
