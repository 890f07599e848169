// stubs/Server: a stand-in for the LightVoice chat back end, so that the client can be started and
// tried on this machine. It is not the real server: one process, every account, channel, message
// and file kept in memory and gone when it stops.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:8080
// It answers {server}/api/{script}.php?a={action} as ApiClient calls it, and serves the files in
// its updates/ folder under /updates/ as they are.
using System.Text.Json;
using LightVoice.Stub;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = new ChatStore();

var updates = Path.Combine(builder.Environment.ContentRootPath, "updates");
Directory.CreateDirectory(updates);
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updates),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true,
});

app.MapMethods("/api/{script}", ["GET", "POST"], async (HttpContext http, string script) =>
{
    try
    {
        var call = await Call.ReadAsync(http, store);
        return await store.HandleAsync(call, script + "?a=" + http.Request.Query["a"], http.RequestAborted);
    }
    catch (ApiError e)
    {
        return Results.Json(new { ok = false, error = e.Code, message = e.Message }, statusCode: e.Status);
    }
});

app.Run();

namespace LightVoice.Stub
{
    /// <summary>An error reply: HTTP 200 with its code unless a status is given.</summary>
    public sealed class ApiError(string code, string message, int status = 200) : Exception(message)
    {
        public string Code { get; } = code;
        public int Status { get; } = status;
    }

    /// <summary>One request's arguments, from its JSON body, form or query string, and its caller.</summary>
    public sealed class Call
    {
        private JsonElement _body;
        private IFormCollection? _form;
        private IQueryCollection _query = QueryCollection.Empty;

        public string Token { get; private init; } = "";
        public User? Me { get; private init; }
        /// <summary>The signed-in caller; HTTP 401 when the token is missing or unknown.</summary>
        public User User => Me ?? throw new ApiError("unauthorized", "Palun logi uuesti sisse.", 401);
        public byte[]? File { get; private set; }
        public string FileName { get; private set; } = "";

        public static async Task<Call> ReadAsync(HttpContext http, ChatStore store)
        {
            var req = http.Request;
            var auth = req.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ") ? auth[7..] : req.Query["token"].ToString();
            var call = new Call { _query = req.Query, Token = token, Me = store.ByToken(token) };
            if (req.HasJsonContentType())
            {
                try
                {
                    using var doc = await JsonDocument.ParseAsync(req.Body);
                    call._body = doc.RootElement.Clone();
                }
                catch (JsonException) { throw new ApiError("bad_request", "Päring on vigane."); }
            }
            else if (req.HasFormContentType)
            {
                call._form = await req.ReadFormAsync();
                if (call._form.Files["file"] is { } file)
                {
                    using var buffer = new MemoryStream();
                    await file.CopyToAsync(buffer);
                    call.File = buffer.ToArray();
                    call.FileName = Path.GetFileName(file.FileName);
                }
            }
            return call;
        }

        public JsonElement Body => _body;

        public JsonElement Json(string name) =>
            _body.ValueKind == JsonValueKind.Object && _body.TryGetProperty(name, out var v) ? v : default;

        public string Str(string name) => Json(name) switch
        {
            { ValueKind: JsonValueKind.String } v => v.GetString()!,
            { ValueKind: JsonValueKind.Undefined } => _form?[name].ToString() is { Length: > 0 } f ? f : _query[name].ToString(),
            var v => v.GetRawText(),
        };

        public long Long(string name) => long.TryParse(Str(name), out var n) ? n : 0;
        public int Int(string name) => (int)Math.Clamp(Long(name), int.MinValue, int.MaxValue);
    }
}
