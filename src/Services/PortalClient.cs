/*
 * The client of the members' portal, a JSON API under /api/portal/ on the portal origin. Every
 * signed-in job of the program goes through it. The session token that sign-in returns is kept in
 * the ISessionStore handed to the constructor and sent as a bearer token; RestoreSessionAsync
 * reads it back. SessionIdentity names the current session and changes whenever the token does,
 * so callers can drop results that belong to an earlier account. A reply with a failure status
 * throws HttpRequestException carrying the status and the server's error text; a 401 on a signed-in
 * request means the portal rejected the session, which is then cleared. The areas (wallet, chat,
 * games, lotteries, Emby, avatars) live in the PortalClient.*.cs files beside this one.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient : IDisposable
{
    public const string DefaultOrigin = "https://app.mediaportal.example";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ISessionStore _store;
    private readonly Uri _origin;
    private readonly object _gate = new();
    private string? _token;

    public PortalClient(ISessionStore store) : this(store, null, null) { }

    /// <summary>
    /// origin replaces the portal origin (for a portal on another host); handler replaces the
    /// network, as the inspection modes and the tests do.
    /// </summary>
    public PortalClient(ISessionStore store, Uri? origin, HttpMessageHandler? handler)
    {
        _store = store;
        _origin = origin ?? new Uri(DefaultOrigin);
        // Redirects are not followed, so a login page or another host never receives the token.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelleNor/0.9");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// The session token, read from the store the first time it is needed; "" when signed out.
    /// </summary>
    private string Token
    {
        get { lock (_gate) return _token ??= _store.Read()?.Trim() ?? ""; }
    }

    /// <summary>
    /// "" while signed out, otherwise a short hash of the origin and the token: the same session
    /// keeps its identity across restarts, and a new or cleared session gets another.
    /// </summary>
    public string SessionIdentity => Token is { Length: > 0 } token
        ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_origin.Host + "|" + token)))[..16].ToLowerInvariant() : "";

    /// <summary>
    /// The portal host, for keys that must not mix data of two portals.
    /// </summary>
    public string ChatMediaHost => _origin.Host;
    public string SecretaryHost => _origin.Host;
    public string AvatarEnvironment => _origin.Host;

    /// <summary>
    /// The base of the public endpoints that answer without a session.
    /// </summary>
    public string SitePublicApi => new Uri(_origin, "/api/portal/public").AbsoluteUri;

    private Uri Endpoint(string path) => new(_origin, "/api/portal/" + path.TrimStart('/'));

    /// <summary>
    /// An address from the portal (relative, or absolute on the portal) resolved against the
    /// origin; null when it lands on another scheme, host or port, or carries user info.
    /// </summary>
    private string? OnOrigin(string value) =>
        !string.IsNullOrWhiteSpace(value) && Uri.TryCreate(_origin, value.Trim(), out var uri) && uri.Scheme == _origin.Scheme
        && string.Equals(uri.IdnHost, _origin.IdnHost, StringComparison.OrdinalIgnoreCase) && uri.Port == _origin.Port
        && uri.UserInfo.Length == 0 ? uri.AbsoluteUri : null;

    private void SetToken(string token)
    {
        lock (_gate)
        {
            _token = token;
            if (token.Length > 0) _store.Save(token); else _store.Clear();
        }
    }

    /// <summary>
    /// Forgets the session in memory only; the next call, or KeepAliveAsync, reads it again from
    /// the store.
    /// </summary>
    public void Drop()
    {
        lock (_gate) _token = null;
    }

    /// <summary>
    /// Sends a request built by create, with the session unless sessionAgnostic, and returns the
    /// response for the caller to read and dispose. A failure status throws; a 401 on a request
    /// that carried the session clears it.
    /// </summary>
    public async Task<HttpResponseMessage> LoadAsync(Func<HttpRequestMessage> create, CancellationToken token, bool sessionAgnostic = false)
    {
        using var request = create();
        var session = sessionAgnostic ? "" : Token;
        if (session.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            ClientDiagnostics.Capture("portal", error);
            throw;
        }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(token);
            if (response.StatusCode == HttpStatusCode.Unauthorized && session.Length > 0 && session == Token) SetToken("");
            throw new HttpRequestException(ErrorText(body, response.StatusCode), null, response.StatusCode);
        }
    }

    /// <summary>
    /// The server's "error" or "message" text when the body is JSON that has one.
    /// </summary>
    private static string ErrorText(string body, HttpStatusCode status)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.Text("error") is { Length: > 0 } error) return error;
            if (root.Text("message") is { Length: > 0 } message) return message;
        }
        catch (JsonException) { }
        return status == HttpStatusCode.Unauthorized ? "社区登录已失效，请重新登录。" : $"社区服务请求失败（HTTP {(int)status}）。";
    }

    /// <summary>
    /// One JSON exchange: body (if any) is serialized with web defaults, and the reply's root is
    /// returned cloned; an empty reply reads as an empty object.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken token, bool sessionAgnostic = false)
    {
        using var response = await LoadAsync(() => new HttpRequestMessage(method, Endpoint(path))
        {
            Content = body is null ? null : new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json")
        }, token, sessionAgnostic);
        var text = await response.Content.ReadAsStringAsync(token);
        using var document = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        return document.RootElement.Clone();
    }

    private Task<JsonElement> GetAsync(string path, CancellationToken token = default, bool sessionAgnostic = false) =>
        SendAsync(HttpMethod.Get, path, null, token, sessionAgnostic);

    private Task<JsonElement> PostAsync(string path, object? body, CancellationToken token = default) =>
        SendAsync(HttpMethod.Post, path, body ?? new { }, token);

    /// <summary>
    /// Raw bytes of a download such as a picture.
    /// </summary>
    private async Task<byte[]> BytesAsync(string path, CancellationToken token = default)
    {
        using var response = await LoadAsync(() => new HttpRequestMessage(HttpMethod.Get, Endpoint(path)), token);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Uploads data as a multipart file named "file" and returns the JSON reply.
    /// </summary>
    private async Task<JsonElement> UploadAsync(string path, byte[] data, string fileName, string contentType, CancellationToken token = default)
    {
        using var response = await LoadAsync(() =>
        {
            var file = new ByteArrayContent(data);
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return new HttpRequestMessage(HttpMethod.Post, Endpoint(path)) { Content = new MultipartFormDataContent { { file, "file", fileName } } };
        }, token);
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Reads the signed-in profile with the stored session. Without one it throws the 401 a
    /// rejected session gives, so callers treat both alike. showMagic asks for the magic balance.
    /// </summary>
    public async Task<PortalProfile> RestoreSessionAsync(CancellationToken token = default, bool showMagic = false)
    {
        if (Token.Length == 0) throw new HttpRequestException("尚未登录社区。", null, HttpStatusCode.Unauthorized);
        return PortalProfile.FromResponse(await GetAsync("session/profile" + (showMagic ? "?magic=1" : ""), token));
    }

    /// <summary>
    /// Asks the portal to send a sign-in code to the member's inbox on the site.
    /// </summary>
    public async Task<AuthStartResult> RequestCodeAsync(string uid, CancellationToken token = default)
    {
        var reply = await SendAsync(HttpMethod.Post, "auth/code", new { uid }, token, sessionAgnostic: true);
        return new AuthStartResult(reply.Text("displayName", "UID " + uid), (int)reply.Number("expiresIn", 300));
    }

    /// <summary>
    /// Trades the code for a session, which is stored, and returns the profile.
    /// </summary>
    public async Task<PortalProfile> VerifyCodeAsync(string uid, string code, CancellationToken token = default) =>
        await SignInAsync(await SendAsync(HttpMethod.Post, "auth/verify", new { uid, code }, token, sessionAgnostic: true));

    public async Task<TelegramChallenge> StartTelegramAsync(CancellationToken token = default)
    {
        var reply = await SendAsync(HttpMethod.Post, "auth/telegram", new { }, token, sessionAgnostic: true);
        var link = reply.Text("deepLink");
        if (!Uri.TryCreate(link, UriKind.Absolute, out var deepLink) || deepLink.Scheme is not ("https" or "tg"))
            throw new InvalidDataException("Telegram 登录链接无效。");
        return new TelegramChallenge(reply.Text("challenge"), deepLink, (int)reply.Number("expiresIn", 120));
    }

    /// <summary>
    /// Status is "pending", "confirmed", "expired" or "cancelled"; a confirmed challenge carries
    /// the session, which is stored, and the profile.
    /// </summary>
    public async Task<TelegramStatus> TelegramStatusAsync(string challenge, CancellationToken token = default)
    {
        var reply = await SendAsync(HttpMethod.Get, "auth/telegram/" + Uri.EscapeDataString(challenge), null, token, sessionAgnostic: true);
        var status = reply.Text("status", "pending");
        var error = reply.Text("error");
        return status == "confirmed"
            ? new TelegramStatus(status, await SignInAsync(reply), error)
            : new TelegramStatus(status, null, error);
    }

    private Task<PortalProfile> SignInAsync(JsonElement reply)
    {
        var session = reply.Text("token");
        if (session.Length == 0) throw new InvalidDataException("社区没有返回登录会话。");
        var profile = PortalProfile.FromResponse(reply);
        SetToken(session);
        return Task.FromResult(profile);
    }

    /// <summary>
    /// Ends the session on the portal when it can and always forgets it here.
    /// </summary>
    public async Task LogoutAsync(CancellationToken token = default)
    {
        try { if (Token.Length > 0) await PostAsync("session/logout", null, token); }
        catch (HttpRequestException) { }
        finally { SetToken(""); }
    }

    /// <summary>
    /// Confirms the stored session with the portal, taking a renewed token when the reply has one;
    /// false when there is none or the portal rejects it.
    /// </summary>
    public async Task<bool> KeepAliveAsync(CancellationToken token)
    {
        if (Token.Length == 0) return false;
        try
        {
            var reply = await PostAsync("session/keepalive", null, token);
            if (reply.Text("token") is { Length: > 0 } renewed) SetToken(renewed);
            return true;
        }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.Unauthorized) { return false; }
    }

    public void Dispose() => _http.Dispose();
}
