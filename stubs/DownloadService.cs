// Stand-in for the download service that QuickInstall logs in to (ServerApi) and downloads from
// (Downloader): it serves the .iso files of one folder on 127.0.0.1, behind an access password,
// with short-lived download tickets and ranged GETs. Usage: DownloadService.exe PORT PASSWORD FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuickInstall.Stubs
{
    public sealed class DownloadService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string password, folder;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> tickets = new Dictionary<string, KeyValuePair<string, DateTime>>();
        private readonly Dictionary<string, string> hashes = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            if (args.Length != 3) { Console.Error.WriteLine("usage: DownloadService.exe PORT PASSWORD FOLDER"); Environment.Exit(2); }
            using (new DownloadService(int.Parse(args[0]), args[1], args[2])) {
                Console.WriteLine("Serving " + Path.GetFullPath(args[2]) + " on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public DownloadService(int port, string password, string folder)
        {
            this.password = password;
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Accept()
        {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                if (path.Length == 2 && path[0] == "files") Serve(context.Request, response, path[1]);
                else if (path.Length > 2 && path[0] == "api" && path[1] == "client") Api(context.Request, response, path.Skip(2).ToArray());
                else Json(response, 404, new { error = "接口不存在。" });
            } catch (Exception ex) {
                try { Json(response, 500, new { error = "服务内部错误：" + ex.Message }); } catch { }
            } finally {
                try { response.Close(); } catch { }
            }
        }

        private void Api(HttpListenerRequest request, HttpListenerResponse response, string[] path)
        {
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Dictionary<string, object> data = body.Length == 0 ? new Dictionary<string, object>() : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            if (request.HttpMethod == "POST" && path.Length == 1 && path[0] == "login") {
                if (!data.ContainsKey("password") || Convert.ToString(data["password"]) != password) { Json(response, 401, new { error = "访问密码不正确。" }); return; }
                string token = NewSecret();
                lock (tokens) tokens.Add(token);
                Json(response, 200, new { token = token });
                return;
            }
            string authorization = request.Headers["Authorization"] ?? "";
            bool known;
            lock (tokens) known = authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7));
            if (!known) { Json(response, 401, new { error = "登录已失效，请重新输入访问密码。" }); return; }
            if (request.HttpMethod == "GET" && path.Length == 1 && path[0] == "versions") {
                Json(response, 200, new { versions = Images().Select(file => new { id = IdOf(file), name = Path.GetFileNameWithoutExtension(file), size = new FileInfo(file).Length, ready = true }).ToArray() });
                return;
            }
            if (request.HttpMethod != "POST" || path.Length != 3 || path[0] != "versions") { Json(response, 404, new { error = "接口不存在。" }); return; }
            string image = Images().FirstOrDefault(file => IdOf(file) == path[1]);
            if (image == null) { Json(response, 404, new { error = "版本不存在，请刷新版本列表。" }); return; }
            string sha1 = HashOf(image);
            long size = new FileInfo(image).Length;
            if (path[2] == "prepare") {
                Json(response, 200, new { versionId = path[1], fileId = Path.GetFileName(image), fileName = Path.GetFileName(image), size = size, sha1 = sha1 });
            } else if (path[2] == "ticket") {
                // A ticket is only given for the file and hash that prepare named, so a client
                // never resumes onto a file that changed in between.
                if (!data.ContainsKey("file") || Convert.ToString(data["file"]) != Path.GetFileName(image) || !data.ContainsKey("sha1") || !string.Equals(Convert.ToString(data["sha1"]), sha1, StringComparison.OrdinalIgnoreCase)) { Json(response, 409, new { error = "镜像文件已变更，请刷新版本列表。" }); return; }
                string ticket = NewSecret();
                DateTime expires = DateTime.UtcNow.AddMinutes(5);
                lock (tickets) tickets[ticket] = new KeyValuePair<string, DateTime>(image, expires);
                Json(response, 200, new { url = request.Url.GetLeftPart(UriPartial.Authority) + "/files/" + ticket, size = size, sha1 = sha1, expires = expires.ToString("o") });
            } else Json(response, 404, new { error = "接口不存在。" });
        }

        private void Serve(HttpListenerRequest request, HttpListenerResponse response, string ticket)
        {
            KeyValuePair<string, DateTime> entry;
            bool valid;
            lock (tickets) valid = tickets.TryGetValue(ticket, out entry) && entry.Value > DateTime.UtcNow;
            if (!valid || request.HttpMethod != "GET") { response.StatusCode = 403; return; }
            using (FileStream input = new FileStream(entry.Key, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long length = input.Length, from, to;
                string[] range = (request.Headers["Range"] ?? "").Replace("bytes=", "").Split('-');
                // Only a closed range bytes=FROM-TO is served; a request with no Range header or
                // an open-ended range gets 416 here, where plain HTTP would send the whole file
                // with 200 or the rest of it.
                if (range.Length != 2 || !long.TryParse(range[0], out from) || !long.TryParse(range[1], out to) || from > to || to >= length) {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + length);
                    return;
                }
                response.StatusCode = 206;
                response.ContentType = "application/octet-stream";
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + length);
                response.ContentLength64 = to - from + 1;
                input.Position = from;
                byte[] buffer = new byte[1024 * 1024];
                for (long remain = to - from + 1; remain > 0;) {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remain));
                    if (read <= 0) break;
                    response.OutputStream.Write(buffer, 0, read);
                    remain -= read;
                }
            }
        }

        // The folder is read at each call, so images added or removed show up on the next request.
        private string[] Images() { return Directory.GetFiles(folder, "*.iso").OrderBy(file => file, StringComparer.Ordinal).ToArray(); }

        // The id is derived from the file name, so it stays the same across calls and is safe in a URL.
        private static string IdOf(string file) { using (SHA1 sha = SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(file))), 0, 8).Replace("-", "").ToLowerInvariant(); }

        private string HashOf(string file)
        {
            FileInfo info = new FileInfo(file);
            // Hashing a large image takes a while, so it is done again only when the file changed.
            string key = file + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            lock (hashes) if (hashes.ContainsKey(key)) return hashes[key];
            string hash;
            using (FileStream input = info.OpenRead()) using (SHA1 sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
            lock (hashes) hashes[key] = hash;
            return hash;
        }

        private static string NewSecret()
        {
            byte[] random = new byte[24];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            return BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        }

        private static void Json(HttpListenerResponse response, int status, object value)
        {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
