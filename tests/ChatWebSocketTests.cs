/*
 * Runs ChatWebSocket against the /ws endpoint of a Stub started for each test. The OnMessage
 * handler answers auth events the way the program does, then queues every event in a channel. Next
 * awaits events in arrival order and fails after ten seconds rather than hanging. Each test stops
 * the socket in finally, and await using disposes the stub.
 */
using System.Text.Json;
using System.Threading.Channels;
using CustomerServiceAgent.Core;
using Xunit;

namespace CustomerServiceAgent.Tests;

/// <summary>ChatWebSocket against the stand-in's /ws, handled as the program does.</summary>
public class ChatWebSocketTests
{
    /// <summary>Starts the socket; auth answers mark it as the window does, and every event is queued.</summary>
    static (ChatWebSocket, ChannelReader<(string, JsonElement)>) Connect(Stub stub, int adminId, string token)
    {
        var ws = new ChatWebSocket("ws" + stub.Url.Substring(4) + "/ws", adminId, token);
        var events = Channel.CreateUnbounded<(string, JsonElement)>();
        ws.OnMessage += (ev, body) =>
        {
            // Only code 1 marks the socket authenticated; any other auth code marks it
            // unauthenticated.
            if (ev == "auth" && body.GetProperty("code").GetInt32() == 1) ws.MarkAuthenticated();
            else if (ev == "auth") ws.MarkUnauthenticated();
            events.Writer.TryWrite((ev, body));
        };
        // The task is discarded so the test can read events while the socket runs.
        _ = ws.StartAsync();
        return (ws, events.Reader);
    }

    static Task<(string, JsonElement)> Next(ChannelReader<(string, JsonElement)> events) =>
        events.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task AuthenticatedSocketAnswersPingAndGetsVisitorMessages()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var (ws, events) = Connect(stub, alice.AdminId, alice.Token);
        try
        {
            var (ev, body) = await Next(events);
            Assert.Equal(("auth", 1), (ev, body.GetProperty("code").GetInt32()));
            // Send returns true here because the auth event with code 1 has already been handled.
            Assert.True(await ws.Send(new { cmd = "ping" }));
            Assert.Equal("pong", (await Next(events)).Item1);

            await stub.VisitorSends("v1", "你好");
            (ev, body) = await Next(events);
            Assert.Equal(("message", "v1", "你好"), (ev, body.GetProperty("guid").GetString(), body.GetProperty("content").GetString()));
        }
        finally { ws.Stop(); }
    }

    [Fact]
    public async Task BadTokenIsRefusedAndSendStaysClosed()
    {
        await using var stub = await Stub.Start();
        var alice = await stub.Agent("alice");
        var (ws, events) = Connect(stub, alice.AdminId, "stale");
        try
        {
            // The stale token gets auth code 0, so Connected stays false and Send returns false
            // without sending.
            var (ev, body) = await Next(events);
            Assert.Equal(("auth", 0), (ev, body.GetProperty("code").GetInt32()));
            Assert.False(ws.Connected);
            Assert.False(await ws.Send(new { cmd = "ping" }));
        }
        finally { ws.Stop(); }
    }
}
