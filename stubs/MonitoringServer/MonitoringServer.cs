// Replacement of the maker's licence, monitoring and repository server (not the real server): an
// HttpListener bound to 127.0.0.1 that serves a data folder. The licence endpoint always refuses.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace MonitoringServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Server(int port, string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public string DataFolder { get; }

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

                if (request.HttpMethod == "POST" && path == "/api/v1/license/check")
                {
                    // The licence stand-in always refuses.
                    Console.WriteLine("[SERVER] Licence request refused: 403 Forbidden");
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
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

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
