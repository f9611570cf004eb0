// Stand-in for the licence server that LicenseClient calls, which can't be had here.
// It never grants a licence: every answer has code != 0, with a msg worked out from the request.
// Usage: LicenseServer.exe [prefix], default http://127.0.0.1:3456/
using System.Net;
using System.Text;
using System.Text.Json;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:3456/");
listener.Start();
Console.WriteLine("licence stand-in listening on " + string.Join(", ", listener.Prefixes));

while (true)
{
    var ctx = listener.GetContext();
    try
    {
        var (code, msg) = Answer(ctx.Request);
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { code, msg }));
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }
    catch (Exception ex) // e.g. HttpListener already answered a request without a body
    {
        Console.WriteLine("request failed: " + ex.Message);
    }
}

static (int code, string msg) Answer(HttpListenerRequest request)
{
    switch (request.Url.AbsolutePath)
    {
        case "/api/client/login":
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string Field(JsonElement e, string name) =>
                    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                JsonElement login;
                try { login = JsonSerializer.Deserialize<JsonElement>(reader.ReadToEnd()); }
                catch (JsonException) { return (400, "请求格式错误"); }
                if (Field(login, "phone").Trim() == "" || Field(login, "password") == "") return (400, "请输入手机号和密码");
                return (403, "账号未开通授权");
            }
        case "/api/client/license":
            return string.IsNullOrEmpty(request.Headers["token"]) ? (401, "未登录") : (403, "授权无效");
        default:
            return (404, "接口不存在");
    }
}
