/*
 * Keeps a WebSocket connection to the admin push server and raises an event for each JSON message.
 * StartAsync loops through these steps: connect, send an auth command with the admin id and token,
 * start a heartbeat task, then receive until the socket closes or fails. It then cleans up and
 * retries after five seconds until Stop cancels. Success of the auth command is not detected here:
 * the _authenticated flag is set only through MarkAuthenticated, and both Connected and Send
 * depend on it.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerServiceAgent.Core
{
    /// <summary>
    /// 管理端 WebSocket 客户端：管理员 auth 后接收推送。
    /// </summary>
    public class ChatWebSocket
    {
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        private CancellationTokenSource _hbCts;
        private Task _heartbeatTask;
        /// <summary>
        /// Marked volatile because the heartbeat task and outside callers read it while other code
        /// sets it; it is cleared on each new connection and again in cleanup.
        /// </summary>
        private volatile bool _authenticated;
        private readonly string _url;
        private readonly int _adminId;
        private readonly string _token;

        /// <summary>推送事件（事件名, 消息体）</summary>
        public event Action<string, JsonElement> OnMessage;
        public event Action<string> OnState;

        /// <summary>
        /// True only when the socket is open and MarkAuthenticated has been called since the last
        /// connect.
        /// </summary>
        public bool Connected => _ws != null && _ws.State == WebSocketState.Open && _authenticated;
        public void MarkAuthenticated() => _authenticated = true;
        public void MarkUnauthenticated() => _authenticated = false;

        public ChatWebSocket(string url, int adminId, string token)
        {
            _url = url;
            _adminId = adminId;
            _token = token;
        }

        /// <summary>连接并循环接收推送消息，含心跳与断线自动重连</summary>
        public async Task StartAsync()
        {
            // A fresh token source is made per StartAsync call; after each connection ends, the
            // loop breaks if Stop has cancelled, otherwise it waits 5 seconds (a delay Stop cannot
            // shorten) and reconnects.
            _cts = new CancellationTokenSource();
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    _ws = new ClientWebSocket();
                    _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                    await _ws.ConnectAsync(new Uri(_url), _cts.Token);
                    _authenticated = false;
                    OnState?.Invoke("已连接，等待认证…");

                    // Auth goes through SendRaw because Send refuses to send until Connected,
                    // which requires the authenticated flag.
                    await SendRaw(new { cmd = "auth", admin_id = _adminId, token = _token });
                    // 启动心跳循环
                    _hbCts = new CancellationTokenSource();
                    // The heartbeat task is not awaited; it runs beside ReceiveLoop and is
                    // cancelled through _hbCts in the finally block.
                    _heartbeatTask = HeartbeatLoop(_hbCts.Token);
                    // 启动接收循环
                    await ReceiveLoop();
                }
                catch (Exception ex)
                {
                    OnState?.Invoke("连接失败：" + ex.Message);
                }
                finally
                {
                    // Runs after every attempt, failed or not: it clears the flag, cancels the
                    // heartbeat and disposes the socket, so the next iteration starts from null.
                    _authenticated = false;
                    try { _hbCts?.Cancel(); } catch { }
                    _hbCts = null;
                    _heartbeatTask = null;
                    try { _ws?.Dispose(); } catch { }
                    _ws = null;
                }
                if (_cts.IsCancellationRequested) break;
                OnState?.Invoke("重连中…");
                await Task.Delay(5000);
            }
        }

        private async Task HeartbeatLoop(CancellationToken token)
        {
            // 等待认证成功后才发送心跳（最多等待 30 秒）。
            int wait = 0;
            // Polls once a second for up to 30 seconds for MarkAuthenticated; if that never
            // happens, Connected stays false and the second loop exits at once, so no pings are
            // sent on that connection.
            while (!token.IsCancellationRequested && wait < 30 && !_authenticated)
            {
                await Task.Delay(1000, token);
                wait++;
            }
            while (!token.IsCancellationRequested && Connected)
            {
                // Once authenticated, a ping is sent every 30 seconds while Connected holds;
                // cancellation ends the task through the exception Task.Delay throws.
                await Task.Delay(30000, token);
                if (token.IsCancellationRequested || !Connected) break;
                await Send(new { cmd = "ping" });
            }
        }

        private async Task ReceiveLoop()
        {
            // Frames are read into an 8 KB buffer and appended to a MemoryStream until
            // EndOfMessage, so messages larger than the buffer arrive whole.
            var buffer = new byte[8192];

            while (_ws != null && _ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult res;
                do
                {
                    res = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    // A Close frame ends the loop without answering the close handshake, and
                    // StartAsync then cleans up and reconnects.
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buffer, 0, res.Count);
                }
                while (!res.EndOfMessage);

                try
                {
                    // A message with no "event" property is raised with an empty name, and Clone
                    // keeps the root valid after the document is disposed; invalid JSON, a
                    // non-object root or a non-string event is reported through OnState, and
                    // receiving continues.
                    using (var doc = JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray())))
                    {
                        JsonElement root = doc.RootElement;
                        string ev = root.TryGetProperty("event", out var e) ? (e.GetString() ?? "") : "";
                        OnMessage?.Invoke(ev, root.Clone());
                    }
                }
                catch (Exception ex) { OnState?.Invoke("消息解析失败：" + ex.Message); }
            }
        }

        /// <summary>发送 JSON 消息（仅在已认证后允许；认证前请使用 SendRaw）</summary>
        public Task<bool> Send(object obj)
        {
            if (!Connected) return Task.FromResult(false);
            return SendRaw(obj);
        }

        /// <summary>不经过认证守卫的发送，仅用于 auth 阶段。</summary>
        private async Task<bool> SendRaw(object obj)
        {
            // Returns false instead of throwing when there is no open socket or the loop has been
            // stopped; send errors also yield false.
            if (_ws == null || _ws.State != WebSocketState.Open || _cts == null || _cts.IsCancellationRequested)
                return false;
            try
            {
                var json = JsonSerializer.Serialize(obj);
                var data = Encoding.UTF8.GetBytes(json);
                await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, _cts.Token);
                return true;
            }
            catch { return false; }
        }

        public void Stop()
        {
            // Cancels the heartbeat and the main loop, and disposing the socket ends a pending
            // receive with an exception, so StartAsync reaches its finally block.
            try { _hbCts?.Cancel(); } catch { }
            _cts?.Cancel();
            try { _ws?.Dispose(); } catch { }
        }
    }
}
