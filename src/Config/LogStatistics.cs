/*
 * Accumulates activity statistics from the proxy core's controller output. AddLogLine matches each
 * /logs line against the mihomo pattern first and the sing-box pattern second, then counts TCP or
 * UDP, the outbound category and how often each target is connected to. AddConnections turns
 * successive /connections snapshots into per-host byte totals by adding only the growth since the
 * previous snapshot. One instance is shared, and Service.Logs wraps its calls to it in StatsLock.
 * Readers receive a copy from Clone, which also copies both dictionaries so the snapshot cannot
 * change while it is being read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor.Config
{
    /// <summary>
    /// 活动日志统计：由内核（sing-box clash_api / mihomo external-controller）的日志行与连接快照累计。
    /// </summary>
    public class LogStatistics
    {
        // TotalCount：计入的日志行数（连接行与错误行）
        public long TcpCount, UdpCount, SaasCount, PopCount, DirectCount, RejectCount, ErrorCount, TotalCount;
        // 目标（目的主机）→ 连接数 / 流量字节数
        public Dictionary<string, long> TargetCounts = new Dictionary<string, long>();
        /// <summary>
        /// Keyed by the snapshot's host, or by destination IP when there is no host, whereas
        /// TargetCounts is keyed by the host taken from log lines. The same site can therefore
        /// appear under different keys in the two maps.
        /// </summary>
        public Dictionary<string, long> TargetBytes = new Dictionary<string, long>();

        // mihomo：[TCP] 127.0.0.1:50000(app.exe) --> example.com:443 match DomainSuffix(example.com) using MainProxy[PoProxy]
        private static readonly Regex MihomoConnection = new Regex(@"\[(TCP|UDP)\] .*?--> (\S+):\d+ .*?using (.+)$");
        // sing-box：outbound/socks[MainProxy]: outbound connection to example.com:443（packet connection 为 UDP）
        private static readonly Regex SingBoxConnection = new Regex(@"outbound/\S*?\[([^\]]+)\]: outbound (packet )?connection to (\S+):\d+");

        public double GetTcpPercent()
        {
            // For example, 3 TCP and 1 UDP give 3 * 100 / 4 = 75.0. It returns 0 when nothing has
            // been counted, which avoids dividing by zero.
            return TcpCount + UdpCount == 0 ? 0 : TcpCount * 100.0 / (TcpCount + UdpCount);
        }

        public double GetUdpPercent()
        {
            return TcpCount + UdpCount == 0 ? 0 : UdpCount * 100.0 / (TcpCount + UdpCount);
        }

        // 按连接数排序的前 n 个目标
        public List<KeyValuePair<string, long>> GetTopTargets(int n)
        {
            // Equal counts are ordered by ordinal key, so the list keeps the same order between
            // refreshes. An n larger than the number of targets returns all of them.
            return TargetCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(n).ToList();
        }

        // 按流量排序的前 n 个目标
        public List<KeyValuePair<string, long>> GetTopTargetsByBytes(int n)
        {
            return TargetBytes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(n).ToList();
        }

        public LogStatistics Clone()
        {
            // MemberwiseClone copies all the counters, but it leaves both dictionaries shared with
            // the original, so the next two lines replace them with copies.
            var copy = (LogStatistics)MemberwiseClone();
            copy.TargetCounts = new Dictionary<string, long>(TargetCounts);
            copy.TargetBytes = new Dictionary<string, long>(TargetBytes);
            return copy;
        }

        /// <summary>
        /// 计入内核 /logs 的一行（type 为级别，payload 为内容），有计入时返回 true。
        /// chainServer：代理链时主线路的服务器，sing-box 会另记一行 PoProxy 连往它的前置一跳，不计为连接
        /// </summary>
        public bool AddLogLine(string type, string payload, string chainServer = null)
        {
            // Error-level lines are counted in TotalCount and ErrorCount even when they are not
            // connection lines.
            bool isError = string.Equals(type, "error", StringComparison.OrdinalIgnoreCase);
            string network = null, target = null, outbound = null;
            // A null payload is matched as empty text. The sing-box pattern is tried only when the
            // mihomo pattern fails.
            Match m = MihomoConnection.Match(payload ?? "");
            if (m.Success)
            {
                network = m.Groups[1].Value;
                target = m.Groups[2].Value;
                outbound = m.Groups[3].Value;
            }
            else if ((m = SingBoxConnection.Match(payload ?? "")).Success)
            {
                network = m.Groups[2].Success ? "UDP" : "TCP";
                target = m.Groups[3].Value;
                outbound = m.Groups[1].Value;
                // With a proxy chain, sing-box logs the PoProxy hop to the main line's server as a
                // separate line. Clearing network keeps that hop from being counted as a
                // connection, but it is still counted if the line is an error.
                if (outbound == "PoProxy" && target == chainServer)
                {
                    network = null;
                }
            }
            if (network == null && !isError)
            {
                // Lines that are neither connections nor errors change nothing, and returning
                // false tells the caller not to raise a notification.
                return false;
            }

            TotalCount++;
            if (isError)
            {
                ErrorCount++;
            }
            if (network == null)
            {
                return true;
            }

            // Any network value other than "TCP" is counted as UDP.
            if (network == "TCP") TcpCount++; else UdpCount++;
            // 按承载的出站分类：MainProxy→SaaS，PoProxy→POP，direct→直连，reject→拒绝
            if (outbound.Contains("MainProxy")) SaasCount++;
            else if (outbound.Contains("PoProxy")) PopCount++;
            else if (outbound.StartsWith("direct", StringComparison.OrdinalIgnoreCase)) DirectCount++;
            else if (outbound.StartsWith("reject", StringComparison.OrdinalIgnoreCase)) RejectCount++;

            // Starts a new target at 1, or adds 1 to its existing count.
            TargetCounts[target] = (TargetCounts.TryGetValue(target, out long count) ? count : 0) + 1;
            return true;
        }

        /// <summary>
        /// 计入内核 /connections 快照的流量；seen 记录每个连接已计入的字节数，只累加增量。有计入时返回 true
        /// </summary>
        public bool AddConnections(string json, Dictionary<string, long> seen)
        {
            // A missing or non-array "connections" field is treated as an empty list, which then
            // drops every tracked id from seen. Text that is not valid JSON throws out of
            // JObject.Parse.
            JArray connections = JObject.Parse(json)["connections"] as JArray ?? new JArray();
            bool changed = false;
            var alive = new HashSet<string>();
            foreach (JToken c in connections)
            {
                string host = (string)c["metadata"]?["host"];
                if (string.IsNullOrEmpty(host))
                {
                    host = (string)c["metadata"]?["destinationIP"];
                }
                // Connections without an id are identified by their serialized metadata, or by ""
                // when there is no metadata either.
                string id = (string)c["id"] ?? c["metadata"]?.ToString(Formatting.None) ?? "";
                long bytes = ((long?)c["upload"] ?? 0) + ((long?)c["download"] ?? 0);
                alive.Add(id);
                // For example, 1000 bytes seen before and 1500 now adds 500. A connection seen for
                // the first time adds its whole total. seen is updated even when there is no host,
                // so a later snapshot does not count the same bytes again.
                long delta = bytes - (seen.TryGetValue(id, out long old) ? old : 0);
                seen[id] = bytes;
                // A zero or negative growth adds nothing and does not mark the statistics as
                // changed.
                if (delta <= 0 || string.IsNullOrEmpty(host))
                {
                    continue;
                }
                TargetBytes[host] = (TargetBytes.TryGetValue(host, out long sum) ? sum : 0) + delta;
                changed = true;
            }
            // 已关闭的连接不再跟踪
            foreach (string id in seen.Keys.Where(k => !alive.Contains(k)).ToList())
            {
                seen.Remove(id);
            }
            return changed;
        }
    }
}
