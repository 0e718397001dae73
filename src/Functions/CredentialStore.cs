/*
 * Per-user credentials and settings kept in one JSON file under the roaming application data
 * folder, plus the last user and a device UUID. Each file access takes FileLock, rereads the whole
 * file and, when writing, rewrites all of it. SaveCurrentUserCredential copies Service's current
 * settings into the stored item, and ApplyUserCredential copies a stored item back into Service's
 * static fields. The token is held in memory as plain text and goes to disk only through the
 * encrypted TokenEncrypted property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CyleNor.Functions
{
    /// <summary>一个用户的本地凭据与设置。Token 在文件中以 Service.Encrypt 加密保存。</summary>
    public class CredentialItem
    {
        public string Username { get; set; } = "";
        [JsonIgnore]
        public string Token { get; set; } = "";
        [JsonProperty("Token")]
        private string TokenEncrypted
        {
            // An empty token is written as "" and is not passed to Encrypt.
            get { return string.IsNullOrEmpty(Token) ? "" : Service.Encrypt(Token); }
            // An empty stored value, or a null result from Decrypt, leaves Token as "", so Token
            // is never null after loading.
            set { Token = string.IsNullOrEmpty(value) ? "" : (Service.Decrypt(value) ?? ""); }
        }
        public bool AutoLogin { get; set; }
        public string Server { get; set; } = "";
        public string Rule_id { get; set; } = "";
        public string UnselectedSaaSRules { get; set; } = "";
        public string LogStatisticsEnabled { get; set; } = "";

        // 登录时记下的用户信息，自动登录时显示
        public string Uid { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "";
        public int SaasRuleOnly { get; set; }

        // 设置
        public string Language { get; set; } = "";
        public bool CloseOnExit { get; set; }
        public bool RemoteDNS { get; set; } = true;
        public string EnableCustomDNS { get; set; } = "0";
        public string CustomDNSIP { get; set; } = "";
        public bool TunMode { get; set; }
        public bool GEOIP_CN_DIRECT { get; set; } = true;
        public bool EnableProxy { get; set; }
        public string ProxyPort { get; set; } = "8019";
    }

    /// <summary>
    /// 本机凭据库：用户应用数据目录下一个文件，每个用户名一项，
    /// 另记最后登录的用户与本机 device_uuid（只生成一次）。
    /// </summary>
    public static class CredentialStore
    {
        private class StoreData
        {
            public string LastUser { get; set; } = "";
            public string DeviceUuid { get; set; } = "";
            /// <summary>
            /// Keyed by username with the default case-sensitive string comparison, so names
            /// differing only in case are separate entries.
            /// </summary>
            public Dictionary<string, CredentialItem> Users { get; set; } = new Dictionary<string, CredentialItem>();
        }

        private static readonly object FileLock = new object();

        // 凭据文件路径
        public static string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyleNor", "credentials.json");

        private static StoreData Read()
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    // A file whose content deserializes to null gives a fresh, empty store.
                    return JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(StorePath)) ?? new StoreData();
                }
            }
            catch (Exception)
            {
                // 文件损坏时重新开始
            }
            // A missing, unreadable or malformed file gives an empty store, and the next Write
            // replaces the old file with it.
            return new StoreData();
        }

        private static void Write(StoreData data)
        {
            // Creates the folder on first save. Failures to write are not caught here and reach
            // the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>读取用户凭据，不存在时返回新项（不会返回 null）。</summary>
        public static CredentialItem LoadUserCredential(string username)
        {
            username = username ?? "";
            lock (FileLock)
            {
                CredentialItem item;
                // Null entries are treated as missing. The Username is reset to the lookup key, so
                // it matches the name the item is stored under.
                if (Read().Users.TryGetValue(username, out item) && item != null)
                {
                    item.Username = username;
                    return item;
                }
                // The new item is not written to the file until SaveUserCredential is called.
                return new CredentialItem { Username = username };
            }
        }

        /// <summary>保存用户凭据，并记为最后登录的用户。</summary>
        public static void SaveUserCredential(CredentialItem credential)
        {
            if (credential == null) return;
            lock (FileLock)
            {
                StoreData data = Read();
                string name = credential.Username ?? "";
                // An empty username is still stored, under the key "", but it never becomes
                // LastUser.
                data.Users[name] = credential;
                if (name != "") data.LastUser = name;
                Write(data);
            }
        }

        /// <summary>把 Service 中的当前设置写入当前用户的凭据。</summary>
        public static void SaveCurrentUserCredential()
        {
            // Starting from the stored item keeps the fields not set below, such as the token,
            // server and rule choices.
            CredentialItem credential = LoadUserCredential(Service.username);
            credential.Language = Service.applang;
            credential.CloseOnExit = Service.CloseOnExit;
            credential.RemoteDNS = Service.RemoteDNS;
            credential.EnableCustomDNS = Service.EnableCustomDNS;
            credential.CustomDNSIP = Service.CustomDNSIP;
            credential.TunMode = Service.TunMode;
            credential.GEOIP_CN_DIRECT = Service.GEOIP_CN_DIRECT;
            credential.EnableProxy = Service.EnableProxy;
            credential.ProxyPort = Service.ProxyPort;
            SaveUserCredential(credential);
        }

        /// <summary>把用户凭据写回 Service（SaveCurrentUserCredential 的反向）。</summary>
        public static void ApplyUserCredential(CredentialItem credential)
        {
            Service.username = credential.Username;
            Service.user_token = credential.Token;
            // The token type is "Bearer" only when there is a token, and "" otherwise.
            Service.user_token_type = credential.Token != "" ? "Bearer" : "";
            Service.uid = credential.Uid;
            Service.phone = credential.Phone;
            Service.email = credential.Email;
            Service.user_role = credential.Role;
            Service.saas_rule_only = credential.SaasRuleOnly;
            Service.lc_select_server_id = credential.Server;
            Service.lc_select_rule_id = credential.Rule_id;
            Service.unselectedSaaSRules = credential.UnselectedSaaSRules;
            // An empty Language keeps the current app language. Every other field is overwritten,
            // even with empty values.
            if (credential.Language != "") Service.applang = credential.Language;
            Service.CloseOnExit = credential.CloseOnExit;
            Service.RemoteDNS = credential.RemoteDNS;
            Service.EnableCustomDNS = credential.EnableCustomDNS;
            Service.CustomDNSIP = credential.CustomDNSIP;
            Service.TunMode = credential.TunMode;
            Service.GEOIP_CN_DIRECT = credential.GEOIP_CN_DIRECT;
            Service.EnableProxy = credential.EnableProxy;
            Service.ProxyPort = credential.ProxyPort;
        }

        /// <summary>最后登录的用户名</summary>
        public static string LastUsername
        {
            get { lock (FileLock) { return Read().LastUser ?? ""; } }
        }

        /// <summary>本机设备标识，首次调用时生成并保存。</summary>
        public static string GetDeviceUuid()
        {
            lock (FileLock)
            {
                StoreData data = Read();
                if (string.IsNullOrEmpty(data.DeviceUuid))
                {
                    // Generated only when the store has no UUID. A missing or malformed file
                    // therefore leads to a new UUID.
                    data.DeviceUuid = Guid.NewGuid().ToString();
                    Write(data);
                }
                return data.DeviceUuid;
            }
        }
    }
}
