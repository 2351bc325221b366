/*
 * Runs the agent workbench window: the login form sends credentials through ApiClient, and on
 * success the returned admin id, token and admin entry are stored both in AppConfig and on the
 * client before any other call is made. After login, a ChatWebSocket delivers pushes, which are
 * moved onto the UI thread and answered by reloading the session list, the counters and, when it
 * matches, the open conversation. At most one of _guid (visitor session) and _imGuid (team chat)
 * is non-empty at a time, and every load, send and upload is routed by which one is set. List
 * items carry their data in Tag (a guid, an agent id or raw message text). Every server result
 * passes through Ok, which treats code 1 as success and shows any other message in the status bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CustomerServiceAgent.Controls;
using CustomerServiceAgent.Core;
using CustomerServiceAgent.Models;
using Microsoft.Win32;

namespace CustomerServiceAgent
{
    /// <summary>客服工作台：登录、访客会话、回复、团队聊天与实时推送。</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps the server's status codes for sessions and agents to display labels; StateName
        /// shows an unknown code unchanged, so a new status still appears, only untranslated.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["waiting"] = "等待中", ["active"] = "进行中", ["closed"] = "已结束",
            ["online"] = "在线", ["busy"] = "忙碌", ["offline"] = "离线",
        };

        /// <summary>
        /// Loaded once at startup. Login fills it with the session credentials and Hide_Click adds
        /// hide times, and each of them calls Save, so both survive a restart.
        /// </summary>
        private readonly AppConfig _cfg;
        private readonly ApiClient _api;
        /// <summary>
        /// Null until a login succeeds, which is why OnClosed uses ?. on it.
        /// </summary>
        private ChatWebSocket _ws;
        /// <summary>打开的访客会话；打开团队聊天时为空</summary>
        private string _guid = "";
        /// <summary>打开的团队聊天；打开访客会话时为空</summary>
        private string _imGuid = "";
        /// <summary>
        /// Time of the last typing notice sent; starting at MinValue lets the first keystroke send
        /// one at once.
        /// </summary>
        private DateTime _lastTyping = DateTime.MinValue;
        /// <summary>代码填充列表或下拉框时为 true，此时不响应选择变化</summary>
        private bool _filling;

        /// <summary>
        /// Credentials are put back only when Remember was saved as true; the stored password is
        /// kept in protected form and turned back into plain text here through AppConfig.Unprotect.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _cfg = AppConfig.Load();
            _api = new ApiClient(_cfg.BaseUrl, _cfg.AdminEntry);
            RememberBox.IsChecked = _cfg.Remember;
            if (_cfg.Remember)
            {
                UserBox.Text = _cfg.SavedUser;
                PwdBox.Password = AppConfig.Unprotect(_cfg.SavedPwd);
            }
        }

        /// <summary>Reads a field as text (a number as written); "" when absent or null.</summary>
        private static string Str(JsonElement e, string name)
        {
            // Absent fields, JSON null and a root that is not an object all give "", so callers
            // can compare with "" without checking for null.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return "";
            // Strings are unwrapped without their quotes; any other kind gives its JSON text, so a
            // numeric id 12 becomes "12", which Int can then parse.
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        }

        /// <summary>
        /// Goes through Str, so "12" and 12 both give 12, while a missing field, "abc" or 12.5 give
        /// 0.
        /// </summary>
        private static int Int(JsonElement e, string name) => int.TryParse(Str(e, name), out int v) ? v : 0;

        /// <summary>
        /// A result whose data is not an array, such as a failed call, gives an empty list, so the
        /// foreach loops in the callers simply add nothing.
        /// </summary>
        private static List<JsonElement> Rows(ApiResult r) =>
            r.data.ValueKind == JsonValueKind.Array ? r.data.EnumerateArray().ToList() : new List<JsonElement>();

        private static string StateName(string s) => Names.TryGetValue(s, out var n) ? n : s;

        /// <summary>code 不为 1 时在状态栏显示 msg；返回是否成功。</summary>
        private bool Ok(ApiResult r)
        {
            // Any other code counts as failure; the tests show 0 for a refusal and -1 when the
            // server does not answer, and both put msg in the status bar.
            if (r.code == 1) return true;
            StatusText.Text = r.msg;
            return false;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            string user = UserBox.Text.Trim(), pwd = PwdBox.Password;
            if (user == "" || pwd == "")
            {
                MessageBox.Show(this, "请输入用户名和密码", "登录");
                return;
            }
            // The button stays disabled while the request is pending, so a second click cannot
            // start a second login.
            LoginButton.IsEnabled = false;
            var r = await _api.Login(user, pwd);
            LoginButton.IsEnabled = true;
            if (r.code != 1)
            {
                MessageBox.Show(this, r.msg, "登录失败");
                return;
            }
            // The response's admin_entry, admin_id and token must be on the client before any
            // admin call: the tests show that admin calls made before SetAdminEntry get "HTTP
            // 404".
            _cfg.AdminId = Int(r.data, "admin_id");
            _cfg.Token = Str(r.data, "token");
            _cfg.Nickname = Str(r.data, "nickname");
            _cfg.Avatar = Str(r.data, "avatar");
            _cfg.AdminEntry = Str(r.data, "admin_entry");
            _api.SetAdminEntry(_cfg.AdminEntry);
            _api.AdminId = _cfg.AdminId;
            _api.Token = _cfg.Token;
            // Unticking Remember blanks both saved fields, so Save removes any credentials
            // remembered earlier. The password is written only in its Protect form.
            _cfg.Remember = RememberBox.IsChecked == true;
            _cfg.SavedUser = _cfg.Remember ? user : "";
            _cfg.SavedPwd = _cfg.Remember ? AppConfig.Protect(pwd) : "";
            _cfg.Save();

            LoginPanel.Visibility = Visibility.Collapsed;
            WorkPanel.Visibility = Visibility.Visible;
            NameText.Text = _cfg.Nickname;
            // The socket starts before the workbench loads, so pushes that arrive during the first
            // loads still trigger a reload.
            StartSocket();
            await LoadWorkbench();
        }

        private void StartSocket()
        {
            _ws = new ChatWebSocket(_cfg.WsUrl, _cfg.AdminId, _cfg.Token);
            // Both handlers pass their work to Dispatcher.BeginInvoke, so controls are only
            // touched on the UI thread, whichever thread raises the events.
            _ws.OnState += s => Dispatcher.BeginInvoke(new Action(() => WsText.Text = s));
            _ws.OnMessage += (ev, body) => Dispatcher.BeginInvoke(new Action(() => OnPush(ev, body)));
            _ = _ws.StartAsync();
        }

        /// <summary>在界面线程处理一条推送。</summary>
        private async void OnPush(string ev, JsonElement body)
        {
            // Used by the conversation events; for auth, guid is simply "".
            string guid = Str(body, "guid");
            switch (ev)
            {
                case "auth":
                    // Compared as text because Str turns a numeric code 1 into "1".
                    if (Str(body, "code") == "1")
                    {
                        _ws.MarkAuthenticated();
                        WsText.Text = "实时推送已连接";
                    }
                    else
                    {
                        _ws.MarkUnauthenticated();
                        StatusText.Text = Str(body, "msg");
                    }
                    break;
                case "message":
                case "session":
                    // Any visitor message or session change can affect the list and the counters,
                    // so both are reloaded. The open conversation is reloaded only when the push
                    // names it; a push for another guid leaves the message pane as it is.
                    await LoadSessions();
                    await LoadStats();
                    if (guid == _guid) await LoadMessages();
                    break;
                case "im_message":
                    // Team messages do not touch the session list, so only the open chat with that
                    // guid is refreshed; event names not listed here, such as pong, are ignored.
                    if (guid == _imGuid) await LoadMessages();
                    break;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // _ws is still null if the window closes before a login.
            _ws?.Stop();
            base.OnClosed(e);
        }

        private async Task LoadWorkbench()
        {
            var quick = await _api.QuickList();
            if (Ok(quick))
                foreach (var q in Rows(quick)) QuickBox.Items.Add(new ComboBoxItem { Content = Str(q, "title"), Tag = Str(q, "content") });
            var agents = await _api.AgentList();
            if (Ok(agents))
                foreach (var a in Rows(agents)) AgentBox.Items.Add(new ComboBoxItem { Content = Str(a, "nickname"), Tag = Int(a, "id") });
            var team = await _api.TeamList();
            if (Ok(team))
                foreach (var t in Rows(team)) TeamList.Items.Add(new ListBoxItem { Content = $"{Str(t, "nickname")}（{StateName(Str(t, "status"))}）", Tag = Int(t, "id") });
            var mine = await _api.MyStatus();
            if (Ok(mine))
            {
                // Setting SelectedItem from code would otherwise fire StatusBox_SelectionChanged
                // and send the same status straight back to the server. The status is matched
                // against each item's Tag string, and when nothing matches, FirstOrDefault gives
                // null and the selection is cleared.
                _filling = true;
                StatusBox.SelectedItem = StatusBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == Str(mine.data, "status"));
                _filling = false;
            }
            await LoadSessions();
            await LoadStats();
        }

        /// <summary>会话列表；隐藏的会话在有新动态（updatetime 晚于隐藏时间）前不显示。</summary>
        private async Task LoadSessions()
        {
            var r = await _api.Lists();
            if (!Ok(r)) return;
            // Clearing and reselecting fires SessionList_SelectionChanged; _filling makes that
            // handler return, so a refresh does not reload the open conversation a second time.
            _filling = true;
            SessionList.Items.Clear();
            foreach (var c in Rows(r))
            {
                string guid = Str(c, "guid");
                // An updatetime that is missing or not a number leaves updated at 0, so a hidden
                // session stays hidden.
                long.TryParse(Str(c, "updatetime"), out long updated);
                // Hidden at 1000 and last updated at 1000, the session is skipped; a new message
                // that sets updatetime to 1005 brings it back into the list.
                if (_cfg.HiddenGuids.TryGetValue(guid, out long hidden) && updated <= hidden) continue;
                var item = new ListBoxItem { Content = $"{Str(c, "nickname")}（{StateName(Str(c, "status"))}）{Str(c, "last_message")}", Tag = guid };
                SessionList.Items.Add(item);
                // Reselects the open session so its highlight survives the rebuild.
                if (guid == _guid) SessionList.SelectedItem = item;
            }
            _filling = false;
        }

        private async Task LoadStats()
        {
            var r = await _api.Stats();
            if (Ok(r)) StatsText.Text = $"等待 {Str(r.data, "waiting")}　进行中 {Str(r.data, "active")}　已结束 {Str(r.data, "closed")}";
        }

        /// <summary>打开的访客会话或团队聊天的消息。</summary>
        private async Task LoadMessages()
        {
            // Nothing is open, so there is nothing to load and the pane keeps its contents.
            if (_guid == "" && _imGuid == "") return;
            // The team chat is chosen whenever _imGuid is set; the selection handlers clear the
            // other guid, so only one of the two is ever set.
            var r = _imGuid != "" ? await _api.ImMessages(_imGuid) : await _api.Messages(_guid);
            if (!Ok(r)) return;
            MessageList.Items.Clear();
            foreach (var m in Rows(r))
            {
                // createtime is read as Unix seconds and shown in local time as month-day
                // hour:minute; if it is missing or not a number, the time is left blank.
                string time = long.TryParse(Str(m, "createtime"), out long t) ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("MM-dd HH:mm") : "";
                // The item displays a header with the message below it, but Tag keeps only the raw
                // content, so Copy_Click copies the message without the name and time.
                MessageList.Items.Add(new ListBoxItem { Content = $"{Str(m, "nickname")}  {time}\n{Str(m, "content")}", Tag = Str(m, "content") });
            }
            // Scrolls to the newest message, which is the last row returned.
            if (MessageList.Items.Count > 0) MessageList.ScrollIntoView(MessageList.Items[MessageList.Items.Count - 1]);
        }

        private async Task Reload()
        {
            await LoadSessions();
            await LoadStats();
            await LoadMessages();
        }

        private async void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedItem to null in TeamList_SelectionChanged also lands here and
            // returns, because there is no item.
            if (_filling || !(SessionList.SelectedItem is ListBoxItem item)) return;
            _guid = (string)item.Tag;
            // The team chat is dropped before loading, because LoadMessages prefers _imGuid
            // whenever it is set.
            _imGuid = "";
            // Fires TeamList_SelectionChanged with no selection, which returns at once.
            TeamList.SelectedItem = null;
            ChatTitle.Text = "访客：" + item.Content;
            await LoadMessages();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await Reload();

        /// <summary>未打开访客会话时在状态栏提示。</summary>
        private bool HasSession()
        {
            if (_guid == "") StatusText.Text = "请先选择访客会话";
            return _guid != "";
        }

        private async void Hide_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSession()) return;
            // The hide time is stored in Unix seconds, the unit of the server's updatetime, so
            // LoadSessions can compare the two directly.
            _cfg.HiddenGuids[_guid] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _cfg.Save();
            // Clearing _guid before the reload keeps LoadSessions from reselecting the session,
            // and pushes for it no longer refresh the pane.
            _guid = "";
            ChatTitle.Text = "";
            MessageList.Items.Clear();
            await LoadSessions();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The status bar reports whether ClipboardHelper.SetText succeeded.
            if (MessageList.SelectedItem is ListBoxItem item) StatusText.Text = ClipboardHelper.SetText((string)item.Tag) ? "已复制" : "复制失败";
            else StatusText.Text = "请先选择一条消息";
        }

        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            // The lists are reloaded only when the server accepts the call; on failure, Ok has
            // already shown the reason.
            if (HasSession() && Ok(await _api.Accept(_guid))) await Reload();
        }

        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            if (HasSession() && Ok(await _api.Close(_guid))) await Reload();
        }

        private async void Transfer_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSession()) return;
            if (!(AgentBox.SelectedItem is ComboBoxItem agent)) StatusText.Text = "请选择转接的客服";
            else if (Ok(await _api.Transfer(_guid, (int)agent.Tag))) await Reload();
        }

        /// <summary>至多每 3 秒告诉访客一次“正在输入”。</summary>
        private async void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only for visitor sessions, and not for an emptied box, such as after a send.
            // Keystrokes at 0 s, 1 s and 3.5 s send notices at 0 s and 3.5 s.
            if (_guid == "" || InputBox.Text == "" || DateTime.Now - _lastTyping < TimeSpan.FromSeconds(3)) return;
            // The stamp is set before the await, so keys typed while the request is pending do not
            // start another.
            _lastTyping = DateTime.Now;
            Ok(await _api.Typing(_guid));
        }

        private void QuickBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(QuickBox.SelectedItem is ComboBoxItem q)) return;
            // Replaces whatever was typed with the quick reply's text; the caret moves to the end
            // so typing continues after it.
            InputBox.Text = (string)q.Tag;
            InputBox.CaretIndex = InputBox.Text.Length;
            InputBox.Focus();
        }

        private bool HasTarget()
        {
            if (_guid == "" && _imGuid == "") StatusText.Text = "请先选择会话";
            return _guid != "" || _imGuid != "";
        }

        /// <summary>发到打开的团队聊天或访客会话；空内容不发请求。</summary>
        private async Task<bool> SendText(string text)
        {
            // With empty text, the status shows this prompt and the || below stops before
            // HasTarget, so its "choose a session" prompt does not overwrite it.
            if (text == "") StatusText.Text = "请输入内容";
            if (text == "" || !HasTarget()) return false;
            if (!Ok(_imGuid != "" ? await _api.ImSend(_imGuid, text) : await _api.Reply(_guid, text))) return false;
            await LoadMessages();
            // True only after the server has accepted the message, so Send_Click clears the box
            // only then and a failed message stays for a retry.
            return true;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (await SendText(InputBox.Text.Trim())) InputBox.Clear();
        }

        /// <summary>文件或图片（按钮 Tag 为 image）：选一个上传，再把它的 fullurl 作为消息发出。</summary>
        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            if (!HasTarget()) return;
            // The button's Tag picks both the file filter and the server call; any other Tag
            // uploads as a general file.
            bool image = (string)((Button)sender).Tag == "image";
            var dlg = new OpenFileDialog { Filter = image ? "图片|*.png;*.jpg;*.jpeg;*.gif;*.bmp" : "所有文件|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            StatusText.Text = "上传中…";
            var r = image ? await _api.UploadImage(dlg.FileName) : await _api.UploadFile(dlg.FileName);
            // On failure, Ok replaces the "uploading" text with the server's message.
            if (!Ok(r)) return;
            StatusText.Text = "";
            // The upload's absolute fullurl is sent as ordinary text to whichever conversation is
            // open, whether visitor or team chat.
            await SendText(r.fullurl);
        }

        private async void StatusBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _filling skips changes made by LoadWorkbench, so only the user's choices are sent.
            if (_filling || !(StatusBox.SelectedItem is ComboBoxItem s)) return;
            Ok(await _api.SetStatus((string)s.Tag));
        }

        private async void TeamList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(TeamList.SelectedItem is ListBoxItem member)) return;
            // Always opens a one-to-one chat; the server gives the same guid from either side of a
            // pair, as the tests check.
            var r = await _api.ImOpen("single", (int)member.Tag);
            if (!Ok(r)) return;
            _imGuid = Str(r.data, "guid");
            // Clearing _guid also stops typing notices while a team chat is open.
            _guid = "";
            // Fires SessionList_SelectionChanged with no item, which returns without touching the
            // guids just set.
            SessionList.SelectedItem = null;
            ChatTitle.Text = "团队聊天：" + member.Content;
            await LoadMessages();
        }
    }
}
