using System.Net.Http.Json;
using System.Text.Json;
using CustomerServiceAgent.Core;
using HelpdeskStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CustomerServiceAgent.Tests;

/// <summary>The helpdesk stand-in, started in-process on a free loopback port for one test.</summary>
public sealed class Stub : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly HttpClient _visitor = new();
    public string Url { get; }

    Stub(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First();
    }

    public static async Task<Stub> Start()
    {
        var app = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>Logs in and joins the result to the client as the program does.</summary>
    public async Task<ApiClient> Agent(string username)
    {
        var api = new ApiClient(Url, "");
        var r = await api.Login(username, username + "123");
        api.SetAdminEntry(r.data.GetProperty("admin_entry").GetString());
        api.AdminId = r.data.GetProperty("admin_id").GetInt32();
        api.Token = r.data.GetProperty("token").GetString();
        return api;
    }

    /// <summary>A visitor writes from the website's chat widget.</summary>
    public async Task VisitorSends(string guid, string content)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["guid"] = guid, ["nickname"] = "访客" + guid, ["content"] = content });
        var r = await _visitor.PostAsync(Url + "/addons/humanhelper/index/send", form);
        Assert.Equal(1, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32());
    }

    /// <summary>The visitor's poll: data {status, typing, messages}.</summary>
    public async Task<JsonElement> VisitorPolls(string guid) =>
        (await _visitor.GetFromJsonAsync<JsonElement>(Url + "/addons/humanhelper/index/poll?guid=" + guid)).GetProperty("data");

    public Task<byte[]> Download(string url) => _visitor.GetByteArrayAsync(url);

    public async ValueTask DisposeAsync()
    {
        _visitor.Dispose();
        await _app.DisposeAsync();
    }
}
