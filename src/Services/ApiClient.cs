/*
 * Wraps every HTTP exchange the app has with its back end: JSON calls, multipart uploads, raw
 * downloads and update manifests. Three HttpClient instances split the traffic. Interactive calls
 * and downloads use one handler with a 25 s limit. Uploads reuse that handler with no client limit
 * and carry their own 5-minute token. Long polls run on a separate handler, so a blocked poll does
 * not occupy a normal connection. The JSON calls go through SendAsync, which builds the address
 * with Url, attaches the bearer token and maps network, timeout and server failures to
 * ApiException. Token, BaseUrl and the private query-token flag are shared by every request, so
 * signing in or switching server changes all later calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LightVoice.Models;

namespace LightVoice.Services;

/// <summary>
/// An error the user should see, with an English message already worked out.
/// <see cref="Code"/> is the machine code the server sent ("too_large",
/// "forbidden", ...); empty when the failure happened on this side of the wire.
/// </summary>
public class ApiException : System.Exception
{
    /// <summary>
    /// Callers can branch on this code rather than on the message text; SendAsync fills it from the
    /// server's "error" field, or uses its own codes such as "timeout", "network" or
    /// "bad_response".
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Set only when the server answered with an ok:false envelope through SendAsync; failures
    /// raised before or without a parsed reply leave it null.
    /// </summary>
    public HttpStatusCode? Status { get; }

    /// <summary>
    /// The message is passed to Exception as-is, so whatever is given here is what the user reads.
    /// </summary>
    public ApiException(string code, string message, HttpStatusCode? status = null)
        : base(message)
    {
        Code = code;
        Status = status;
    }
}

/// <summary>
/// Talks to the LightVoice PHP back end.
///
/// Every call is a POST (or a small GET) of JSON to
/// <c>{server}/api/{script}.php?a={action}</c> with
/// <c>Authorization: Bearer {token}</c>. Replies are always
/// <c>{"ok":true,...}</c> or <c>{"ok":false,"error":"code"}</c>, answered with
/// HTTP 200 - the HTTP status is only a cross-check.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;       // normal calls + blocking polls
    private readonly HttpClient _pollHttp;   // same handler, just its own connection pool
    private readonly HttpClient _uploadHttp; // uploads: _http's pool, no whole-exchange limit
    /// <summary>
    /// Once set by the unauthorized fallback in SendAsync, it stays on for every later request,
    /// because Url appends the token to each address it builds, including uploads and downloads.
    /// </summary>
    private bool _useQueryToken;

    /// <summary>Bearer token; empty when signed out.</summary>
    public string? Token { get; set; }

    /// <summary>Normalised server base URL (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>
    /// Used for both reading and writing. No naming policy is set, so the snake_case member names
    /// of the anonymous request bodies go onto the wire exactly as written, while replies bind to
    /// model properties regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Takes its initial server address and token from Settings.Current, so a new instance is ready
    /// for signed-in calls without a separate setup step.
    /// </summary>
    public ApiClient()
    {
        // One connection stays warm: every TLS handshake against a PHP host is
        // 100-500 ms, which is exactly what made sends and channel switches drag.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = System.TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 6,
            ConnectTimeout = System.TimeSpan.FromSeconds(10),
        };
        // The 25 s limit covers the whole exchange, including reading the buffered body, because
        // SendAsync asks for ResponseContentRead.
        _http = new HttpClient(handler) { Timeout = System.TimeSpan.FromSeconds(25) };
        // Uploads set their own limit per request, which the 25 s above would cut short.
        _uploadHttp = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };

        // Long-poll connections get a pool of their own instead of queueing
        // behind requests while they block.
        var pollHandler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 2,
            ConnectTimeout = System.TimeSpan.FromSeconds(10),
        };
        // Polls and the uploads above set different timeouts, which is why each needs its own
        // HttpClient. The timeout is a property of the client, not of the handler.
        _pollHttp = new HttpClient(pollHandler)
        {
            // Server holds the request ~25-45 s; give it room, surface real hangs.
            Timeout = System.TimeSpan.FromSeconds(70),
        };
        // All clients send the same User-Agent and Accept headers, so the server sees polls and
        // normal calls alike.
        foreach (var client in new[] { _http, _pollHttp, _uploadHttp })
        {
            // Set once per client at construction; request messages built later inherit these
            // defaults and add only Authorization per request.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "LightVoice/" + App.VersionString);
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        // SetServer runs before Token is read, so BaseUrl is already normalised before any call
        // can be made.
        SetServer(Settings.Current.ServerUrl);
        Token = Settings.Current.Token;
    }

    /// <summary>
    /// Points the client at another server. Always assumes https: a bare address
    /// used to become <c>http://</c>, which then failed until the user guessed
    /// the right prefix.
    /// </summary>
    public void SetServer(string url)
    {
        // A null becomes an empty string, so BaseUrl is never null. Surrounding spaces and any
        // trailing slashes go, which keeps Url from producing a double slash before /api/.
        url = (url ?? "").Trim().TrimEnd('/');
        if (url.Length > 0 && !url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }
        BaseUrl = url;
    }

    /// <summary>
    /// Callers pass the script name with its .php extension. Example: script "channels.php", action
    /// "get" and query channel_id=7 give {BaseUrl}/api/channels.php?a=get&amp;channel_id=7.
    /// </summary>
    private string Url(string script, string action,
        IDictionary<string, string>? query = null)
    {
        var sb = new StringBuilder(BaseUrl).Append("/api/").Append(script)
            .Append("?a=").Append(action);
        if (query != null)
        {
            foreach (var kv in query)
            {
                // Keys and values are percent-escaped, but the action is appended raw, so it must
                // already be URL-safe; every caller passes a fixed lowercase word.
                sb.Append('&').Append(System.Uri.EscapeDataString(kv.Key))
                  .Append('=').Append(System.Uri.EscapeDataString(kv.Value));
            }
        }
        // Read on every call, so flipping _useQueryToken in SendAsync takes effect on the very
        // next URL built, including the retry of the same request.
        if (_useQueryToken && !string.IsNullOrEmpty(Token))
        {
            sb.Append("&token=").Append(System.Uri.EscapeDataString(Token));
        }
        return sb.ToString();
    }

    // ---- core -------------------------------------------------------------

    private async Task<T> SendAsync<T>(HttpMethod method, string script, string action,
        object? body = null, IDictionary<string, string>? query = null,
        bool isPoll = false, CancellationToken ct = default)
        where T : ApiEnvelope, new()
    {
        // Fails before any network work, so an unset server produces a clear message instead of an
        // invalid-URI error from HttpClient.
        if (string.IsNullOrEmpty(BaseUrl))
        {
            throw new ApiException("no_server", "The server address is not set.");
        }

        // Polls go to the separate 70 s client. Everything else shares the 25 s client, so a long
        // poll blocking for tens of seconds is not cut off by the shorter limit.
        var client = isPoll ? _pollHttp : _http;
        var triedQueryFallback = false;

        // At most two passes. The second happens only when the first was refused as unauthorized
        // and the query-token fallback is switched on. Any other ok:false reply throws on the
        // first pass.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A fresh request is built on each pass because an HttpRequestMessage cannot be sent
            // twice, and the URL must be rebuilt to pick up the query token.
            using var req = new HttpRequestMessage(method, Url(script, action, query));
            if (!string.IsNullOrEmpty(Token))
            {
                // The header is still sent on the fallback pass; the query token is added
                // alongside it, not instead of it.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            }
            if (body != null)
            {
                // The body is serialised again on each pass, so a retried request carries
                // identical content.
                req.Content = new StringContent(
                    JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage res;
            try
            {
                // The reply body is fully buffered here, so the ReadAsStringAsync below only reads
                // memory and the client timeout has already covered the download.
                res = await client.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException when the caller's token is not cancelled means the
                // client's own Timeout fired: 25 s for normal calls, 70 s for polls. A
                // caller-driven cancel is not caught and propagates as is.
                throw new ApiException("timeout", "The server did not respond in time.");
            }
            catch (HttpRequestException e)
            {
                // DNS, connection and TLS failures arrive as HttpRequestException; the library's
                // message is appended so the user sees the underlying cause.
                throw new ApiException("network", "Cannot reach the server: " + e.Message);
            }
            using (res)
            {
                // The HTTP status is not checked before parsing. A JSON envelope is trusted even
                // on a non-2xx status, and the status only feeds the messages and the final
                // exception.
                var text = await res.Content.ReadAsStringAsync(ct);
                var status = (int)res.StatusCode;
                var where = script + "?a=" + action;
                // A BOM or zero-width space before the JSON would make text[0] and the
                // deserialiser fail. Example: a reply starting with U+FEFF then {"ok":true} is cut
                // to {"ok":true} before the checks below.
                text = text.TrimStart('\uFEFF', '\u200B').TrimStart();

                // An empty / non-JSON body is almost always a server-side fault
                // that PHP aborted before it could print an error (a duplicate
                // function from a partial upload, a fatal in a required file).
                if (string.IsNullOrWhiteSpace(text))
                {
                    Log.Error($"Server returned an empty response (HTTP {status}) from {where}");
                    // With an empty body, a 5xx status points to a PHP crash on the server, while
                    // a lower status gets the plain empty-response message.
                    if (status >= 500)
                    {
                        throw new ApiException("server_error",
                            $"The server aborted the request (HTTP {status}) without an error message. " +
                            "Usually this means a PHP file on the server is outdated or was uploaded " +
                            "incompletely. Open /api/check.php in a browser.");
                    }
                    throw new ApiException("empty_response",
                        $"The server returned an empty response (HTTP {status}).");
                }

                // Safe to index because the empty case has already thrown. A leading '<' is taken
                // as an HTML page from the host, for example an error or login page, rather than
                // the API.
                if (text[0] == '<')
                {
                    Log.Warn($"Server returned HTML (HTTP {status}) from {where}");
                    throw new ApiException("bad_response",
                        $"The server returned HTML instead of data (HTTP {status}). " +
                        "Is the address right, and is the host blocking this request? " +
                        "Check /api/check.php.");
                }

                T? result;
                try
                {
                    result = JsonSerializer.Deserialize<T>(text, Json);
                }
                catch (JsonException e)
                {
                    // Only the first 200 characters go to the log, so a large HTML or error dump
                    // does not flood it while still showing what came back.
                    var head = text.Length > 200 ? text.Substring(0, 200) : text;
                    Log.Error($"Invalid JSON from {where} (HTTP {status}): {e.Message}\n    starts with: {head}");
                    throw new ApiException("bad_response",
                        $"Could not read the server response (HTTP {status}). " +
                        "More detail is in the log: Settings > Open log.");
                }
                // Deserialize returns null for the literal JSON null, which would otherwise pass
                // the ok check as a null reference.
                if (result is null)
                {
                    throw new ApiException("bad_response", "The server returned an empty response.");
                }
                if (result.Ok)
                {
                    // Reaching success with this flag set means the query-token retry worked. The
                    // flag stays on, so later calls skip the failed header-only attempt.
                    if (triedQueryFallback)
                    {
                        Log.Warn("The host strips the Authorization header - falling back to a query token.");
                    }
                    return result;
                }

                // Some hosts strip the Authorization header; retry once with the
                // token as a query parameter.
                if (result.Error == "unauthorized" && !_useQueryToken &&
                    !string.IsNullOrEmpty(Token) && attempt == 0)
                {
                    _useQueryToken = true;
                    triedQueryFallback = true;
                    continue;
                }
                // Reached when the query-token retry was refused as well, so the header was never
                // the problem.
                if (result.Error == "unauthorized" && triedQueryFallback)
                {
                    // The token is genuinely bad. Put the flag back so a later
                    // valid login on the same server starts on the fast path.
                    _useQueryToken = false;
                }
                // The server's error code and message pass through unchanged, and here the HTTP
                // status is attached for callers that want it.
                throw new ApiException(result.Error ?? "error",
                    result.Message ?? "Tundmatu viga serverist.", res.StatusCode);
            }
        }
        throw new ApiException("error", "The request failed.");
    }

    /// <summary>
    /// Post and Get fix the method and leave polling off, so every typed call below goes through
    /// the normal client and the shared error handling.
    /// </summary>
    private Task<T> Post<T>(string script, string action, object? body = null,
        CancellationToken ct = default) where T : ApiEnvelope, new() =>
        SendAsync<T>(HttpMethod.Post, script, action, body, null, false, ct);

    /// <summary>
    /// GET sends no body; its parameters travel only as query pairs escaped by Url.
    /// </summary>
    private Task<T> Get<T>(string script, string action,
        IDictionary<string, string>? query = null,
        CancellationToken ct = default) where T : ApiEnvelope, new() =>
        SendAsync<T>(HttpMethod.Get, script, action, null, query, false, ct);

    // ---- auth -------------------------------------------------------------

    public async Task<AuthResult> RegisterAsync(string email, string password,
        string displayName, string? inviteCode, CancellationToken ct = default)
    {
        // The machine name is sent as the device label. A missing invite code is sent as an empty
        // string rather than null, so the field is always present.
        var res = await Post<AuthResult>("auth.php", "register", new
        {
            email,
            password,
            display_name = displayName,
            invite_code = inviteCode ?? "",
            device = System.Environment.MachineName,
        }, ct);
        // Only a non-empty token replaces the current one, so a reply without a token leaves the
        // existing session in place. Only the in-memory Token property is updated here.
        if (!string.IsNullOrEmpty(res.Token))
        {
            Token = res.Token;
        }
        return res;
    }

    public async Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Same device label as registration, so the server sees one name per machine.
        var res = await Post<AuthResult>("auth.php", "login", new
        {
            email,
            password,
            device = System.Environment.MachineName,
        }, ct);
        if (!string.IsNullOrEmpty(res.Token))
        {
            Token = res.Token;
        }
        return res;
    }

    /// <summary>
    /// Takes no parameters; the identity comes entirely from the stored token.
    /// </summary>
    public Task<MeResult> MeAsync(CancellationToken ct = default) =>
        Get<MeResult>("auth.php", "me", ct: ct);

    /// <summary>
    /// Local sign-out always completes: any exception from the server call, including a
    /// cancellation, is logged and swallowed before the token is cleared.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            await Post<ApiEnvelope>("auth.php", "logout", ct: ct);
        }
        catch (System.Exception e)
        {
            Log.Warn("Server-side sign-out failed: " + e.Message);
        }
        // With no token, later requests carry neither the Authorization header nor the query
        // token.
        Token = null;
    }

    /// <summary>
    /// The reply is read as an AuthResult, so the updated profile comes back in the same shape as a
    /// sign-in.
    /// </summary>
    public Task<AuthResult> UpdateProfileAsync(string displayName, CancellationToken ct = default) =>
        Post<AuthResult>("auth.php", "profile", new { display_name = displayName }, ct);

    public Task<ApiEnvelope> ChangePasswordAsync(string current, string @new, CancellationToken ct = default) =>
        Post<ApiEnvelope>("auth.php", "password", new
        {
            current_password = current,
            new_password = @new,
        }, ct);

    // ---- channels ---------------------------------------------------------

    public Task<ChannelListResult> ListChannelsAsync(CancellationToken ct = default) =>
        Get<ChannelListResult>("channels.php", "list", ct: ct);

    /// <summary>
    /// A null topic is sent as an empty string so the field is always present in the JSON.
    /// </summary>
    public Task<ChannelResult> CreateChannelAsync(string name, string topic, CancellationToken ct = default) =>
        Post<ChannelResult>("channels.php", "create", new { name, topic = topic ?? "" }, ct);

    /// <summary>
    /// Numeric ids are turned into strings with ToString() for the query, unlike POST bodies, where
    /// they stay JSON numbers.
    /// </summary>
    public Task<ChannelResult> GetChannelAsync(int channelId, CancellationToken ct = default) =>
        Get<ChannelResult>("channels.php", "get",
            new Dictionary<string, string> { ["channel_id"] = channelId.ToString() }, ct);

    /// <summary>
    /// Name and topic are sent together, with a null topic as an empty string, so the call always
    /// carries both values.
    /// </summary>
    public Task<ChannelResult> RenameChannelAsync(int channelId, string name, string topic,
        CancellationToken ct = default) =>
        Post<ChannelResult>("channels.php", "rename", new
        {
            channel_id = channelId,
            name,
            topic = topic ?? "",
        }, ct);

    /// <summary>
    /// Returns only the bare envelope; a caller learns nothing beyond success, and failure arrives
    /// as an ApiException.
    /// </summary>
    public Task<ApiEnvelope> DeleteChannelAsync(int channelId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("channels.php", "delete", new { channel_id = channelId }, ct);

    public Task<ApiEnvelope> LeaveChannelAsync(int channelId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("channels.php", "leave", new { channel_id = channelId }, ct);

    /// <summary>
    /// Both ids are needed: the channel scopes the action and the user is the member acted on.
    /// </summary>
    public Task<ApiEnvelope> KickAsync(int channelId, int userId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("channels.php", "kick", new { channel_id = channelId, user_id = userId }, ct);

    /// <summary>
    /// The role string is passed through unchecked; which values are accepted is decided by the
    /// server.
    /// </summary>
    public Task<ChannelResult> SetRoleAsync(int channelId, int userId, string role,
        CancellationToken ct = default) =>
        Post<ChannelResult>("channels.php", "set_role", new
        {
            channel_id = channelId,
            user_id = userId,
            role,
        }, ct);

    /// <summary>
    /// A null email becomes an empty string. Uses and expiry hours are sent as plain integers, so
    /// their limits are left to the server.
    /// </summary>
    public Task<InviteResult> CreateInviteAsync(int channelId, string? email, int uses, int expiresHours,
        CancellationToken ct = default) =>
        Post<InviteResult>("channels.php", "invite_create", new
        {
            channel_id = channelId,
            email = email ?? "",
            uses,
            expires_hours = expiresHours,
        }, ct);

    /// <summary>
    /// The channel id goes as a query parameter because this is a GET.
    /// </summary>
    public Task<InviteListResult> ListInvitesAsync(int channelId, CancellationToken ct = default) =>
        Get<InviteListResult>("channels.php", "invite_list",
            new Dictionary<string, string> { ["channel_id"] = channelId.ToString() }, ct);

    /// <summary>
    /// Addressed by invite id alone, without a channel id.
    /// </summary>
    public Task<ApiEnvelope> RevokeInviteAsync(int inviteId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("channels.php", "invite_revoke", new { invite_id = inviteId }, ct);

    /// <summary>
    /// Joining by code returns the channel, so the caller can show it without another fetch.
    /// </summary>
    public Task<ChannelResult> JoinByCodeAsync(string code, CancellationToken ct = default) =>
        Post<ChannelResult>("channels.php", "join", new { code }, ct);

    // ---- messages ---------------------------------------------------------

    public Task<MessageListResult> ListMessagesAsync(int channelId, long beforeId = 0, int limit = 50,
        CancellationToken ct = default) =>
        Get<MessageListResult>("messages.php", "list", new Dictionary<string, string>
        {
            ["channel_id"] = channelId.ToString(),
            ["before_id"] = beforeId.ToString(),
            ["limit"] = limit.ToString(),
        }, ct);

    /// <summary>
    /// The text is sent as given; attachments go through UploadAsync instead.
    /// </summary>
    public Task<MessageResult> SendMessageAsync(int channelId, string body, CancellationToken ct = default) =>
        Post<MessageResult>("messages.php", "send", new { channel_id = channelId, body }, ct);

    /// <summary>
    /// Message ids are long, unlike the int channel and user ids.
    /// </summary>
    public Task<ApiEnvelope> DeleteMessageAsync(long messageId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("messages.php", "delete", new { message_id = messageId }, ct);

    /// <summary>
    /// Uploads a file as its own message, as a multipart form with the message
    /// fields beside the file. <paramref name="progress"/> receives 0-1 as the
    /// bytes go out, so the UI can show it while a large upload is in flight.
    /// </summary>
    public async Task<MessageResult> UploadAsync(int channelId, string? body, string filePath,
        string fileName, int width, int height, System.IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Bypasses SendAsync, so this method repeats the server check, header setup and reply
        // parsing itself, but without the unauthorized retry.
        if (string.IsNullOrEmpty(BaseUrl))
        {
            throw new ApiException("no_server", "The server address is not set.");
        }

        // The file stays open until the method returns, so the multipart content can stream from
        // it while the request is sent.
        await using var file = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent
        {
            { new StringContent(channelId.ToString()), "channel_id" },
            { new StringContent(body ?? ""), "body" },
            { new StringContent(width.ToString()), "width" },
            { new StringContent(height.ToString()), "height" },
        };
        // Only the file part is wrapped for progress reporting; the small text fields go out
        // without updating progress.
        var fileContent = new ProgressStreamContent(file, progress);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(fileContent, "file", fileName);
        // Url still appends the query token when the fallback flag was switched on by an earlier
        // normal call.
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("upload.php", "send"));
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        req.Content = content;

        HttpResponseMessage res;
        try
        {
            // An upload gets its own 5-minute limit on top of the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels when either the caller cancels or 5 minutes pass.
            // _uploadHttp has no timeout of its own, so this is the only time limit on an upload.
            timeout.CancelAfter(System.TimeSpan.FromMinutes(5));
            res = await _uploadHttp.SendAsync(req, HttpCompletionOption.ResponseContentRead, timeout.Token);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token is not cancelled here, so the linked 5-minute limit fired. A
            // caller's own cancel propagates unchanged.
            throw new ApiException("timeout", "The upload took too long and was cancelled.");
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("network", "Cannot reach the server: " + e.Message);
        }
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            var status = (int)res.StatusCode;
            text = text.TrimStart('\uFEFF').TrimStart();

            // An empty upload reply has two outcomes: HTTP 413 becomes "too_large", which callers
            // can show as a size problem, and any other status becomes a generic server_error.
            if (string.IsNullOrWhiteSpace(text))
            {
                // A 413 from a proxy, or a silent 403 from the host's WAF, which
                // never tells PHP about the request at all.
                if (status == 413)
                {
                    throw new ApiException("too_large", "The server rejected the file as too large.");
                }
                throw new ApiException("server_error",
                    $"The server aborted the upload (HTTP {status}).");
            }

            // Unlike SendAsync, nothing is logged here; the message alone points to a size limit
            // on the host.
            if (text[0] == '<')
            {
                throw new ApiException("bad_response",
                    $"The server returned HTML instead of data (HTTP {status}). " +
                    "The file may be larger than the host allows.");
            }

            MessageResult? result;
            try
            {
                result = JsonSerializer.Deserialize<MessageResult>(text, Json);
            }
            catch (JsonException)
            {
                throw new ApiException("bad_response", "Could not read the server response.");
            }
            if (result is null)
            {
                throw new ApiException("bad_response", "Empty response.");
            }
            // Errors carry no HTTP status here, unlike the ones thrown by SendAsync.
            if (!result.Ok)
            {
                throw new ApiException(result.Error ?? "error",
                    result.Message ?? "Upload failed.");
            }
            return result;
        }
    }

    /// <summary>Streams an attachment to disk.</summary>
    public async Task DownloadAttachmentAsync(long attachmentId, string destination,
        CancellationToken ct = default)
    {
        // The address goes through Url, so the query token is included when the fallback is
        // active.
        var url = Url("file.php", "get", new Dictionary<string, string>
        {
            ["id"] = attachmentId.ToString(),
        });
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // below instead of being buffered in memory.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Failures here surface as HttpRequestException or TaskCanceledException, not
        // ApiException, because this method does not use SendAsync's error mapping.
        res.EnsureSuccessStatusCode();

        // A bare file name has no directory part, so CreateDirectory is skipped rather than given
        // an empty path.
        var dir = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        // File.Create replaces any existing file at the destination.
        await using var dst = File.Create(destination);
        await src.CopyToAsync(dst, ct);
    }

    // ---- avatars ----------------------------------------------------------

    /// <summary>
    /// Uploads a square-cropped JPEG as the caller's own avatar. Returns the
    /// file name to store in the profile.
    /// </summary>
    public async Task<string?> UploadAvatarAsync(string filePath, CancellationToken ct = default)
    {
        // Same pattern as UploadAsync but without progress reporting or the 5-minute token, so the
        // 25 s limit of _http applies to the whole upload.
        if (string.IsNullOrEmpty(BaseUrl))
        {
            throw new ApiException("no_server", "The server address is not set.");
        }

        await using var file = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part is always named avatar.jpg, whatever the local file is called.
        content.Add(fileContent, "file", "avatar.jpg");
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("avatar.php", "upload"));
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        req.Content = content;

        HttpResponseMessage res;
        try
        {
            // Only HttpRequestException is mapped here; a timeout or cancellation propagates as
            // TaskCanceledException.
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("network", "Cannot reach the server: " + e.Message);
        }
        using (res)
        {
            // The BOM and surrounding spaces are trimmed before the empty and HTML checks, as in
            // the other parsers.
            var text = (await res.Content.ReadAsStringAsync(ct)).TrimStart('\uFEFF').TrimStart();
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ApiException("server_error",
                    $"The server aborted the upload (HTTP {(int)res.StatusCode}).");
            }
            if (text[0] == '<')
            {
                throw new ApiException("bad_response",
                    $"The server returned HTML instead of data (HTTP {(int)res.StatusCode}).");
            }

            AvatarResult? result;
            try
            {
                result = JsonSerializer.Deserialize<AvatarResult>(text, Json);
            }
            catch (JsonException)
            {
                throw new ApiException("bad_response", "Could not read the server response.");
            }
            if (result is null)
            {
                throw new ApiException("bad_response", "Empty response.");
            }
            if (!result.Ok)
            {
                throw new ApiException(result.Error ?? "error",
                    result.Message ?? "Upload failed.");
            }
            // May be null when the server's reply carries no avatar field even though it reported
            // success.
            return result.Avatar;
        }
    }

    /// <summary>
    /// A bodiless POST; the server knows whose avatar to remove from the token.
    /// </summary>
    public Task<ApiEnvelope> RemoveAvatarAsync(CancellationToken ct = default) =>
        Post<ApiEnvelope>("avatar.php", "remove", ct: ct);

    /// <summary>
    /// Downloads a member's avatar. Returns <c>null</c> when they have none or
    /// it may not be seen.
    /// </summary>
    public async Task<byte[]?> DownloadAvatarAsync(int userId, CancellationToken ct = default)
    {
        // The user id goes in a parameter named u.
        var url = Url("avatar.php", "get", new Dictionary<string, string>
        {
            ["u"] = userId.ToString(),
        });
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        // Both missing and forbidden avatars give null, so callers draw a placeholder instead of
        // handling an error.
        if (res.StatusCode == HttpStatusCode.NotFound || res.StatusCode == HttpStatusCode.Forbidden)
        {
            return null;
        }
        // Any other non-success status throws HttpRequestException, which is not turned into an
        // ApiException.
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    // ---- poll / signalling ------------------------------------------------

    /// <summary>
    /// The blocking poll request goes through the poll client so it does not
    /// hold up the interactive connection pool.
    /// </summary>
    public Task<PollResult> PollAsync(int channelId, long sinceMsg, long sinceSig,
        bool inVoice, bool muted, bool deafened, bool speaking, bool wait,
        CancellationToken ct = default) =>
        SendAsync<PollResult>(HttpMethod.Post, "poll.php", "poll", new
        {
            channel_id = channelId,
            since_msg = sinceMsg,
            since_sig = sinceSig,
            in_voice = inVoice ? 1 : 0,
            muted = muted ? 1 : 0,
            deafened = deafened ? 1 : 0,
            speaking = speaking ? 1 : 0,
            wait = wait ? 1 : 0,
        }, null, true, ct);

    /// <summary>
    /// The payload object is serialised nested inside the body with the same options, so its own
    /// member names also go out as written.
    /// </summary>
    public Task<ApiEnvelope> SendSignalAsync(int channelId, int to, string kind, object payload,
        CancellationToken ct = default) =>
        Post<ApiEnvelope>("signal.php", "send", new
        {
            channel_id = channelId,
            to,
            kind,
            payload,
        }, ct);

    /// <summary>Several signals in one request; each needs <c>to</c> and <c>kind</c>.</summary>
    public Task<ApiEnvelope> SendSignalBatchAsync(int channelId, object signals,
        CancellationToken ct = default) =>
        Post<ApiEnvelope>("signal.php", "batch", new { channel_id = channelId, signals }, ct);

    /// <summary>
    /// Carries only the channel id; any further state is left to the server.
    /// </summary>
    public Task<ApiEnvelope> ByeAsync(int channelId, CancellationToken ct = default) =>
        Post<ApiEnvelope>("signal.php", "bye", new { channel_id = channelId }, ct);

    // ---- updates ----------------------------------------------------------

    /// <summary>
    /// Fetches an update manifest. The URL may already carry the query string a
    /// PHP launcher needs, so this client must not append its own.
    /// </summary>
    public async Task<UpdateManifest> FetchManifestAsync(string url, CancellationToken ct = default)
    {
        string text;
        try
        {
            // GetStringAsync throws HttpRequestException on a non-success status as well as on
            // network errors, so both end up as "network".
            text = await _http.GetStringAsync(url, ct);
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("network", "Could not fetch the update file: " + e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException("timeout", "The update server did not respond.");
        }

        // A leading BOM or zero-width space, which some hosts emit, would make
        // the manifest unreadable.
        text = text.TrimStart('\uFEFF', '\u200B').TrimStart();

        try
        {
            // The null-forgiving operator means a body of the literal JSON null yields a null
            // manifest instead of an exception.
            return JsonSerializer.Deserialize<UpdateManifest>(text, Json)!;
        }
        catch (JsonException e)
        {
            // Not a network failure - the host answered and what came back was not
            // manifest JSON, which means the URL is wrong.
            Log.Warn("The update manifest is not valid JSON: " + e.Message);
            throw new ApiException("bad_response", "The update file is invalid.");
        }
    }

    /// <summary>The client used for raw downloads (avatars, attachments).</summary>
    public HttpClient RawClient => _http;
}
