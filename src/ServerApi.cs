/*
 * Client for the configuration service's JSON API. Request is the shared path for every call: it
 * adds a bearer token once Login has stored one, sends a GET or a JSON POST, and turns errors into
 * exceptions carrying the service's message. A 401 clears the token. ServerTickets uses the same
 * client to fetch download tickets for a prepared install.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuickInstall
{
    public sealed class ServerApi : IDisposable
    {
        public const string Production = "https://service.example";
        private readonly string endpoint;
        private readonly HttpClient http;
        public string Token { get; private set; }
        public ServerApi(string endpoint)
        {
            var uri = new Uri(endpoint);
            // Plain http is accepted only for loopback addresses; any other non-https scheme
            // throws.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new ArgumentException("后台地址必须使用 HTTPS。");
            // Trailing slashes are removed so the endpoint joins cleanly with "/api/client/" in
            // Request.
            this.endpoint = endpoint.TrimEnd('/');
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AnsysInstaller/2.0");
        }
        public async Task<T> Request<T>(string path, object data, CancellationToken cancel)
        {
            // A null payload means GET; any non-null object, even an empty one, makes it a POST
            // with a JSON body.
            using (var message = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, endpoint + "/api/client/" + path))
            {
                if (Token != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
                if (data != null) message.Content = new StringContent(new JavaScriptSerializer().Serialize(data), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(message, cancel).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string reason = "无法连接配置服务，请检查网络或稍后重试。";
                        // Uses the body's "error" field as the message when present. A body that
                        // is not JSON keeps the generic message.
                        try { var error = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(body); if (error.ContainsKey("error")) reason = Convert.ToString(error["error"]); } catch { }
                        // The token is dropped before throwing, so later calls go out without
                        // authorization until Login runs again.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { Token = null; throw new LoginRequiredException(reason); }
                        throw new IOException(reason);
                    }
                    // Parse failures are wrapped so callers can tell an unreadable reply apart
                    // from a network error.
                    try { return new JavaScriptSerializer().Deserialize<T>(body); }
                    catch (Exception error) { throw new InvalidDataException("后台返回的数据无法识别。", error); }
                }
            }
        }
        public async Task Login(string password, CancellationToken cancel)
        {
            var result = await Request<LoginResult>("login", new { password = password }, cancel).ConfigureAwait(false);
            // A success status with an empty token is still treated as a failed login.
            if (string.IsNullOrEmpty(result.Token)) throw new IOException("登录失败，后台未返回会话。");
            Token = result.Token;
        }
        public async Task<Release[]> Versions(CancellationToken cancel)
        {
            var result = await Request<ReleaseList>("versions", null, cancel).ConfigureAwait(false);
            // A reply without a versions array becomes an empty list, so callers never get null.
            return result.Versions ?? new Release[] { };
        }
        /// <summary>
        /// Passes an empty object so the request is sent as a POST.
        /// </summary>
        public Task<InstallConfig> Prepare(string id, CancellationToken cancel) { return Request<InstallConfig>("versions/" + id + "/prepare", new { }, cancel); }
        /// <summary>
        /// Only forgets the token locally; no request is sent.
        /// </summary>
        public void Logout() { Token = null; }
        public void Dispose() { http.Dispose(); }
    }

    public sealed class ServerTickets : ITicketSource
    {
        private readonly ServerApi api;
        private readonly InstallConfig config;
        public ServerTickets(ServerApi api, InstallConfig config) { this.api = api; this.config = config; }
        public async Task<DownloadTicket> GetAsync(CancellationToken cancel)
        {
            // Each call makes a fresh request, posting the configured file id and SHA-1 for the
            // version.
            var response = await api.Request<TicketResponse>("versions/" + config.VersionId + "/ticket", new { file = config.FileId, sha1 = config.Sha1 }, cancel).ConfigureAwait(false);
            DateTimeOffset expires;
            // When the expiry is missing or cannot be parsed, the ticket is treated as valid for
            // 15 minutes from now.
            if (!DateTimeOffset.TryParse(response.Expires, out expires)) expires = DateTimeOffset.UtcNow.AddMinutes(15);
            return new DownloadTicket { Url = response.Url, Size = response.Size, Sha1 = response.Sha1, Expires = expires };
        }
        /// <summary>
        /// Expires arrives as text and is parsed in GetAsync rather than by the serializer.
        /// </summary>
        public sealed class TicketResponse { public string Url { get; set; } public long Size { get; set; } public string Sha1 { get; set; } public string Expires { get; set; } }
    }

    // The service's JSON bodies; JavaScriptSerializer fills public properties by name.
    public sealed class Release { public string Id { get; set; } public string Name { get; set; } public long Size { get; set; } public bool Ready { get; set; } }
    /// <summary>
    /// Versions is null when the reply omits it; Versions() handles that case.
    /// </summary>
    public sealed class ReleaseList { public Release[] Versions { get; set; } }
    public sealed class LoginResult { public string Token { get; set; } }

    // Thrown on 401 so the window can return to the login screen with the service's message.
    public sealed class LoginRequiredException : Exception { public LoginRequiredException(string message) : base(message) { } }
}
