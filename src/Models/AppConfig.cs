/*
 * Holds the client settings and saved login, and reads and writes them as JSON in config.json
 * beside the program. Load falls back to defaults when the file is missing or unreadable, and Save
 * ignores write failures. Protect and Unprotect convert a password to and from Base64 DPAPI
 * ciphertext for the current Windows user; Load and Save do not call them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CustomerServiceAgent.Models
{
    /// <summary>
    /// 本地配置（程序目录下的 config.json）。
    /// 保存登录信息、服务器与接口配置。
    /// </summary>
    public class AppConfig
    {
        /// <summary>网站根域名</summary>
        public string BaseUrl { get; set; } = "https://www.helpdesk.example";
        public string WsUrl { get; set; } = "wss://www.helpdesk.example:2348";
        public string AdminEntry { get; set; } = "";
        public int AdminId { get; set; }
        public string Token { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string Avatar { get; set; } = "";
        public string CheckUpdateUrl { get; set; } = "";
        /// <summary>标题栏主题</summary>
        public string TitleTheme { get; set; } = "white";
        /// <summary>隐藏的 GUID 列表（key=guid, value=时间戳）</summary>
        public Dictionary<string, long> HiddenGuids { get; set; } = new Dictionary<string, long>();
        /// <summary>记住账号</summary>
        public bool Remember { get; set; }
        public string SavedUser { get; set; } = "";
        /// <summary>登录密码（用 DPAPI 加密后 Base64 存储）</summary>
        public string SavedPwd { get; set; } = "";

        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope, so only the same Windows user account can
        /// decrypt the result; empty input or any failure returns an empty string.
        /// </summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Bad Base64, ciphertext made by another user account or empty input all return an empty
        /// string, so such a SavedPwd reads as blank.
        /// </summary>
        public static string Unprotect(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return "";
            try
            {
                byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Based on the application's base directory rather than the working directory, so the file
        /// location does not depend on how the program is launched.
        /// </summary>
        private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // Keys missing from the file keep their initializer defaults, and property
                    // names are matched case-sensitively against the names Save writes.
                    var cfg = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                    // 兼容旧配置：若缺少 HiddenGuids（null），补一个空字典
                    if (cfg.HiddenGuids == null) cfg.HiddenGuids = new Dictionary<string, long>();
                    return cfg;
                }
            }
            catch { }
            // Any read or parse error falls through to a fresh default config, so a corrupt file
            // is ignored and overwritten on the next Save.
            return new AppConfig();
        }

        public void Save()
        {
            try
            {
                // Every public property is written, HiddenGuids included; errors such as a
                // read-only program folder are swallowed.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }
    }
}
