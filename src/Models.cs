/*
 * Plain data holders passed between the portal calls and the UI. VPNClass describes a line and its
 * optional front proxy, RuleClass a rule template held in two formats, and DeviceClass one device
 * of the account. LogEntry is one log record whose content is fixed at construction, when its Hash
 * is derived from that content.
 */
using System;

namespace CyleNor
{
    /// <summary>线路（节点）信息：列表字段来自 app/node/，连接字段来自 app/node/info/{id}。</summary>
    public class VPNClass
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Location { get; set; }
        public string Expiration_Date { get; set; }
        public string Saas_Id { get; set; }
        public string Saas_App_Match { get; set; }
        public string Plan_Name { get; set; }
        public string Plan_Bandwidth { get; set; }

        // 主线路
        public string Of_type { get; set; }
        public string Of_server { get; set; }
        public string Of_port { get; set; }
        public string Of_username { get; set; }
        public string Of_password { get; set; }
        public string Of_cipher { get; set; }
        public string Of_udp { get; set; }
        /// <summary>
        /// Of_IfChain is the only non-string connection field; the other Of_ values, including port
        /// and udp, are kept as strings.
        /// </summary>
        public bool Of_IfChain { get; set; }

        // 前置代理（POP）
        public string Of_pop_public_protocol { get; set; }
        public string Of_pop_public_ip { get; set; }
        public string Of_pop_public_port { get; set; }
        public string Of_pop_public_username { get; set; }
        public string Of_pop_public_password { get; set; }
    }

    /// <summary>规则模板：Content 为 mihomo YAML，ContentFlow 为 sing-box JSON。</summary>
    public class RuleClass
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Content { get; set; }
        public string ContentFlow { get; set; }
    }

    /// <summary>待上报的一条日志。Hash 由内容计算，用于去重。</summary>
    public class LogEntry
    {
        public string Uid { get; }
        public string Token { get; }
        public string DeviceUuid { get; }
        public string Session { get; }
        public string Time { get; }
        public string Ip { get; }
        public string Level { get; }
        public string Message { get; }
        public string Hash { get; }
        /// <summary>
        /// RetryCount and LastRetryTime are the only settable members, so an entry's content and
        /// Hash stay fixed while its retry bookkeeping changes.
        /// </summary>
        public int RetryCount { get; set; }
        public DateTime LastRetryTime { get; set; }

        public LogEntry(string uid, string token, string deviceUuid, string session,
            string time, string ip, string level, string message)
        {
            Uid = uid;
            Token = token;
            DeviceUuid = deviceUuid;
            Session = session;
            Time = time;
            Ip = ip;
            Level = level;
            Message = message;
            // Token, Ip and the retry fields are left out of the hash input, so two entries that
            // differ only in those get the same Hash. The "|" separators keep level "a" with
            // message "bc" ("a|bc") apart from level "ab" with message "c" ("ab|c").
            Hash = Service.GetMd5Hash(uid + "|" + deviceUuid + "|" + session + "|" + time + "|" + level + "|" + message);
        }
    }

    /// <summary>账号下的设备（app/device/list）。</summary>
    public class DeviceClass
    {
        public string Device_Uuid { get; set; }
        public string Device_Name { get; set; }
        public string Platform { get; set; }
        public string Last_Seen { get; set; }
    }
}
