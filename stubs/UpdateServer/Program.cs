// Stand-in for the vendor's update and feedback server (development only, not the vendor's code).
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Alvotra.UpdateServer
{
    public class Server
    {
        // What Engine.ReportFailure sends (ReportFailureRequest serialized by Json.NET).
        private class FeedbackRequest
        {
            [JsonProperty("isFailure")] public bool IsFailure { get; set; }
            [JsonProperty("product")] public string Product { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("fullName")] public string FullName { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
            [JsonProperty("logRaw")] public byte[] LogRaw { get; set; }
        }

        private static readonly JsonSerializerSettings strict = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error };

        private HttpListener listener;
        private string root;
        private string basePath;

        public void Start(string prefix, string rootDir)
        {
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
            basePath = new Uri(prefix).AbsolutePath;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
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
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(basePath.Length));
                if (request.HttpMethod == "POST" && path == "feedback")
                {
                    Feedback(request, response);
                }
                else if (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                {
                    SendFile(path, request.HttpMethod == "HEAD", response);
                }
                else
                {
                    response.StatusCode = 405;
                }
                Console.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.AbsolutePath, response.StatusCode);
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} {1} failed: {2}", request.HttpMethod, request.Url.AbsolutePath, ex.Message);
                response.Abort();
            }
        }

        private void SendFile(string path, bool headOnly, HttpListenerResponse response)
        {
            string file = Path.GetFullPath(Path.Combine(root, path));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using (var stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;
                if (!headOnly)
                {
                    stream.CopyTo(response.OutputStream);
                }
            }
        }

        private void Feedback(HttpListenerRequest request, HttpListenerResponse response)
        {
            string json;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            FeedbackRequest rec;
            byte[] log;
            try
            {
                rec = JsonConvert.DeserializeObject<FeedbackRequest>(json, strict);
                log = rec.LogRaw == null ? new byte[0] : Gunzip(rec.LogRaw);
            }
            catch (Exception)
            {
                rec = null;
                log = null;
            }
            if (rec == null)
            {
                response.StatusCode = 400;
                return;
            }
            string id = Guid.NewGuid().ToString("N");
            string dir = Path.Combine(root, "feedback");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + ".json"), json);
            if (rec.LogRaw != null)
            {
                File.WriteAllBytes(Path.Combine(dir, id + ".log"), log);
            }
            string message = string.Format("Thank you. Your report was received as {0}.", id);
            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message, feedbackId = id, logSize = log.LongLength }));
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = answer.Length;
            response.OutputStream.Write(answer, 0, answer.Length);
        }

        private static byte[] Gunzip(byte[] data)
        {
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var result = new MemoryStream())
            {
                gzip.CopyTo(result);
                return result.ToArray();
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:8080/";
            string root = Path.Combine(AppContext.BaseDirectory, "../../../files");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--prefix") prefix = args[i + 1];
                else if (args[i] == "--root") root = args[i + 1];
                else throw new ArgumentException("Unknown option " + args[i]);
            }
            var server = new Server();
            server.Start(prefix, root);
            Console.WriteLine("Serving {0} on {1}", Path.GetFullPath(root), prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
