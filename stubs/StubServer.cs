// Stand-in for the website's helpdesk plug-in server, which is not to be had here. It keeps all
// state in memory, reads its accounts, quick replies and admin entry from stubdata.json, and
// answers what ../shared/protocol.md says, so that the client's code can run against it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace HelpdeskStub;

public class Agent
{
    public int id { get; set; }
    public string username { get; set; } = "";
    public string password { get; set; } = "";
    public string nickname { get; set; } = "";
    public string avatar { get; set; } = "";
    public string status = "online";
    public string token = "";
}

public class StubData
{
    public string admin_entry { get; set; } = "";
    public List<Agent> agents { get; set; } = new();
    public JsonElement quick { get; set; }
}

public record Msg(int id, string sender, string nickname, string content, long createtime);
public record ImMsg(int from_id, string nickname, string content, long createtime);

public class Conv
{
    public string guid = "", nickname = "", status = "waiting", last_message = "";
    public int admin_id;
    public long updatetime, seq;
    public DateTime typing;
    public List<Msg> messages = new();
}

public class Im
{
    public string guid = "";
    public int a, b;
    public List<ImMsg> messages = new();
}

/// <summary>A WebSocket client; pushes are queued and written in order by one loop.</summary>
public class Conn
{
    public int AdminId;
    public Channel<string> Out = Channel.CreateUnbounded<string>();
}

public static class StubServer
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>Builds the server; args take --urls like any ASP.NET Core program.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubdata.json")))!;
        var convs = new Dictionary<string, Conv>();
        var ims = new List<Im>();
        var conns = new List<Conn>();
        var uploads = new Dictionary<string, byte[]>();
        var gate = new object();
        int nextId = 0;
        long tick = 0;

        long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        void Push(Func<int, bool> to, object ev)
        {
            string json = JsonSerializer.Serialize(ev);
            foreach (var c in conns)
                if (c.AdminId > 0 && to(c.AdminId)) c.Out.Writer.TryWrite(json);
        }
        void Touch(Conv c, string content)
        {
            c.last_message = content;
            c.updatetime = Now();
            c.seq = ++tick;
        }

        app.UseWebSockets();

        app.MapPost("/addons/humanhelper/index/desktop_login", async (HttpRequest r) =>
        {
            var a = await Args(r);
            lock (gate)
            {
                var me = data.agents.FirstOrDefault(x => x.username == Get(a, "username") && x.password == Get(a, "password"));
                if (me == null) return No("账号或密码错误");
                me.token = Guid.NewGuid().ToString("N");
                return Ok(new { admin_id = me.id, me.token, me.nickname, me.avatar, data.admin_entry }, "登录成功");
            }
        });

        app.MapPost("/addons/humanhelper/index/send", async (HttpRequest r) =>
        {
            var a = await Args(r);
            string guid = Get(a, "guid"), content = Get(a, "content");
            if (guid == "" || content == "") return No("内容不能为空");
            lock (gate)
            {
                if (!convs.TryGetValue(guid, out var c))
                    convs[guid] = c = new Conv { guid = guid, nickname = Get(a, "nickname") == "" ? "访客" : Get(a, "nickname") };
                var m = new Msg(++nextId, "visitor", c.nickname, content, Now());
                c.messages.Add(m);
                Touch(c, content);
                Push(id => c.status == "waiting" || id == c.admin_id, new { @event = "message", guid, content });
                return Ok(m);
            }
        });

        app.MapGet("/addons/humanhelper/index/poll", (string? guid) =>
        {
            lock (gate)
            {
                if (guid == null || !convs.TryGetValue(guid, out var c)) return No("会话不存在");
                return Ok(new { c.status, typing = DateTime.UtcNow - c.typing < TimeSpan.FromSeconds(5), c.messages });
            }
        });

        app.MapGet("/uploads/{name}", (string name) =>
        {
            lock (gate) return uploads.TryGetValue(name, out var b) ? Results.Bytes(b, "application/octet-stream") : Results.NotFound();
        });

        app.Map("/" + data.admin_entry + "/humanhelper/{action}", async (HttpRequest r, string action) =>
        {
            var a = await Args(r);
            IFormFile? file = r.HasFormContentType ? r.Form.Files.GetFile(action == "uploadImage" ? "image" : "file") : null;
            byte[]? bytes = null;
            if (file != null)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            lock (gate)
            {
                var me = data.agents.FirstOrDefault(x => x.id.ToString() == Get(a, "admin_id") && x.token != "" && x.token == Get(a, "token"));
                if (me == null) return No("登录已失效，请重新登录");
                convs.TryGetValue(Get(a, "guid"), out var c);
                bool visible = c != null && (c.status == "waiting" || c.admin_id == me.id);
                bool own = c != null && c.status == "active" && c.admin_id == me.id;
                var im = ims.FirstOrDefault(x => x.guid == Get(a, "guid") && (x.a == me.id || x.b == me.id));
                var others = data.agents.Where(x => x.id != me.id).Select(x => new { x.id, x.nickname, x.status });
                string content = Get(a, "content");
                switch (r.Method + " " + action)
                {
                    case "GET lists":
                        int limit = int.TryParse(Get(a, "limit"), out var n) && n > 0 ? n : int.MaxValue;
                        return Ok(convs.Values.Where(x => x.status == "waiting" || x.admin_id == me.id).OrderByDescending(x => x.seq).Take(limit)
                            .Select(x => new { x.guid, x.nickname, x.status, x.admin_id, x.last_message, x.updatetime }));
                    case "GET messages":
                        return visible ? Ok(c!.messages) : No("会话不存在");
                    case "POST accept":
                        if (c?.status != "waiting") return No("会话已被接入或不存在");
                        c.status = "active";
                        c.admin_id = me.id;
                        Touch(c, c.last_message);
                        Push(id => id == me.id, new { @event = "session", c.guid, c.status });
                        return Ok(null, "已接入");
                    case "POST reply":
                        if (!own) return No("会话不存在或未接入");
                        if (content == "") return No("内容不能为空");
                        var m = new Msg(++nextId, "admin", me.nickname, content, Now());
                        c!.messages.Add(m);
                        Touch(c, content);
                        return Ok(m);
                    case "POST close":
                        if (!own) return No("会话不存在或未接入");
                        c!.status = "closed";
                        Touch(c, c.last_message);
                        Push(id => id == me.id, new { @event = "session", c.guid, c.status });
                        return Ok(null, "已结束");
                    case "POST transfer":
                        if (!own) return No("会话不存在或未接入");
                        var to = data.agents.FirstOrDefault(x => x.id.ToString() == Get(a, "to_admin_id") && x.id != me.id);
                        if (to == null) return No("转接对象无效");
                        c!.admin_id = to.id;
                        Touch(c, c.last_message);
                        Push(id => id == me.id || id == to.id, new { @event = "session", c.guid, c.status });
                        return Ok(null, "已转接");
                    case "POST setStatus":
                        if (Get(a, "status") is not ("online" or "busy" or "offline")) return No("状态无效");
                        me.status = Get(a, "status");
                        return Ok(null);
                    case "GET myStatus":
                        return Ok(new { me.status });
                    case "GET quicklist":
                        return Ok(data.quick);
                    case "GET agentlist":
                    case "GET teamList":
                        return Ok(others.ToList());
                    case "GET stats":
                        return Ok(new
                        {
                            waiting = convs.Values.Count(x => x.status == "waiting"),
                            active = convs.Values.Count(x => x.status == "active" && x.admin_id == me.id),
                            closed = convs.Values.Count(x => x.status == "closed" && x.admin_id == me.id),
                        });
                    case "GET typing":
                        if (!visible) return No("会话不存在");
                        c!.typing = DateTime.UtcNow;
                        return Ok(null);
                    case "POST uploadFile":
                    case "POST uploadImage":
                        if (file == null || bytes == null) return No("没有上传文件");
                        string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
                        uploads[name] = bytes;
                        string url = "/uploads/" + name;
                        return Results.Json(new { code = 1, msg = "上传成功", url, fullurl = $"{r.Scheme}://{r.Host}{r.PathBase}{url}", filename = file.FileName, filesize = bytes.Length });
                    case "POST imOpen":
                        var other = data.agents.FirstOrDefault(x => x.id.ToString() == Get(a, "other_id") && x.id != me.id);
                        if (Get(a, "type") != "single" || other == null) return No("聊天对象无效");
                        var open = ims.FirstOrDefault(x => (x.a == me.id && x.b == other.id) || (x.a == other.id && x.b == me.id));
                        if (open == null) ims.Add(open = new Im { guid = Guid.NewGuid().ToString("N"), a = me.id, b = other.id });
                        return Ok(new { open.guid });
                    case "GET imMessages":
                        return im != null ? Ok(im.messages) : No("无权查看该会话");
                    case "POST imSend":
                        if (im == null) return No("无权查看该会话");
                        if (content == "") return No("内容不能为空");
                        var sent = new ImMsg(me.id, me.nickname, content, Now());
                        im.messages.Add(sent);
                        Push(id => id == (im.a == me.id ? im.b : im.a), new { @event = "im_message", im.guid, from_id = me.id, me.nickname, content });
                        return Ok(sent);
                    default:
                        return Results.NotFound();
                }
            }
        });

        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn();
            var writer = Task.Run(async () =>
            {
                try
                {
                    await foreach (var s in conn.Out.Reader.ReadAllAsync())
                        await ws.SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, default);
                }
                catch { }
            });
            lock (gate) conns.Add(conn);
            try
            {
                var buffer = new byte[4096];
                while (ws.State == WebSocketState.Open)
                {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await ws.ReceiveAsync(buffer, default);
                        if (res.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);
                    using var doc = JsonDocument.Parse(ms.ToArray());
                    var root = doc.RootElement;
                    string cmd = root.TryGetProperty("cmd", out var cm) ? cm.GetString() ?? "" : "";
                    if (cmd == "ping") conn.Out.Writer.TryWrite(JsonSerializer.Serialize(new { @event = "pong" }));
                    if (cmd != "auth") continue;
                    int id = root.TryGetProperty("admin_id", out var i) && i.TryGetInt32(out var v) ? v : 0;
                    string token = root.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
                    lock (gate)
                    {
                        bool good = data.agents.Any(x => x.id == id && x.token != "" && x.token == token);
                        conn.AdminId = good ? id : 0;
                        conn.Out.Writer.TryWrite(JsonSerializer.Serialize(new { @event = "auth", code = good ? 1 : 0, msg = good ? "认证成功" : "认证失败" }));
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (gate) conns.Remove(conn);
                conn.Out.Writer.TryComplete();
                await writer;
            }
        });

        return app;
    }

    static IResult Ok(object? data, string msg = "成功") => Results.Json(new { code = 1, msg, data });

    static IResult No(string msg) => Results.Json(new { code = 0, msg, data = (object?)null });

    static string Get(Dictionary<string, string> a, string key) => a.TryGetValue(key, out var v) ? v : "";

    /// <summary>Query and form fields together; admin calls carry admin_id and token in either.</summary>
    static async Task<Dictionary<string, string>> Args(HttpRequest r)
    {
        var a = r.Query.ToDictionary(k => k.Key, k => k.Value.ToString());
        if (r.HasFormContentType)
            foreach (var kv in await r.ReadFormAsync()) a[kv.Key] = kv.Value.ToString();
        return a;
    }
}
