/*
 * Drives each ApiClient call the way the window uses it, against the in-memory helpdesk server
 * that Stub.Start runs for every test, so conversations, tokens and uploads never carry over
 * between tests. Helpers on the stub act as visitors (sending and polling) or give clients used as
 * a named agent. Most checks compare response codes 1 and 0, or the order and content of returned
 * rows; the last test shows that a server which does not answer gives -1.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CustomerServiceAgent.Core;
using Xunit;

namespace CustomerServiceAgent.Tests;

/// <summary>Each job of ApiClient, as the program calls it, against the helpdesk stand-in.</summary>
public class ApiClientTests
{
    /// <summary>
    /// Turns each row of an array result into one string, so a whole list can be compared, in
    /// order, with a single Assert.Equal.
    /// </summary>
    static IEnumerable<string> Rows(ApiResult r, Func<JsonElement, string> row) => r.data.EnumerateArray().Select(row);

    /// <summary>
    /// A row with guid v1 and status waiting gives "v1:waiting".
    /// </summary>
    static string GuidStatus(JsonElement c) => c.GetProperty("guid").GetString() + ":" + c.GetProperty("status").GetString();

    [Fact]
    public async Task LoginGivesTokenAndAdminEntry_AdminCallsNeedThatEntry()
    {
        await using var stub = await Stub.Start();
        var api = new ApiClient(stub.Url, "");
        Assert.Equal(0, (await api.Login("alice", "wrong")).code);
        var r = await api.Login("alice", "alice123");
        Assert.Equal(1, r.code);
        api.AdminId = r.data.GetProperty("admin_id").GetInt32();
        api.Token = r.data.GetProperty("token").GetString();
        Assert.NotEmpty(api.Token);
        // The admin routes live under the admin entry, so until SetAdminEntry is called, admin
        // calls reach no route and get "HTTP 404".
        Assert.Equal("HTTP 404", (await api.Lists()).msg);
        api.SetAdminEntry(r.data.GetProperty("admin_entry").GetString());
        Assert.Equal(1, (await api.Lists()).code);
        api.SetAdminEntry(" ");
        // A blank entry must not break admin calls that already work.
        Assert.Equal(1, (await api.Lists()).code);
    }

    [Fact]
    public async Task VisitorsConversationIsListedAcceptedAndAnswered()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var bob = await stub.Agent("bob");
        await stub.VisitorSends("v1", "你好");
        await stub.VisitorSends("v2", "在吗");
        // v2 arrives after v1, and newer activity is listed first.
        Assert.Equal(new[] { "v2:waiting", "v1:waiting" }, Rows(await alice.Lists(), GuidStatus));
        Assert.Equal(new[] { "你好" }, Rows(await alice.Messages("v1"), m => m.GetProperty("content").GetString()));

        Assert.Equal(1, (await alice.Accept("v1")).code);
        // Once alice has accepted v1, bob can no longer accept it.
        Assert.Equal(0, (await bob.Accept("v1")).code);
        // The ampersand, equals and percent signs check that the reply's form fields reach the
        // server and come back unchanged.
        Assert.Equal(1, (await alice.Reply("v1", "价格 a&b=c 100%")).code);
        Assert.Equal(0, (await alice.Reply("v1", "")).code);
        var poll = await stub.VisitorPolls("v1");
        Assert.Equal("active", poll.GetProperty("status").GetString());
        var last = poll.GetProperty("messages").EnumerateArray().Last();
        Assert.Equal("admin", last.GetProperty("sender").GetString());
        Assert.Equal("价格 a&b=c 100%", last.GetProperty("content").GetString());
        // Bob sees only the waiting v2, because v1 now belongs to alice.
        Assert.Equal(new[] { "v2:waiting" }, Rows(await bob.Lists(), GuidStatus));
    }

    [Fact]
    public async Task CloseEndsAnswering_TransferHandsOnToAnotherAgentOnly()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var bob = await stub.Agent("bob");
        await stub.VisitorSends("v1", "你好");
        await stub.VisitorSends("v2", "在吗");
        await alice.Accept("v1");
        await alice.Accept("v2");

        Assert.Equal(1, (await alice.Close("v1")).code);
        // A closed session no longer accepts replies.
        Assert.Equal(0, (await alice.Reply("v1", "还在吗")).code);

        Assert.Equal(0, (await alice.Transfer("v2", alice.AdminId)).code);
        // Transfers to oneself or to an id with no agent (99) are refused.
        Assert.Equal(0, (await alice.Transfer("v2", 99)).code);
        Assert.Equal(1, (await alice.Transfer("v2", bob.AdminId)).code);
        Assert.Equal(new[] { "v2:active" }, Rows(await bob.Lists(), GuidStatus));
        // Alice still sees v1 after closing it, because it stays assigned to her.
        Assert.Equal(new[] { "v1:closed" }, Rows(await alice.Lists(), GuidStatus));
        Assert.Equal(1, (await bob.Reply("v2", "我来接手")).code);
    }

    [Fact]
    public async Task StatusStatsQuickRepliesAndAgents()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var bob = await stub.Agent("bob");
        Assert.Equal(1, (await alice.SetStatus("busy")).code);
        Assert.Equal(0, (await alice.SetStatus("away")).code);
        Assert.Equal("busy", (await alice.MyStatus()).data.GetProperty("status").GetString());

        foreach (var g in new[] { "v1", "v2", "v3" }) await stub.VisitorSends(g, "你好");
        await alice.Accept("v1");
        await alice.Accept("v2");
        await alice.Close("v2");
        var stats = (await alice.Stats()).data;
        // v3 is waiting, v1 is active and v2 is closed, giving one of each.
        Assert.Equal((1, 1, 1), (stats.GetProperty("waiting").GetInt32(), stats.GetProperty("active").GetInt32(), stats.GetProperty("closed").GetInt32()));

        Assert.All((await alice.QuickList()).data.EnumerateArray(), q => Assert.NotEmpty(q.GetProperty("content").GetString()));
        // The agent list leaves out the caller: alice has id 1, so ids 2 and 3 remain.
        Assert.Equal(new[] { "2", "3" }, Rows(await alice.AgentList(), a => a.GetProperty("id").GetInt32().ToString()));
        // Bob sees alice as busy because of the SetStatus call above.
        Assert.Equal(new[] { "1:busy", "3:online" }, Rows(await bob.TeamList(), a => a.GetProperty("id").GetInt32() + ":" + a.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task TypingReachesTheVisitor_UploadsAreServedBack()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        await stub.VisitorSends("v1", "你好");
        Assert.False((await stub.VisitorPolls("v1")).GetProperty("typing").GetBoolean());
        Assert.Equal(1, (await alice.Typing("v1")).code);
        // Right after the agent's typing call, the visitor's poll reports typing as true.
        Assert.True((await stub.VisitorPolls("v1")).GetProperty("typing").GetBoolean());

        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // 20000 bytes whose values cycle through every byte value, so any truncation or
            // re-encoding during the round trip shows up in the comparison.
            var bytes = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            // Non-ASCII names and an upper-case extension are uploaded through both the file and
            // the image calls.
            foreach (var name in new[] { "报价单.pdf", "截图.PNG" })
            {
                string path = Path.Combine(dir, name);
                File.WriteAllBytes(path, bytes);
                var r = name.EndsWith(".pdf") ? await alice.UploadFile(path) : await alice.UploadImage(path);
                Assert.Equal(1, r.code);
                Assert.Equal(bytes, await stub.Download(r.fullurl));
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task TeamChatIsSharedByItsTwoMembersOnly()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var bob = await stub.Agent("bob");
        var carol = await stub.Agent("carol");
        string guid = (await alice.ImOpen("single", bob.AdminId)).data.GetProperty("guid").GetString();
        // Either member opening the pair gets the same chat guid.
        Assert.Equal(guid, (await bob.ImOpen("single", alice.AdminId)).data.GetProperty("guid").GetString());
        // Opening a chat with oneself is refused.
        Assert.Equal(0, (await alice.ImOpen("single", alice.AdminId)).code);

        Assert.Equal(1, (await alice.ImSend(guid, "下午开会")).code);
        Assert.Equal(new[] { "1:下午开会" }, Rows(await bob.ImMessages(guid), m => m.GetProperty("from_id").GetInt32() + ":" + m.GetProperty("content").GetString()));
        // Carol, who is not in the pair, can neither read nor send.
        Assert.Equal(0, (await carol.ImMessages(guid)).code);
        Assert.Equal(0, (await carol.ImSend(guid, "我也来")).code);
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerGivesCodeMinusOne()
    {
        // Port 0 lets the system pick a free port; stopping the listener right away leaves a port
        // where nothing is listening.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = new ApiClient("http://127.0.0.1:" + port, "agent.php") { AdminId = 1, Token = "t" };
        string file = Path.GetTempFileName();
        try
        {
            Assert.Equal(-1, (await api.Login("alice", "alice123")).code);
            Assert.Equal(-1, (await api.Lists()).code);
            Assert.Equal(-1, (await api.Reply("v1", "你好")).code);
            // An empty temporary file is enough, since the upload never reaches a server.
            Assert.Equal(-1, (await api.UploadFile(file)).code);
        }
        finally { File.Delete(file); }
    }
}
