using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CyleNor.Config
{
    /// <summary>
    /// SaaS 路由规则解析器：把后端 SaaSRulePackage 的 CIDR/Domain 文本转换为 Clash YAML 规则行或 Sing-box 规则片段。
    ///   每行格式：Type,Value 或单独的 CIDR/Domain（无类型前缀，按内容推断为 IP-CIDR 或 DOMAIN-SUFFIX）
    ///   支持类型：IP-CIDR, IP-CIDR6, DOMAIN-SUFFIX, DOMAIN, DOMAIN-KEYWORD, NETWORK；
    ///   GEOSITE, GEOIP, SRC-PORT, DST-PORT, SRC-IP-CIDR, PROCESS-NAME, PROCESS-PATH 原样透传
    /// 过滤 `*`（防止错误注入兜底路由）和注释 #。
    /// </summary>
    public static class SaaSRuleParser
    {
        /// <summary>
        /// 解析单包 CIDR + Domain 文本，输出 Clash 规则行（含 \r 便于 sock_content 拼接）。
        /// </summary>
        /// <param name="cidrContent">后端返回的 CIDR_Content 字符串，多行以 \r 或 \n 分隔。</param>
        /// <param name="domainContent">后端返回的 Domain_Content 字符串。</param>
        /// <param name="isBlack">1=黑网（DIRECT），其它=外包（MainProxy）。</param>
        /// <returns>拼接好的 Clash YAML 片段（每行 "  - " + 规则 + \r\n）。</returns>
        public static string Parse(string cidrContent, string domainContent, int isBlack)
        {
            // 衔接成一串，逐行解析
            string combined = (cidrContent ?? "") + "\n" + (domainContent ?? "");
            // Only 1 means black. 0, negatives and any other value route to MainProxy.
            string target = (isBlack == 1) ? "DIRECT" : "MainProxy";

            HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> emittedLines = new List<string>();

            // Splitting on both characters with RemoveEmptyEntries treats \r\n, \n and \r alike
            // and drops blank lines.
            string[] lines = combined.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                // 注释行
                if (line.StartsWith("#")) continue;
                // 兜底通配符（后端会过滤，本地再保险一层）
                if (line == "*") continue;

                string clashRule = ParseLine(line, target);
                if (clashRule == null)
                    continue;

                // The key is case-folded, so "A.com" and "a.com" count once. The first spelling
                // seen is the one emitted.
                if (emitted.Add(clashRule.ToUpperInvariant()))
                {
                    emittedLines.Add(clashRule);
                }
            }

            // No rules gives an empty string, never null.
            if (emittedLines.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();
            foreach (string cr in emittedLines)
                sb.Append("  - ").Append(cr).Append("\r\n");

            return sb.ToString();
        }

        /// <summary>
        /// 解析所有 SaaS 规则包（ISSelected == true 或 Rule_Black == 1 即收集），输出完整的 Clash 规则字符串。
        /// SaaS 客户端只关心 ISSelected 的包 + Rule_Black 的客户黑网包。
        /// </summary>
        public static string ParseAll(IEnumerable<SaaSRulePackage> rulePackages)
        {
            if (rulePackages == null) return "";

            StringBuilder result = new StringBuilder();
            // The key includes the target. The same value in a black package and a selected
            // package therefore yields two lines, in package order, while the Sing-box path keeps
            // only one.
            HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SaaSRulePackage pkg in rulePackages.Where(r => r.ISSelected || r.Rule_Black == 1))
            {
                string target = (pkg.Rule_Black == 1) ? "DIRECT" : "MainProxy";

                string combined = (pkg.CIDR_Content ?? "") + "\n" + (pkg.Domain_Content ?? "");
                foreach (string raw in combined.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line == "*")
                        continue;

                    string clashRule = ParseLine(line, target);
                    if (clashRule == null) continue;

                    if (emitted.Add(clashRule.ToUpperInvariant()))
                        result.Append("  - ").Append(clashRule).Append("\r\n");
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// 解析单行规则。返回 "TYPE,Value,TARGET" 或 null（无效行 / 不合法）。
        /// </summary>
        private static string ParseLine(string line, string target)
        {
            // Only the first two fields count. In "DOMAIN,a.com,no-resolve" the third field is
            // ignored, and the target always comes from the package.
            string[] parts = line.Split(',');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = parts[i].Trim();

            // 单部分：历史上一个字符串只能是 CIDR 或 Domain，类型由内容格式推断
            if (parts.Length == 1)
            {
                string entry = parts[0];
                string cidr = NormalizeIPCIDR(entry);
                if (cidr != null)
                    return "IP-CIDR," + cidr + "," + target;
                string domain = NormalizeDomain(entry);
                if (domain != null)
                    return "DOMAIN-SUFFIX," + domain + "," + target;
                return null;
            }

            if (parts.Length < 2)
                return null;

            string ruleType = parts[0].ToUpperInvariant();
            string value = parts[1];

            // 端口/协议通配 `*` 直接丢弃（后端已过滤，但这里再保险一次）
            if (value == "*")
                return null;

            // 宽松匹配（SUFFIX / KEYWORD 缩写）
            switch (ruleType)
            {
                case "SUFFIX":
                case "DOMAIN-SUFFIX":
                {
                    string d = NormalizeDomain(value);
                    return d != null ? "DOMAIN-SUFFIX," + d + "," + target : null;
                }
                case "KEYWORD":
                case "DOMAIN-KEYWORD":
                {
                    string k = NormalizeKeyword(value);
                    return k != null ? "DOMAIN-KEYWORD," + k + "," + target : null;
                }
                case "DOMAIN":
                {
                    string d = NormalizeDomain(value);
                    return d != null ? "DOMAIN," + d + "," + target : null;
                }
                case "IP-CIDR":
                {
                    string cidr = NormalizeIPCIDR(value);
                    return cidr != null ? "IP-CIDR," + cidr + "," + target : null;
                }
                case "IP-CIDR6":
                {
                    string cidr = NormalizeIPCIDR(value);
                    return cidr != null ? "IP-CIDR6," + cidr + "," + target : null;
                }
                case "NETWORK":
                {
                    // The Clash output uses upper case TCP/UDP; the Sing-box path lowercases
                    // instead.
                    string u = value.ToUpperInvariant();
                    if (u != "TCP" && u != "UDP") return null;
                    return "NETWORK," + u + "," + target;
                }
                case "GEOSITE":
                case "SRC-PORT":
                case "DST-PORT":
                case "GEOIP":
                case "SRC-IP-CIDR":
                case "PROCESS-NAME":
                case "PROCESS-PATH":
                {
                    // 这些类型原样透传（不强制校验）
                    if (string.IsNullOrWhiteSpace(value)) return null;
                    return ruleType + "," + value + "," + target;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// This requires exactly four octets of 0 to 255. Leading zeros such as "010" pass and are
        /// kept verbatim in the output.
        /// </summary>
        private static readonly Regex IPv4Strict = new Regex(
            @"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Labels are 1 to 63 characters, with a letter or digit at both ends and hyphens only
        /// inside. Underscores fail.
        /// </summary>
        private static readonly Regex LabelRegex = new Regex(
            @"^[a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$",
            RegexOptions.Compiled);
        /// <summary>
        /// 归一化域名：去协议前缀、路径、端口；前导 *. 剥离一次，开头/结尾的 . 全部剥离；
        /// 拒绝字面 "*"、内嵌通配 / 含空白 / 纯 IP / 纯数字标签；最后必须通过 DNS label 校验。
        /// </summary>
        private static string NormalizeDomain(string raw)
        {
            string d = raw.Trim();
            int protoIdx = d.IndexOf("://", StringComparison.Ordinal);
            if (protoIdx >= 0) d = d.Substring(protoIdx + 3);
            int slashIdx = d.IndexOf('/');
            if (slashIdx >= 0) d = d.Substring(0, slashIdx);
            int colonIdx = d.LastIndexOf(':');
            int portVal;
            // The tail after the last colon is cut only when it is an integer in 0 to 65535.
            // Otherwise the colon stays and the label check rejects the name.
            if (colonIdx >= 0 && int.TryParse(d.Substring(colonIdx + 1), out portVal)
                && portVal >= 0 && portVal <= 65535)
            {
                d = d.Substring(0, colonIdx);
            }

            // 防护:
            // - 拒绝字面 "*"、内嵌通配 / 含空白
            // - 前导 *. 剥离一次，开头/结尾 . 全部剥离
            if (d.StartsWith("*.")) d = d.Substring(2);
            while (d.StartsWith(".")) d = d.Substring(1);
            while (d.EndsWith(".")) d = d.Substring(0, d.Length - 1);

            if (string.IsNullOrEmpty(d) || d.Length > 253) return null;
            if (d.Contains("*") || d.Contains(" ") || d.Contains("\t")) return null;
            IPAddress ip;
            if (IPAddress.TryParse(d, out ip)) return null; // 防呆:IP 误放进 domain 字段
            string[] labels = d.Split('.');
            if (labels.Length == 0) return null;

            bool allNumericLabels = true;
            // This catches dotted numbers that are not valid addresses, such as "1.2.3.4.5" or a
            // bare "123".
            foreach (string l in labels) { int dummy; if (!int.TryParse(l, out dummy)) { allNumericLabels = false; break; } }
            if (allNumericLabels) return null; // pure IP masquerading as domain

            foreach (string label in labels)
            {
                // An empty label here comes from doubled dots such as "a..b".
                if (label.Length == 0 || label.Length > 63) return null;
                if (!LabelRegex.IsMatch(label)) return null;
            }

            return d.ToLowerInvariant();
        }

        private static string NormalizeKeyword(string raw)
        {
            string k = raw.Trim();
            // The minimum length is two characters. Case is preserved, unlike domains, which are
            // lowercased.
            if (string.IsNullOrEmpty(k) || k == "*" || k.Length < 2) return null;
            if (k.Contains(" ") || k.Contains("\t") || k.Contains("/")) return null;
            if (k.Contains("://")) return null;
            return k; // keyword 不做额外规范化
        }

        private static string NormalizeIPCIDR(string raw)
        {
            string cidr = raw.Trim();
            if (string.IsNullOrEmpty(cidr)) return null;

            string[] cidrParts = cidr.Split('/');
            // More than one '/' is rejected, so "a/b/c" returns null.
            if (cidrParts.Length != 1 && cidrParts.Length != 2) return null;
            string address = cidrParts[0].Trim();

            // IPv4 严格校验
            if (IPv4Strict.IsMatch(address))
            {
                int prefix;
                if (cidrParts.Length == 1)
                    prefix = 32;
                else if (!int.TryParse(cidrParts[1].Trim(), out prefix) || prefix < 0 || prefix > 32)
                    return null;
                return string.Format("{0}/{1}", address, prefix);
            }

            // IPv6
            IPAddress addr;
            // The ':' test keeps bare integers out of this branch, since IPAddress.TryParse reads
            // those as IPv4. The address text is kept as written, not canonicalised. A bare
            // address gets /128.
            if (address.Contains(":") && IPAddress.TryParse(address, out addr)
                && addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                int prefix;
                if (cidrParts.Length == 1)
                    prefix = 128;
                else if (!int.TryParse(cidrParts[1].Trim(), out prefix) || prefix < 0 || prefix > 128)
                    return null;
                return string.Format("{0}/{1}", address, prefix);
            }

            return null;
        }

        /// <summary>
        /// 把配置里 "- MATCH," 兜底规则的目标（DIRECT / MainProxy / PoProxy）替换为指定目标。
        /// </summary>
        /// <param name="config">完整的 Clash config 字符串（sock_content 处理后的版本）。</param>
        /// <param name="finalTarget">兜底目标："DIRECT"、"MainProxy" 或 "PoProxy"。</param>
        public static string ReplaceFinalMatch(string config, string finalTarget)
        {
            string[] removeTargets = { "DIRECT", "MainProxy", "PoProxy" };
            foreach (string r in removeTargets)
            {
                if (r == finalTarget) continue;
                // Plain substring replace rewrites every occurrence. Skipping finalTarget itself
                // avoids a pass that would change nothing.
                config = config.Replace("- MATCH," + r, "- MATCH," + finalTarget);
            }
            return config;
        }

        // ============================================================
        // App 匹配 / 兜底目标 / Sing-box 规则输出
        // ============================================================

        /// <summary>
        /// 解析 App 匹配数的 JSON 表示形式(bool/int/"1"/"true") → int.
        /// 避免散落的 `is int` 检查误把 bool 当成 0 导致整个 if/else 判断失效。
        /// </summary>
        public static int ParseAppMatch(JToken raw)
        {
            if (raw == null) return 0;
            switch (raw.Type)
            {
                case JTokenType.Boolean:
                    return (bool)raw ? 1 : 0;
                case JTokenType.Integer:
                    // Only exactly 1 counts; 2 or -1 give 0. A value outside the Int32 range makes
                    // the cast throw. Floats such as 1.0 fall to default and give 0.
                    return (int)raw == 1 ? 1 : 0;
                case JTokenType.String:
                    string s = (string)raw;
                    return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 根据 App 匹配数与是否链式代理计算 final 出站目标：
        ///   - appMatch == 0 → "DIRECT"
        ///   - appMatch != 0 && ifChain=true → "MainProxy"
        ///   - appMatch != 0 && ifChain=false → "PoProxy"
        /// </summary>
        public static string ComputeFinalTarget(int appMatch, bool ifChain)
        {
            if (appMatch == 0) return "DIRECT";
            return ifChain ? "MainProxy" : "PoProxy";
        }

        /// <summary>Sing-box 规则描述项：保存结构化的匹配键·值·方向。</summary>
        private class SbItem
        {
            public string Key;    // sing-box 匹配键
            public string Value;  // 归一化后的值
            public bool IsDirect; // 黑网包为 true（走直连），否则走代理
        }

        private static List<SbItem> ParseStructuredSb(IEnumerable<SaaSRulePackage> pkgs)
        {
            List<SbItem> list = new List<SbItem>();
            if (pkgs == null) return list;
            // The dedup key ignores direction. If a value is in both a black package and a
            // selected package, only the first one seen is kept, with that package's direction.
            // IP-CIDR and IP-CIDR6 entries both become ip_cidr and are deduplicated together.
            HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SaaSRulePackage pkg in pkgs.Where(r => r.ISSelected || r.Rule_Black == 1))
            {
                bool isDirect = pkg.Rule_Black == 1;
                string text = (pkg.CIDR_Content ?? "") + "\n" + (pkg.Domain_Content ?? "");
                foreach (string rawLine in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line == "*") continue;
                    SbItem item = ParseLineSb(line);
                    if (item == null) continue;
                    item.IsDirect = isDirect;
                    string dedup = item.Key + "|" + item.Value.ToUpperInvariant();
                    if (emitted.Add(dedup)) list.Add(item);
                }
            }
            return list;
        }

        /// <summary>解析单行规则为 Sing-box 数据项（IsDirect 由调用方设置）。</summary>
        private static SbItem ParseLineSb(string line)
        {
            string[] parts = line.Split(',');
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();

            if (parts.Length == 1)
            {
                string p1 = parts[0];
                string ip = NormalizeIPCIDR(p1);
                if (ip != null) return new SbItem { Key = "ip_cidr", Value = ip };
                string dm = NormalizeDomain(p1);
                if (dm != null) return new SbItem { Key = "domain_suffix", Value = dm };
                return null;
            }
            if (parts.Length < 2) return null;

            string type = parts[0].ToUpperInvariant();
            string v = parts[1];
            if (v == "*") return null;

            // Pass-through types that ParseLine accepts (GEOSITE, ports, PROCESS-NAME and so on)
            // have no case here and are dropped from the Sing-box output.
            switch (type)
            {
                case "SUFFIX":
                case "DOMAIN-SUFFIX":
                {
                    string d = NormalizeDomain(v);
                    return d == null ? null : new SbItem { Key = "domain_suffix", Value = d };
                }
                case "KEYWORD":
                case "DOMAIN-KEYWORD":
                {
                    string k = NormalizeKeyword(v);
                    return k == null ? null : new SbItem { Key = "domain_keyword", Value = k };
                }
                case "DOMAIN":
                {
                    string d = NormalizeDomain(v);
                    return d == null ? null : new SbItem { Key = "domain", Value = d };
                }
                case "IP-CIDR":
                case "IP-CIDR6":
                {
                    string h = NormalizeIPCIDR(v);
                    return h == null ? null : new SbItem { Key = "ip_cidr", Value = h };
                }
                case "NETWORK":
                {
                    string u = v.ToLowerInvariant();
                    if (u != "tcp" && u != "udp") return null;
                    return new SbItem { Key = "network", Value = u };
                }
                default:
                    return null;
            }
        }

        private static bool IsDomainKey(string key)
        {
            return key == "domain_suffix" || key == "domain" || key == "domain_keyword";
        }

        private static string JsonStr(string s)
        {
            // Only backslash and double quote are escaped. Values cannot hold \r or \n because the
            // input is split on them. null becomes "".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// 把结构化规则包输出为 Sing-box 原生 route.rules 条目片段(域名/IP/网络匹配 + action=route)。
        /// proxyTag 由调用方指定。
        /// </summary>
        public static string EmitSingBoxRouteRules(IEnumerable<SaaSRulePackage> pkgs, string proxyTag)
        {
            List<SbItem> items = ParseStructuredSb(pkgs);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < items.Count)
            {
                string key = items[i].Key;
                bool direct = items[i].IsDirect;
                List<string> vals = new List<string>();
                while (i < items.Count && items[i].Key == key && items[i].IsDirect == direct)
                    vals.Add(items[i++].Value);
                string outTag = direct ? "direct" : proxyTag;
                if (sb.Length > 0) sb.Append(",");
                // One object looks like
                // {"domain_suffix":["a.com","b.com"],"action":"route","outbound":"direct"}.
                // "direct" matches the direct outbound tag in the template.
                sb.Append("{").Append(JsonStr(key)).Append(":[")
                  .Append(string.Join(",", vals.Select(JsonStr)))
                  .Append("],\"action\":\"route\",\"outbound\":").Append(JsonStr(outTag))
                  .Append("}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 把结构化规则包输出为 Sing-box 原生 dns.rules 条目片段(仅域名匹配 + action=route)。
        /// localTag 为直连 DNS server,proxyServerTag 为代理 DNS server,均由调用方指定。
        /// </summary>
        public static string EmitSingBoxDnsRules(IEnumerable<SaaSRulePackage> pkgs, string localTag, string proxyServerTag)
        {
            // Filtering happens before grouping. Domain items separated only by IP or network
            // items merge into one DNS rule, while the route output splits them.
            List<SbItem> items = ParseStructuredSb(pkgs).Where(x => IsDomainKey(x.Key)).ToList();
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < items.Count)
            {
                string key = items[i].Key;
                bool direct = items[i].IsDirect;
                List<string> vals = new List<string>();
                while (i < items.Count && items[i].Key == key && items[i].IsDirect == direct)
                    vals.Add(items[i++].Value);
                string serverTag = direct ? localTag : proxyServerTag;
                if (sb.Length > 0) sb.Append(",");
                sb.Append("{").Append(JsonStr(key)).Append(":[")
                  .Append(string.Join(",", vals.Select(JsonStr)))
                  .Append("],\"action\":\"route\",\"server\":").Append(JsonStr(serverTag))
                  .Append("}");
            }
            return sb.ToString();
        }
    }
}
