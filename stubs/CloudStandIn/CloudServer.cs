// Stand-in for the two servers EvvoDex talks to, on loopback only:
//  - Google Sheets REST v4 values.get / values.update / values.append over SheetStore (401 without
//    a token this server issued; licence cells H–K are never written over HTTP);
//  - the token endpoint a service-account key's token_uri points at (a sign-in stand-in: any
//    signed JWT-bearer assertion gets a token, whatever its aud);
//  - the update share: files of a folder under the URL forms AppUpdateService tries.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _tokens = new();
    private readonly string _shareDir;
    private readonly string _shareToken;

    public SheetStore Store { get; }
    public string BaseUrl { get; }

    public CloudServer(int port, string dataFile, string shareDir, string shareToken, string spreadsheetId)
    {
        Store = new SheetStore(dataFile, spreadsheetId);
        _shareDir = shareDir;
        _shareToken = shareToken;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            var raw = ctx.Request.RawUrl ?? "/";
            var path = raw.Split('?')[0];
            if (path == "/token" && ctx.Request.HttpMethod == "POST") Token(ctx);
            else if (path.StartsWith("/v4/spreadsheets/")) Sheets(ctx, path["/v4/spreadsheets/".Length..]);
            else Share(ctx, path, ctx.Request.QueryString["files"]);
        }
        catch (SheetStore.SheetException ex)
        {
            // Error bodies carry only code and message, whereas the Google API error object also
            // has a status name such as NOT_FOUND, which a client reading it finds missing here.
            Reply(ctx, ex.Status, new JsonObject { ["error"] = new JsonObject { ["code"] = ex.Status, ["message"] = ex.Message } });
        }
        catch (Exception ex)
        {
            Reply(ctx, 500, new JsonObject { ["error"] = new JsonObject { ["code"] = 500, ["message"] = ex.Message } });
        }
    }

    private void Token(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var form = reader.ReadToEnd().Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        // Only the grant type and a three-part dotted assertion are checked, and the JWT
        // signature, issuer, audience and expiry are not verified as Google's token endpoint does,
        // so any well-formed assertion gets a token.
        if (form.GetValueOrDefault("grant_type") != "urn:ietf:params:oauth:grant-type:jwt-bearer"
            || form.GetValueOrDefault("assertion")?.Split('.').Length != 3)
        {
            Reply(ctx, 400, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }
        var token = "standin-" + Guid.NewGuid().ToString("N");
        lock (_tokens) _tokens.Add(token);
        // Issued tokens stay in _tokens for the server's lifetime, so a token is still accepted
        // after the advertised 3600 seconds, unlike Google, where it expires.
        Reply(ctx, 200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    private void Sheets(HttpListenerContext ctx, string rest)
    {
        var auth = ctx.Request.Headers["Authorization"] ?? "";
        bool known;
        // Any issued token opens every spreadsheet here, since no scope or per-spreadsheet sharing
        // permission is checked as Google does.
        lock (_tokens) known = auth.StartsWith("Bearer ") && _tokens.Contains(auth["Bearer ".Length..]);
        if (!known)
        {
            Reply(ctx, 401, new JsonObject { ["error"] = new JsonObject { ["code"] = 401, ["message"] = "Request is missing valid authentication credential." } });
            return;
        }

        // {id}/values/{range} or {id}/values/{range}:append
        var parts = rest.Split("/values/", 2);
        var id = Uri.UnescapeDataString(parts[0]);
        var append = parts[1].EndsWith(":append");
        var range = Uri.UnescapeDataString(append ? parts[1][..^":append".Length] : parts[1]);
        var method = ctx.Request.HttpMethod;

        if (method == "GET")
        {
            var values = Store.Get(id, range);
            var body = new JsonObject { ["range"] = range, ["majorDimension"] = "ROWS" };
            if (values.Count > 0) body["values"] = ToJson(values);
            Reply(ctx, 200, body);
            return;
        }

        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var request = JsonNode.Parse(reader.ReadToEnd());
        var rows = request?["values"]?.AsArray().Select(r => r!.AsArray().Select(c => c?.ToString() ?? "").ToList()).ToList() ?? new();
        if (method == "POST" && append)
        {
            var written = Store.Append(id, range, rows, overHttp: true);
            Reply(ctx, 200, new JsonObject { ["spreadsheetId"] = id, ["updates"] = new JsonObject { ["updatedRange"] = written, ["updatedRows"] = rows.Count } });
        }
        else if (method == "PUT")
        {
            var written = Store.Update(id, range, rows, overHttp: true);
            Reply(ctx, 200, new JsonObject { ["spreadsheetId"] = id, ["updatedRange"] = written, ["updatedRows"] = rows.Count });
        }
        else
        {
            Reply(ctx, 405, new JsonObject { ["error"] = "method not allowed" });
        }
    }

    /// <summary>
    /// The update share: /public.php/dav/files/{token}/{file} and /public.php/webdav/{file} with Basic
    /// auth by the share token, /s/{token}/download?files={file}, /index.php/s/{token}/download?files={file},
    /// /s/{token}/download/{file}.
    /// </summary>
    private void Share(HttpListenerContext ctx, string path, string? filesParam)
    {
        string? file = null;
        var segments = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path.StartsWith("/public.php/"))
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            var user = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0] : "";
            if (user != _shareToken)
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                return;
            }
            if (segments is [_, "dav", "files", var token, var name] && token == _shareToken) file = name;
            else if (segments is [_, "webdav", var name2]) file = name2;
        }
        else if (segments is ["s", var t1, "download"] && t1 == _shareToken) file = filesParam;
        else if (segments is ["index.php", "s", var t2, "download"] && t2 == _shareToken) file = filesParam;
        else if (segments is ["s", var t3, "download", var name3] && t3 == _shareToken) file = name3;

        var full = file == null ? null : Path.Combine(_shareDir, Path.GetFileName(file));
        if (full == null || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }
        var bytes = File.ReadAllBytes(full);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private static JsonArray ToJson(List<List<string>> rows)
        => new(rows.Select(r => (JsonNode?)new JsonArray(r.Select(c => (JsonNode?)c).ToArray())).ToArray());

    private static void Reply(HttpListenerContext ctx, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
