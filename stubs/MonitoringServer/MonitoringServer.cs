// Replacement of the maker's licence, monitoring and repository server (not the real server): an
// HttpListener bound to 127.0.0.1 that serves a data folder. The licence endpoint always refuses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MonitoringServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Server(int port, string dataFolder)
        {
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public string DataFolder { get; }
        public string StartedInstanceVersion { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: MonitoringServer.exe <port> <data folder>");
                return 1;
            }
            using var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine($"[SERVER] Listening on {server.Url}, data folder '{server.DataFolder}'");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine($"[SERVER] {request.HttpMethod} {path}");

                // The plugin-id segment is matched but never read, so every plugin id is served
                // the same files from the data folder.
                var plugin = Regex.Match(path, "^/api/v1/plugins/[^/]+/(.+)$");
                var repo = Regex.Match(path, "^/repo/(plugin|updater)(/[^/]+)?$");
                if (request.HttpMethod == "POST" && path == "/api/v1/license/check")
                {
                    // The licence stand-in always refuses.
                    Console.WriteLine("[SERVER] Licence request refused: 403 Forbidden");
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                }
                else if (plugin.Success && plugin.Groups[1].Value == "repo/get")
                {
                    Write(response, $"{{\"DownloadPluginUrl\":\"{Url}/repo/plugin\",\"DownloadUpdaterUrl\":\"{Url}/repo/updater\"}}");
                }
                else if (plugin.Success && plugin.Groups[1].Value == "rules/get")
                {
                    WriteFile(response, Path.Combine(DataFolder, "rules.json"));
                }
                else if (plugin.Success && plugin.Groups[1].Value == "settings/get")
                {
                    WriteFile(response, Path.Combine(DataFolder, "settings.json"));
                }
                else if (plugin.Success && plugin.Groups[1].Value == "config/get")
                {
                    WriteFile(response, Path.Combine(DataFolder, "config.json"));
                }
                else if (request.HttpMethod == "POST" && plugin.Success && plugin.Groups[1].Value == "config/set")
                {
                    using (var reader = new StreamReader(request.InputStream))
                        File.WriteAllText(Path.Combine(DataFolder, "config.json"), reader.ReadToEnd());
                    Write(response, "{}");
                }
                else if (plugin.Success && plugin.Groups[1].Value.StartsWith("version/set/"))
                {
                    StartedInstanceVersion = plugin.Groups[1].Value.Substring("version/set/".Length);
                    Console.WriteLine($"[SERVER] Started instance version {StartedInstanceVersion}");
                    // It is a licence answer too: the licence stand-in gives no licence.
                    Write(response, "{\"Success\":true,\"LicenseType\":\"unlicensed\"}");
                }
                else if (repo.Success && !repo.Groups[2].Success)
                {
                    var folder = Path.Combine(DataFolder, "repo", repo.Groups[1].Value);
                    var names = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").Select(x => $"\"{Path.GetFileName(x)}\"") : Enumerable.Empty<string>();
                    Write(response, $"[{string.Join(",", names)}]");
                }
                else if (repo.Success)
                {
                    WriteFile(response, Path.Combine(DataFolder, "repo", repo.Groups[1].Value, repo.Groups[2].Value.Substring(1)));
                }
                else if (request.HttpMethod == "POST" && path == "/upload")
                {
                    StoreFiles(request);
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SERVER] {ex.Message}");
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            response.Close();
        }

        private static void Write(HttpListenerResponse response, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Stores each file of a multipart/form-data body in the uploads folder of the data folder.
        /// </summary>
        private void StoreFiles(HttpListenerRequest request)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'));
            var folder = Directory.CreateDirectory(Path.Combine(DataFolder, "uploads")).FullName;
            using var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var data = body.ToArray();

            for (var start = IndexOf(data, boundary, 0); start >= 0;)
            {
                var next = IndexOf(data, boundary, start + boundary.Length);
                var headersEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (next < 0 || headersEnd < 0 || headersEnd > next)
                    break;
                var fileName = Regex.Match(Encoding.UTF8.GetString(data, start, headersEnd - start), "filename=\"?([^\";\r\n]+)");
                if (fileName.Success)
                {
                    var content = new byte[next - 2 - (headersEnd + 4)];
                    Array.Copy(data, headersEnd + 4, content, 0, content.Length);
                    File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileName.Groups[1].Value)), content);
                    Console.WriteLine($"[SERVER] Stored uploaded file '{fileName.Groups[1].Value}' ({content.Length} bytes)");
                }
                start = next;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (var i = start; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private static void WriteFile(HttpListenerResponse response, string path)
        {
            if (!File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            var bytes = File.ReadAllBytes(path);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
