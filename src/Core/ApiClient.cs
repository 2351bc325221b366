/*
 * Sends requests to the helpdesk workstation endpoints and turns every outcome into an ApiResult.
 * The constructor fixes a site root and a base URL made of that root plus an admin entry. Most
 * public methods pick a path and a small form, then go through PostAsync or GetAsync. These two
 * add the admin id and token when both are set, URL-encode the pairs and parse the JSON reply.
 * Login alone posts to the site root without credentials. AdminId and Token are plain settable
 * properties, so until both are set, requests go out without credentials, and network errors,
 * non-success statuses and unparseable bodies all come back as code -1 with a message rather than
 * as exceptions.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CustomerServiceAgent.Core
{
    /// <summary>
    /// 通用接口返回结构。
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// The lower-case property names match the JSON keys directly, because Parse deserializes
        /// with default options, which compare names case-sensitively.
        /// </summary>
        public int code { get; set; }
        public string msg { get; set; } = "";
        public string status { get; set; } = "";
        /// <summary>
        /// data stays a raw JsonElement so each caller reads its own shape; when the reply has no
        /// data key it keeps the default element, whose ValueKind is Undefined.
        /// </summary>
        public JsonElement data { get; set; }
        /// <summary>
        /// url, fullurl, filename and filesize are filled only when the reply carries these keys;
        /// otherwise they stay empty strings and 0.
        /// </summary>
        public string url { get; set; } = "";
        public string fullurl { get; set; } = "";
        public string filename { get; set; } = "";
        public long filesize { get; set; }
    }

    /// <summary>调用客服工作台接口（humanhelper 插件）。</summary>
    public class ApiClient
    {
        /// <summary>
        /// Holds the site root plus the admin entry, and is the only address SetAdminEntry changes;
        /// every authenticated path is appended to it.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Trailing slashes are stripped, so joining with "/" never doubles the slash; Login builds
        /// on this root rather than on _baseUrl.
        /// </summary>
        private readonly string _siteUrl;
        /// <summary>
        /// One HttpClient serves every request with a 35-second timeout; a timeout surfaces as an
        /// exception and therefore as code -1.
        /// </summary>
        private readonly HttpClient _http;
        public int AdminId { get; set; }
        public string Token { get; set; } = "";

        public ApiClient(string baseUrl, string adminEntry)
        {
            _siteUrl = baseUrl.TrimEnd('/');
            string entry = (adminEntry ?? "").Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(entry)) entry = "EFobwV20.php";
            _baseUrl = _siteUrl + "/" + entry;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
            // Every request carries X-Requested-With: XMLHttpRequest, marking it as an AJAX-style
            // call for the server.
            _http.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        }

        /// <summary>
        /// Unlike the constructor, a blank entry here leaves the current base URL unchanged instead
        /// of restoring the default entry.
        /// </summary>
        public void SetAdminEntry(string adminEntry)
        {
            string entry = (adminEntry ?? "").Trim().Trim('/');
            if (!string.IsNullOrWhiteSpace(entry)) _baseUrl = _siteUrl + "/" + entry;
        }

        /// <summary>
        /// Mutates the given dictionary: credentials are added only when AdminId is positive and
        /// Token is non-empty, and they overwrite any admin_id or token keys already present.
        /// </summary>
        private void AddAuth(Dictionary<string, string> form)
        {
            if (AdminId > 0 && !string.IsNullOrEmpty(Token))
            {
                form["admin_id"] = AdminId.ToString();
                form["token"] = Token;
            }
        }

        /// <summary>
        /// Empty or whitespace bodies and a literal JSON null both yield code -1 with the
        /// empty-reply message; malformed JSON or a type mismatch, such as code sent as a string,
        /// yields code -1 with the format-error message.
        /// </summary>
        private static ApiResult Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new ApiResult { code = -1, msg = "接口返回为空" };
            try
            {
                return JsonSerializer.Deserialize<ApiResult>(text) ?? new ApiResult { code = -1, msg = "接口返回为空" };
            }
            catch
            {
                return new ApiResult { code = -1, msg = "接口返回格式错误" };
            }
        }

        private async Task<ApiResult> PostAsync(string path, Dictionary<string, string> form)
        {
            AddAuth(form);
            string full = _baseUrl + path;
            // Pairs are joined as key=value with "&", and each side is percent-encoded, so content
            // containing "&" or "=" stays intact; a null value is sent as an empty string.
            var sb = new System.Text.StringBuilder();
            foreach (var kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            try
            {
                using (var content = new StringContent(sb.ToString(), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (var resp = await _http.PostAsync(full, content).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is read first, but a non-success status returns only "HTTP " plus
                    // the numeric code, for example "HTTP 500", and the body is dropped.
                    if (!resp.IsSuccessStatusCode) return new ApiResult { code = -1, msg = "HTTP " + (int)resp.StatusCode };
                    return Parse(text);
                }
            }
            catch (Exception ex) { return new ApiResult { code = -1, msg = ex.Message }; }
        }

        /// <summary>
        /// Encodes the pairs the same way as PostAsync but puts them in the query string; the "?"
        /// is added only when at least one pair exists, so a credential-less call with an empty
        /// form hits the bare path.
        /// </summary>
        private async Task<ApiResult> GetAsync(string path, Dictionary<string, string> query)
        {
            AddAuth(query);
            var sb = new System.Text.StringBuilder();
            foreach (var kv in query)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            string url = _baseUrl + path + (sb.Length > 0 ? "?" + sb.ToString() : "");
            try
            {
                using (var resp = await _http.GetAsync(url).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return new ApiResult { code = -1, msg = "HTTP " + (int)resp.StatusCode };
                    return Parse(text);
                }
            }
            catch (Exception ex) { return new ApiResult { code = -1, msg = ex.Message }; }
        }

        /// <summary>
        /// Posts to an absolute URL and, unlike PostAsync, never adds admin_id or token.
        /// </summary>
        private async Task<ApiResult> PostPublicAsync(string url, Dictionary<string, string> form)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            try
            {
                using (var content = new StringContent(sb.ToString(), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (var resp = await _http.PostAsync(url, content).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return new ApiResult { code = -1, msg = "HTTP " + (int)resp.StatusCode };
                    return Parse(text);
                }
            }
            catch (Exception ex) { return new ApiResult { code = -1, msg = ex.Message }; }
        }

        // ---------------- 公开方法 ----------------

        /// <summary>登录</summary>
        public Task<ApiResult> Login(string username, string password)
        {
            // Built from the site root, so SetAdminEntry has no effect on where login requests go.
            string loginUrl = _siteUrl + "/addons/humanhelper/index/desktop_login";
            var form = new Dictionary<string, string> { { "username", username }, { "password", password } };
            return PostPublicAsync(loginUrl, form);
        }

        /// <summary>会话列表</summary>
        public Task<ApiResult> Lists() => GetAsync("/humanhelper/lists", new Dictionary<string, string> { { "limit", "100" } });

        /// <summary>历史消息</summary>
        public Task<ApiResult> Messages(string guid) => GetAsync("/humanhelper/messages", new Dictionary<string, string> { { "guid", guid } });

        /// <summary>发送消息</summary>
        public Task<ApiResult> Reply(string guid, string content) => PostAsync("/humanhelper/reply", new Dictionary<string, string> { { "guid", guid }, { "content", content } });

        /// <summary>接入会话</summary>
        public Task<ApiResult> Accept(string guid) => PostAsync("/humanhelper/accept", new Dictionary<string, string> { { "guid", guid } });

        /// <summary>设置我的坐席状态</summary>
        public Task<ApiResult> SetStatus(string status) => PostAsync("/humanhelper/setStatus", new Dictionary<string, string> { { "status", status } });

        /// <summary>结束会话</summary>
        public Task<ApiResult> Close(string guid) => PostAsync("/humanhelper/close", new Dictionary<string, string> { { "guid", guid } });

        /// <summary>转交会话给其他客服</summary>
        public Task<ApiResult> Transfer(string guid, int toAdminId) => PostAsync("/humanhelper/transfer", new Dictionary<string, string> { { "guid", guid }, { "to_admin_id", toAdminId.ToString() } });

        /// <summary>获取快捷话术列表</summary>
        public Task<ApiResult> QuickList() => GetAsync("/humanhelper/quicklist", new Dictionary<string, string>());

        /// <summary>获取客服列表</summary>
        public Task<ApiResult> AgentList() => GetAsync("/humanhelper/agentlist", new Dictionary<string, string>());

        /// <summary>获取工作台统计数据</summary>
        public Task<ApiResult> Stats() => GetAsync("/humanhelper/stats", new Dictionary<string, string>());

        /// <summary>获取我的坐席状态</summary>
        public Task<ApiResult> MyStatus() => GetAsync("/humanhelper/myStatus", new Dictionary<string, string>());

        /// <summary>发送正在输入状态</summary>
        public Task<ApiResult> Typing(string guid) => GetAsync("/humanhelper/typing", new Dictionary<string, string> { { "guid", guid } });

        /// <summary>通过 multipart/form-data 上传文件</summary>
        /// <param name="filePath">本地文件路径</param>
        public async Task<ApiResult> UploadFile(string filePath)
        {
            // A missing file returns code 1 without sending anything, which differs from the -1
            // used for transport and parse failures.
            if (!System.IO.File.Exists(filePath)) return new ApiResult { code = 1, msg = "文件不存在" };

            try
            {
                // The nested using blocks dispose the file stream and the multipart body only
                // after the response is read, because the file is streamed during PostAsync.
                using (var content = new MultipartFormDataContent())
                {
                    // 文件部分
                    using (var fs = System.IO.File.OpenRead(filePath))
                    using (var streamContent = new StreamContent(fs))
                    {
                        // The file part is always labelled application/octet-stream under the
                        // field name "file", and the local file name is sent as the part's
                        // filename.
                        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        content.Add(streamContent, "file", System.IO.Path.GetFileName(filePath));

                        // 认证参数
                        var form = new Dictionary<string, string>();
                        // Credentials travel as separate multipart text fields, not in the URL,
                        // and only when AddAuth supplies them.
                        AddAuth(form);
                        foreach (var kv in form)
                            content.Add(new StringContent(kv.Value), kv.Key);

                        using (var resp = await _http.PostAsync(_baseUrl + "/humanhelper/uploadFile", content).ConfigureAwait(false))
                        {
                            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!resp.IsSuccessStatusCode) return new ApiResult { code = -1, msg = "HTTP " + (int)resp.StatusCode };
                            return Parse(text);
                        }
                    }
                }
            }
            catch (Exception ex) { return new ApiResult { code = -1, msg = ex.Message }; }
        }

        // ================ 团队内部客服聊天 ================

        /// <summary>获取团队内的客服列表</summary>
        public Task<ApiResult> TeamList() => GetAsync("/humanhelper/teamList", new Dictionary<string, string>());

        /// <summary>打开/创建团队聊天会话</summary>
        /// <param name="otherId">对方 id</param>
        public Task<ApiResult> ImOpen(string type, int otherId) =>
            PostAsync("/humanhelper/imOpen", new Dictionary<string, string> { { "type", type }, { "other_id", otherId.ToString() } });

        /// <summary>获取会话的消息历史</summary>
        public Task<ApiResult> ImMessages(string guid) =>
            GetAsync("/humanhelper/imMessages", new Dictionary<string, string> { { "guid", guid } });

        /// <summary>发送消息到会话</summary>
        public Task<ApiResult> ImSend(string guid, string content) =>
            PostAsync("/humanhelper/imSend", new Dictionary<string, string> { { "guid", guid }, { "content", content } });
        /// <summary>上传图片</summary>
        public async Task<ApiResult> UploadImage(string filePath)
        {
            // A missing image returns code 1 without sending anything, just like UploadFile.
            if (!System.IO.File.Exists(filePath)) return new ApiResult { code = 1, msg = "图片不存在" };

            try
            {
                // 根据扩展名确定 MIME 类型
                string ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                // Example: ".PNG" lowercases to ".png" and maps to image/png, while ".webp" or a
                // file with no extension falls through to image/jpeg.
                string mime = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : "image/jpeg";

                using (var content = new MultipartFormDataContent())
                {
                    // 图片文件部分（字段名为 "image"）
                    using (var fs = System.IO.File.OpenRead(filePath))
                    using (var streamContent = new StreamContent(fs))
                    {
                        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
                        // The field name here is "image", unlike "file" in UploadFile, and the
                        // request goes to a different route.
                        content.Add(streamContent, "image", System.IO.Path.GetFileName(filePath));

                        // 认证参数
                        var form = new Dictionary<string, string>();
                        AddAuth(form);
                        foreach (var kv in form)
                            content.Add(new StringContent(kv.Value), kv.Key);

                        using (var resp = await _http.PostAsync(_baseUrl + "/humanhelper/uploadImage", content).ConfigureAwait(false))
                        {
                            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!resp.IsSuccessStatusCode) return new ApiResult { code = -1, msg = "HTTP " + (int)resp.StatusCode };
                            return Parse(text);
                        }
                    }
                }
            }
            catch (Exception ex) { return new ApiResult { code = -1, msg = ex.Message }; }
        }
    }
}
