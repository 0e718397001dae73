/*
 * Builds the proxy core's configuration for the selected line and starts the core in one of two
 * ways. The YAML path fills a text template with proxy blocks and switches, writes it to
 * config.yaml under an architecture folder, and drives a cmd.exe child process that runs sock.exe,
 * then watches its output to empty the file and record errors. The JSON path fills a sing-box
 * template using BuildOutbound and BuildDnsRemoteServer, starts it in-process through SingBoxCore,
 * and then applies rate limits over the local API and sets the system proxy when TUN is off. Both
 * paths read shared static settings such as SelectVPN, RemoteDNS, TunMode and a locked snapshot of
 * SaaSRulePackageList. Both report back through an Action<MsgBase> callback whose messages come
 * from GetLocalizedString.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using CyleNor.Config;

namespace CyleNor
{
    public static partial class Service
    {
        /// <summary>
        /// 构建 YAML 配置文件
        /// </summary>
        public static void ConfigCoreYaml(Action<MsgBase> action)
        {
            // strFile_SaaS_Rule is the text that every later replacement works on and that is
            // finally written to disk; strFile only feeds it in the non-SaaS and site branches.
            string strFile = SelectRule.Content;
            string strFile_SaaS_Rule = "";
            // 远端模式且主线路不是 site 时，按 SaaS 规则包生成规则
            if (saas_rule_only == 1 && SelectVPN.Of_type != "site")
            {
                strFile_SaaS_Rule = SockConfig.sock_content_saas;
                // 在 lock 内拍成本地快照，生成 YAML 全程不持锁
                List<SaaSRulePackage> saasPkgSnapshot;
                lock (_saasRulePackageListLock)
                {
                    // A null shared list becomes an empty snapshot, so ParseAll never receives
                    // null. ToList copies the list, so other threads changing SaaSRulePackageList
                    // after the lock is released do not affect this build.
                    saasPkgSnapshot = SaaSRulePackageList?.ToList() ?? new List<SaaSRulePackage>();
                }

                // The merged rule text from all packages in the snapshot replaces the single
                // {rules} placeholder of the SaaS template.
                string saasMergedRules = SaaSRuleParser.ParseAll(saasPkgSnapshot);
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{rules}", saasMergedRules);
                // Exactly "0" selects mode 0; any other value, including null or empty, selects
                // mode 1.
                int modeFlag = SelectVPN.Saas_App_Match == "0" ? 0 : 1;
                string finalTarget = SaaSRuleParser.ComputeFinalTarget(modeFlag, SelectVPN.Of_IfChain);
                // The computed target is written into the template's final match rule, so it must
                // run after {rules} has been filled.
                strFile_SaaS_Rule = SaaSRuleParser.ReplaceFinalMatch(strFile_SaaS_Rule, finalTarget);
            }
            else
            {
                // Also reached for site lines while saas_rule_only is 1, but the site branch below
                // overwrites both strings anyway.
                strFile = SelectRule.Content;
                strFile_SaaS_Rule = strFile;
            }
            //当site线路的时候，走使用配置文件中拼接的standby作为主线路
            if (SelectVPN.Of_type == "site")
            {
                // The remote site template is preferred whenever it is not the empty string; the
                // local site template is used only when it is exactly empty.
                if (SockConfig.sock_content_site_remote == "")
                {
                    strFile = SockConfig.sock_content_site;
                }
                else
                {
                    strFile = SockConfig.sock_content_site_remote;
                }
                strFile_SaaS_Rule = strFile;
                // Site lines always render the main proxy as trojan from Of_server, Of_port and
                // Of_password. The CRLF plus four spaces must match the template's indentation for
                // the keys to stay in one YAML mapping. This branch never fills {pop_proxy}.
                string site_main_proxy = "type: trojan\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    password: " + SelectVPN.Of_password + "\r\n    skip-cert-verify: false\r\n    udp: true";
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", site_main_proxy);//主线路 设置为trojan
            }
            else
            {
                string pop_proxy = "";
                // A protocol of "socks5" in any letter case gives a socks5 block with a quoted
                // password; every other value, including "trojan", produces the identical trojan
                // block.
                if (SelectVPN.Of_pop_public_protocol.ToLower() == "socks5")
                {
                    pop_proxy = "type: socks5\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    username: " + SelectVPN.Of_pop_public_username + "\r\n    password: \"" + SelectVPN.Of_pop_public_password + "\"\r\n    udp: true";
                }
                else if (SelectVPN.Of_pop_public_protocol.ToLower() == "trojan")
                {
                    pop_proxy = "type: trojan\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    password: " + SelectVPN.Of_pop_public_password + "\r\n    skip-cert-verify: false\r\n    udp: true";
                }
                else
                {
                    pop_proxy = "type: trojan\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    password: " + SelectVPN.Of_pop_public_password + "\r\n    skip-cert-verify: false\r\n    udp: true";
                }
                // The pop proxy is filled before any main-proxy work, so every non-site line gets
                // it, including the "default" type.
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{pop_proxy}", pop_proxy);
                if (SelectVPN.Of_type == "default")
                {
                    //默认线路没有 main 线路，需要默认一个无效的 trojan
                    string trojan = "type: trojan\r\n    server: 1.1.1.1\r\n    port: 2222\r\n    password: 3333\r\n    skip-cert-verify: false\r\n    udp: true";
                    // The "default" type has no main line of its own, so {main_proxy} receives
                    // this fixed trojan block with the literal values shown, and UDP settings are
                    // not consulted.
                    strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", trojan);
                }
                else
                {
                    // UDP is on only when Of_udp is exactly "1"; any other value, including null,
                    // keeps it "false".
                    string of_udp = "false";
                    if (SelectVPN.Of_udp == "1")
                    {
                        of_udp = "true";
                    }
                    // With UDP off, every occurrence of the #UDP_SWITCH marker text is removed
                    // from the template; with UDP on, the marker stays exactly as written.
                    if (of_udp == "false" && strFile_SaaS_Rule.Contains("#UDP_SWITCH"))
                    {
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("#UDP_SWITCH", "");
                    }
                    if (SelectVPN.Of_type == "ss")
                    {
                        string ss = "type: ss\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    cipher: " + SelectVPN.Of_cipher + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + of_udp + "\r\n    protocol: origin";
                        // The ss block always carries "protocol: origin" and the udp flag computed
                        // above.
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", ss);
                    }
                    else if (SelectVPN.Of_type == "socks5")
                    {
                        string socks = "type: socks5\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: \"" + SelectVPN.Of_password + "\"\r\n    udp: " + of_udp;
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", socks);
                    }
                    else if (SelectVPN.Of_type == "http")
                    {
                        string http = "type: http\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + of_udp;
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", http);
                    }
                    else if (SelectVPN.Of_type == "ss-direct")
                    {
                        string ss = "type: ss\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    cipher: " + SelectVPN.Of_cipher + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + of_udp + "\r\n    protocol: origin";
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", ss);
                        // Replace acts on every occurrence in the whole file, so every
                        // "dialer-proxy: PoProxy" line in the template loses that setting, not
                        // only the one under the main proxy.
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("dialer-proxy: PoProxy", "");//去掉与PoProxy的联系
                    }
                    else if (SelectVPN.Of_type == "socks5-direct")
                    {
                        string socks = "type: socks5\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: \"" + SelectVPN.Of_password + "\"\r\n    udp: " + of_udp;
                        // Same as the ss-direct case: the block matches the plain socks5 one, and
                        // every dialer-proxy link to PoProxy is removed.
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{main_proxy}", socks);
                        strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("dialer-proxy: PoProxy", "");//去掉与PoProxy的联系
                    }
                }
            }
            // Global Switch
            if (RemoteDNS)
            {
                // Each replacement only takes effect if the exact text appears in the template;
                // otherwise the file is left unchanged for that setting.
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("enhanced-mode: redir-host", "enhanced-mode: fake-ip");
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("strict-route: false", "strict-route: true");
                // 自定义DNS：替换 nameserver 与 proxy-server-nameserver
                if (EnableCustomDNS == "1")
                {
                    // The match includes CRLF line endings and the full default nameserver lists,
                    // so a template with LF endings or different entries is not changed. When it
                    // matches, both lists shrink to the single CustomDNSIP entry.
                    strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("  nameserver:\r\n  - https://223.5.5.5/dns-query\r\n  - https://223.6.6.6/dns-query\r\n  - 114.114.114.114\r\n  proxy-server-nameserver:\r\n  - https://223.5.5.5/dns-query\r\n  - https://223.6.6.6/dns-query\r\n  - 114.114.114.114",
                        "  nameserver:\r\n  - " + CustomDNSIP + "\r\n  proxy-server-nameserver:\r\n  - " + CustomDNSIP);
                }
            }
            else
            {
                // With RemoteDNS off, site lines keep whatever enhanced-mode their template
                // declares; all other lines are forced to redir-host.
                if (SelectVPN.Of_type != "site")
                {
                    strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("enhanced-mode: fake-ip", "enhanced-mode: redir-host");
                }
            }
            // dialer-proxy  IF Chain
            if (SelectVPN.Of_IfChain == false)
            {
                // Without a chain every rule target ",MainProxy" becomes ",PoProxy", so a line
                // such as "  - DOMAIN,x,MainProxy" turns into "  - DOMAIN,x,PoProxy" and the
                // traffic leaves through the pop proxy.
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace(",MainProxy", ",PoProxy");
            }
            //GEOIP_CN_DIRECT
            if (GEOIP_CN_DIRECT)
            {
                // Removing the leading '#' enables the two rules; the template must contain
                // exactly "#  - " before them.
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("#  - GEOIP,CN,DIRECT", "  - GEOIP,CN,DIRECT");
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("#  - GEOSITE,CN,DIRECT", "  - GEOSITE,CN,DIRECT");
            }
            // MiXed-Port
            if (EnableProxy)
            {
                // EnableProxy only decides allow-lan; the {port} placeholder receives ProxyPort in
                // both branches.
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{allowlan}", "true");
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{port}", ProxyPort);
            }
            else
            {
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{allowlan}", "false");
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{port}", ProxyPort);
            }
            // TunMode
            if (!TunMode)
            {
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{tunmode}", "false");
            }
            else
            {
                strFile_SaaS_Rule = strFile_SaaS_Rule.Replace("{tunmode}", "true");
            }
            // Use Selected config directory
            string config_Path = "";
            // DoSockConnection picks the same folder from is64BitOS; the two choices must stay in
            // sync or the core reads a different config.
            if (is64BitOS)
            {
                config_Path = "amd64";
            }
            else
            {
                config_Path = "i386";
            }
            // filePath is shared static state; clearYaml later empties this same file once the
            // core reports it has started.
            filePath = AppDomain.CurrentDomain.BaseDirectory + "sock\\" + config_Path + "\\config\\config.yaml";
            // if file exist check value
            if (!File.Exists(filePath))
            {
                // Creates an empty file when none exists; the write below opens the file again.
                using (FileStream fs = File.Create(filePath))
                {
                    fs.Close();
                }
            }
            // Write to yaml-config file
            try
            {
                // StreamWriter(path) overwrites any existing content, and WriteLine adds a
                // trailing newline after the YAML.
                using (StreamWriter sw = new StreamWriter(filePath))
                {
                    sw.WriteLine(strFile_SaaS_Rule);
                    // close
                    sw.Close();
                }
            }
            catch (IOException)
            {
                // Only IOException is caught here; the status text is set and the callback gets
                // the error, and success is never reported for this call.
                OV_Status = GetLocalizedString("Main_Status_ConfigError");
                action.Invoke(new MsgBase { State = MsgState.Error, Message = OV_Status });
                return;
            }
            // Success is reported only after the file has been fully written and closed.
            action.Invoke(new MsgBase { State = MsgState.Susuccess });
        }

        /// <summary>
        /// 生成 sing-box 的一个出站 outbound。
        /// protocol 取 "socks5" / "socks" / "http" / "ss"，其余按 trojan 处理；
        /// 带 -direct 后缀时先去掉后缀。
        /// </summary>
        private static string BuildOutbound(string tag, string protocol,
            string server, string port, string user, string pass,
            string cipher, string detour, string domainResolver)
        {
            // Fields are set on a JObject and serialized compactly, so the result can be spliced
            // as one line into the flow template.
            var o = new Newtonsoft.Json.Linq.JObject();
            // A null protocol becomes "" and falls through to the trojan default, as does any
            // value the switch does not list.
            protocol = (protocol ?? "").ToLowerInvariant();
            // 再保险：万一调用方没拿掉 -direct 后缀
            if (protocol.EndsWith("-direct"))
                protocol = protocol.Substring(0, protocol.Length - "-direct".Length);
            int portNum;
            // A port that does not parse leaves portNum at 0: "443" gives 443, while "abc", empty
            // or null gives server_port 0.
            int.TryParse(port, out portNum);

            switch (protocol)
            {
                case "socks5":
                case "socks":
                    // Both "socks5" and "socks" map to sing-box type "socks" with version "5".
                    // Username and password are written only when non-empty, so an unauthenticated
                    // server gets neither key.
                    o["type"] = "socks";
                    o["tag"] = tag;
                    o["server"] = server;
                    o["server_port"] = portNum;
                    o["version"] = "5";
                    if (!string.IsNullOrEmpty(user)) o["username"] = user;
                    if (!string.IsNullOrEmpty(pass)) o["password"] = pass;
                    break;
                case "http":
                    o["type"] = "http";
                    o["tag"] = tag;
                    o["server"] = server;
                    o["server_port"] = portNum;
                    if (!string.IsNullOrEmpty(user)) o["username"] = user;
                    if (!string.IsNullOrEmpty(pass)) o["password"] = pass;
                    break;
                case "ss":
                    // The "ss" protocol becomes sing-box "shadowsocks", with cipher passed as
                    // "method"; unlike socks and http, password is written unconditionally.
                    o["type"] = "shadowsocks";
                    o["tag"] = tag;
                    o["server"] = server;
                    o["server_port"] = portNum;
                    o["method"] = cipher;
                    o["password"] = pass;
                    break;
                default: // trojan 兜底
                    o["type"] = "trojan";
                    o["tag"] = tag;
                    o["server"] = server;
                    o["server_port"] = portNum;
                    o["password"] = pass;
                    // trojan 是 TLS 协议，缺 tls 块则握手失败
                    o["tls"] = new Newtonsoft.Json.Linq.JObject
                    {
                        ["enabled"] = true,
                        ["insecure"] = false,
                    };
                    break;
            }
            // detour and domain_resolver are added only when non-empty, so passing null omits the
            // keys entirely.
            if (!string.IsNullOrEmpty(detour))
                o["detour"] = detour;
            if (!string.IsNullOrEmpty(domainResolver))
                o["domain_resolver"] = domainResolver;
            return o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 构建远端 dns_remote 的 sing-box dns server 对象字符串。
        /// 解析上游 DNS 地址的协议（udp/tcp/https/h3/tls/quic）+ 路径（仅 https/h3）+ 端口，
        /// detour 指向传入的出站 tag，domain_resolver 固定指向 dns_local。
        /// </summary>
        private static string BuildDnsRemoteServer(string raw, string detourTag)
        {
            raw = (raw ?? "").Trim();
            string type = "udp";
            string rest = raw;
            int schemeIdx = raw.IndexOf("://", StringComparison.OrdinalIgnoreCase);
            // The scheme is read only when "://" occurs after position 0. An unknown scheme still
            // gets stripped from the address but yields type udp.
            if (schemeIdx > 0)
            {
                string scheme = raw.Substring(0, schemeIdx).ToLowerInvariant();
                rest = raw.Substring(schemeIdx + 3);
                switch (scheme)
                {
                    case "https": type = "https"; break;
                    case "h3": type = "h3"; break;
                    case "tls": type = "tls"; break;
                    case "quic": type = "quic"; break;
                    case "tcp": type = "tcp"; break;
                    default: type = "udp"; break;
                }
            }

            string path = null;
            // Everything from the first '/' after the scheme is kept as the path; it is emitted
            // only for https and h3, and other types simply lose it.
            int pathIdx = rest.IndexOf('/');
            if (pathIdx >= 0)
            {
                path = rest.Substring(pathIdx);
                rest = rest.Substring(0, pathIdx);
            }

            int port = 0;
            int portIdx = rest.IndexOf(':');
            // The port is split off only when the address has exactly one colon, so a bare IPv6
            // address keeps every colon in the server value. Text after the colon counts only as a
            // port in the range 1 to 65535; otherwise the whole text stays as the server.
            if (portIdx >= 0 && portIdx == rest.LastIndexOf(':'))
            {
                int parsedPort;
                if (int.TryParse(rest.Substring(portIdx + 1), out parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                {
                    port = parsedPort;
                    rest = rest.Substring(0, portIdx);
                }
            }
            string server = rest;

            // The JSON is built by string concatenation, so server, path and detour are inserted
            // into the quotes exactly as given.
            string obj = "{ \"type\": \"" + type + "\", \"tag\": \"dns_remote\", \"server\": \"" + server + "\"";
            if (port > 0)
                obj += ", \"server_port\": " + port;
            if (type == "https" || type == "h3")
            {
                if (!string.IsNullOrEmpty(path))
                    obj += ", \"path\": \"" + path + "\"";
            }
            obj += ", \"detour\": \"" + detourTag + "\", \"domain_resolver\": \"dns_local\" }";
            return obj;
        }

        /// <summary>
        /// 构建 sing-box 配置 JSON：在 flowjson 模板中填入出站、DNS、路由规则与入站等占位符。
        /// </summary>
        public static string BuildFlowConfig()
        {
            // ===== 当前 flow 的分支条件 =====
            bool isSiteLine = SelectVPN.Of_type == "site";
            // 主线路的出站 tag：直连线路或代理链走 MainProxy，其余走 PoProxy
            string mainProxyTag = (SelectVPN.Of_type == "ss-direct" || SelectVPN.Of_type == "socks5-direct" || SelectVPN.Of_IfChain) ? "MainProxy" : "PoProxy";
            // 末尾匹配：按 Saas_App_Match 与线路的 of_IfChain 计算
            string finalTarget = SaaSRuleParser.ComputeFinalTarget(
                (SelectVPN.Saas_App_Match == "0") ? 0 : 1, SelectVPN.Of_IfChain);
            // When the computed final target is "DIRECT", the route falls back to the direct
            // outbound; otherwise it uses the main tag. finalViaProxy then decides the DNS final
            // server below.
            string routeFinalTag = (finalTarget == "DIRECT")
                ? "direct"
                : mainProxyTag;
            bool finalViaProxy = routeFinalTag != "direct";
            string flow;
            bool useSaasContent;
            if (isSiteLine)
            {
                // site 线路：使用 portal 下发的 site flowjson
                useSaasContent = true;
                flow = FlowConfig.flow_content_site_remote;
            }
            else if (saas_rule_only == 1)
            {
                useSaasContent = false; // flow 来自 FlowConfig，不是 SaaSContent
                flow = FlowConfig.flow_content_saas; // remote 默认
            }
            else
            {
                useSaasContent = true;
                flow = SelectRule?.ContentFlow;
            }
            // A missing or blank template ends the build with null, which DoFlowConnection reports
            // as a configuration failure.
            if (string.IsNullOrWhiteSpace(flow)) return null;

            // 仅远端模式的出站需要指定解析服务器域名的 DNS：用 dns_local（dns_remote 本身经代理出站，不能用来解析代理服务器）
            string domainResolver = (useSaasContent || isSiteLine) ? null : "dns_local";

            // ===== 构造 outbound =====
            string popOutbound;
            // When there is no pop IP, PoProxy is a fixed trojan outbound with the literal values
            // shown and no domain resolver.
            if (string.IsNullOrWhiteSpace(SelectVPN.Of_pop_public_ip))
            {
                popOutbound = BuildOutbound("PoProxy", "trojan",
                    "1.1.1.1", "2222", null, "3333", null, null, null);
            }
            else
            {
                // The pop protocol is passed as stored; BuildOutbound lowercases it and maps
                // socks5, http and ss, treating anything else as trojan.
                popOutbound = BuildOutbound("PoProxy",
                    SelectVPN.Of_pop_public_protocol,
                    SelectVPN.Of_pop_public_ip,
                    SelectVPN.Of_pop_public_port,
                    SelectVPN.Of_pop_public_username,
                    SelectVPN.Of_pop_public_password,
                    null, null, domainResolver);
            }

            string mainOutbound;
            // The cases are checked in order, so a site line always gets trojan even when
            // Of_IfChain is set, and the -direct types win over the chain flag.
            if (isSiteLine)
            {
                mainOutbound = BuildOutbound("MainProxy", "trojan",
                    SelectVPN.Of_server, SelectVPN.Of_port, null,
                    SelectVPN.Of_password, null, null, domainResolver);
            }
            else if (SelectVPN.Of_type == "ss-direct" || SelectVPN.Of_type == "socks5-direct")
            {
                // protocol 字段直接保留带 -direct 后缀，BuildOutbound 会拿掉
                mainOutbound = BuildOutbound("MainProxy", SelectVPN.Of_type,
                    SelectVPN.Of_server, SelectVPN.Of_port,
                    SelectVPN.Of_username, SelectVPN.Of_password,
                    SelectVPN.Of_cipher, null, domainResolver);
            }
            else if (SelectVPN.Of_IfChain)
            {
                // 代理链：主线路经前置代理 PoProxy 出站
                mainOutbound = BuildOutbound("MainProxy", SelectVPN.Of_type,
                    SelectVPN.Of_server, SelectVPN.Of_port,
                    SelectVPN.Of_username, SelectVPN.Of_password,
                    SelectVPN.Of_cipher, "PoProxy", domainResolver);
            }
            else
            {
                // 普通线路：MainProxy 为无效的 trojan 占位，走 PoProxy
                mainOutbound = BuildOutbound("MainProxy", "trojan",
                    "1.1.1.1", "2222", null, "3333", null, "PoProxy", domainResolver);
            }

            // Outbounds are substituted first; each placeholder is replaced at every place it
            // occurs in the template.
            flow = flow.Replace("{pop_proxy}", popOutbound)
                .Replace("{main_proxy}", mainOutbound);

            // 在 lock 内拍成本地快照，后续渲染全程不持锁
            List<SaaSRulePackage> saasPkgSnapshot;
            lock (_saasRulePackageListLock)
            {
                saasPkgSnapshot = SaaSRulePackageList?.ToList() ?? new List<SaaSRulePackage>();
            }

            // RemoteDNS is read once so that every DNS decision below uses the same value even if
            // the setting changes while the config is being built.
            bool remoteDns = RemoteDNS;

            // ===== DNS =====
            // ① 本地 DNS 服务器 223.5.5.5
            string dnsLocalServer = "223.5.5.5";
            // ② dns_remote：开启自定义 DNS 时用 CustomDNSIP，否则用默认 DoH，detour 指向主线路出站 tag
            string dnsRemoteObj;
            {
                // The custom address is used only when EnableCustomDNS is "1" and CustomDNSIP is
                // non-empty. The remote server's detour is mainProxyTag, so remote lookups leave
                // through the same outbound as the main line.
                string remoteRaw = (EnableCustomDNS == "1" && !string.IsNullOrEmpty(CustomDNSIP))
                    ? CustomDNSIP.Trim()
                    : "https://1.1.1.1/dns-query";
                dnsRemoteObj = BuildDnsRemoteServer(remoteRaw, mainProxyTag);
            }

            // ③ FakeIP：仅 RemoteDNS 开启时渲染
            string fakeIpServer;
            string dnsRules;
            string dnsFinal;
            // Without RemoteDNS, package domains resolve through dns_local or dns_remote and there
            // is no fakeip server. Site lines get no package DNS rules in either mode.
            if (!remoteDns)
            {
                dnsRules = isSiteLine
                    ? ""
                    : SaaSRuleParser.EmitSingBoxDnsRules(saasPkgSnapshot, "dns_local", "dns_remote");
                dnsFinal = finalViaProxy ? "dns_remote" : "dns_local";
                fakeIpServer = "";
            }
            else
            {
                // The leading comma lets this entry follow the previous server in the template's
                // list; the empty string used when RemoteDNS is off leaves that list unchanged.
                fakeIpServer = ",{ \"type\": \"fakeip\", \"tag\": \"dns_fakeip\", \"inet4_range\": \"198.18.0.0/15\", \"inet6_range\": \"fc00::/18\" }";
                string pkgDnsRules = isSiteLine
                    ? ""
                    : SaaSRuleParser.EmitSingBoxDnsRules(saasPkgSnapshot, "dns_local", "dns_fakeip");
                if (finalViaProxy)
                {
                    // 兜底走代理时，A/AAAA 查询统一交给 fakeip
                    string fakeIpRule = "{ \"query_type\": [\"A\", \"AAAA\"], \"action\": \"route\", \"server\": \"dns_fakeip\" }";
                    // Package rules come first and the A/AAAA fakeip rule last, so a package rule
                    // still decides any query it matches before the catch-all applies.
                    dnsRules = string.IsNullOrEmpty(pkgDnsRules) ? fakeIpRule : pkgDnsRules + "," + fakeIpRule;
                    dnsFinal = "dns_remote";
                }
                else
                {
                    // With a direct final route there is no fakeip catch-all, so only queries
                    // matched by package rules reach dns_fakeip and the rest fall to dns_local.
                    dnsRules = pkgDnsRules;
                    dnsFinal = "dns_local";
                }
            }

            // All DNS placeholders are filled in one chain after the outbounds; each empty value
            // removes its placeholder text entirely.
            flow = flow.Replace("{dns_local_server}", dnsLocalServer)
                .Replace("{dns_remote_obj}", dnsRemoteObj)
                .Replace("{fakeip_server}", fakeIpServer)
                .Replace("{dns_rules}", dnsRules)
                .Replace("{dns_final}", dnsFinal);

            // ===== route.rules：由 SaaS 规则包生成，site 线路不生成 =====
            string routeRulesUnit = isSiteLine ? "" : SaaSRuleParser.EmitSingBoxRouteRules(saasPkgSnapshot, mainProxyTag);

            // The comma is added only for non-empty rules, so a site line or an empty snapshot
            // leaves {rules} as nothing.
            flow = flow.Replace("{rules}", string.IsNullOrEmpty(routeRulesUnit) ? "" : "," + routeRulesUnit)
                .Replace("{route_final}", routeFinalTag);

            // 勾选 GEOIP_CN_DIRECT：国内 IP 与国内域名直连，规则集从官方资源地址下载
            string cnRouteRule = "";
            string ruleSetKv = "";
            if (GEOIP_CN_DIRECT)
            {
                // Both the route rule and the rule_set list begin with a comma so they can be
                // appended after existing entries. The .srs files are fetched from
                // portal_offical_asset plus "geo/", through the direct outbound.
                cnRouteRule = ",{ \"rule_set\": [\"geoip-cn\", \"geosite-cn\"], \"action\": \"route\", \"outbound\": \"direct\" }";
                string rawUrl = portal_offical_asset + "geo/";
                ruleSetKv = ",\"rule_set\": [" +
                    "{ \"type\": \"remote\", \"tag\": \"geoip-cn\", \"format\": \"binary\", \"url\": \"" + rawUrl + "geoip-cn.srs\", \"download_detour\": \"direct\" }," +
                    "{ \"type\": \"remote\", \"tag\": \"geosite-cn\", \"format\": \"binary\", \"url\": \"" + rawUrl + "geosite-cn.srs\", \"download_detour\": \"direct\" }" +
                    "]";
            }

            flow = flow.Replace("{cn_route_rule}", cnRouteRule)
                .Replace("{rule_set_kv}", ruleSetKv);
            // ApplyRateLimit calls the API on this same port with this same bearer value, so a
            // change to either one here must be made there too.
            flow = flow.Replace("{clash_port}", "9090")
                .Replace("{clash_secret}", "<clash-secret>");
            string tunInbound;
            if (TunMode)
            {
                // The TUN inbound is appended with a leading comma after the other inbounds and is
                // present only when TunMode is on.
                tunInbound = ",{ \"type\": \"tun\", \"tag\": \"tun-in\", \"interface_name\": \"WanFlow\", \"address\": [\"172.19.0.1/30\"], \"auto_route\": true, \"strict_route\": true, \"stack\": \"gvisor\" }";
            }
            else
            {
                tunInbound = "";
            }

            // 开启自定义 DNS 时 {dns_server} 用用户填写的地址，否则用 223.5.5.5
            string customDnsServer = (EnableCustomDNS == "1" && !string.IsNullOrEmpty(CustomDNSIP)) ? CustomDNSIP : dnsLocalServer;
            // EnableProxy makes the mixed port listen on all interfaces instead of loopback only;
            // {bypass_rule} is always emptied.
            flow = flow.Replace("{dns_server}", customDnsServer)
                .Replace("{proxy_tag}", mainProxyTag)
                .Replace("{tun_inbound}", tunInbound)
                .Replace("{listen_addr}", EnableProxy ? "0.0.0.0" : "127.0.0.1")
                .Replace("{port}", ProxyPort)
                .Replace("{bypass_rule}", "");

            // 统一日志块：删除 output（输出至 stdout），disabled=false、level 兜底、timestamp=true
            try
            {
                // The fully substituted text is parsed once so that the log block can be
                // normalized as a real JSON object.
                var flowObj = Newtonsoft.Json.Linq.JObject.Parse(flow);
                Newtonsoft.Json.Linq.JObject log;
                // A log value that is absent or not an object is replaced by a new empty object.
                if (flowObj["log"] is Newtonsoft.Json.Linq.JObject obj)
                {
                    log = obj;
                }
                else
                {
                    log = new Newtonsoft.Json.Linq.JObject();
                    flowObj["log"] = log;
                }
                log.Remove("output");
                log["disabled"] = false;
                // level and timestamp are filled only when missing, so values set in the template
                // are kept.
                if (log["level"] == null) log["level"] = "info";
                if (log["timestamp"] == null) log["timestamp"] = true;
                // The result is re-serialized compactly; if parsing fails, flow keeps the
                // substituted text unchanged.
                flow = flowObj.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception)
            {
                // Parse 失败时原样返回，由内核启动时报告解析失败
            }

            return flow;
        }

        /// <summary>
        /// V2 连接入口：flowjson → SingBoxCore.StartFromJsonAsync。
        /// </summary>
        public static void DoFlowConnection(Action<MsgBase> action)
        {
            // The method returns immediately, and all work, including every callback to action,
            // runs on a thread-pool thread.
            Task.Run(async () =>
            {
                try
                {
                    // A fixed status string is shown first; it is replaced by a localized one once
                    // the config has been built.
                    OV_Status = "开始连接";
                    string flowJson = BuildFlowConfig();
                    if (string.IsNullOrEmpty(flowJson))
                    {
                        string msg = GetLocalizedString("wf_flow_remote_config_failed");
                        OV_Status = msg;
                        action.Invoke(new MsgBase { State = MsgState.Error, Message = msg });
                        return;
                    }
                    OV_Status = GetLocalizedString("Main_Status_Connecting");
                    // AlreadyRunning is treated the same as Success, so a second connect still
                    // applies limits and the system proxy.
                    var rc = await SingBoxCore.StartFromJsonAsync(flowJson);
                    if (rc == SingBoxCore.StartResult.Success ||
                        rc == SingBoxCore.StartResult.AlreadyRunning)
                    {
                        SocksProcessRun = true;
                        // ApplyRateLimit swallows its own errors, so a failed limit request never
                        // turns a started core into a failure.
                        ApplyRateLimit();
                        // 有 TUN 时由 TUN 接管，跳过系统代理；无 TUN 时写系统代理
                        if (!FlowConfigHasTun())
                        {
                            EnableSystemProxy();
                            _flowSystemProxyOn = true; // 记账：本次 flow 连接动过了系统代理，Stop 时须还原
                        }
                        // 记账在 action 之前同步完成，保证前台收到连接成功后立即退出也能还原
                        action.Invoke(new MsgBase { State = MsgState.Susuccess });
                    }
                    else
                    {
                        // 启动失败 → 把内核的错误文本翻译成可操作的说明再回前台
                        string err = SingBoxCore.LastError();
                        // The return code and the core's last error text are turned into one
                        // localized message by MapStartError.
                        action.Invoke(new MsgBase { State = MsgState.Error, Message = MapStartError(rc, err) });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown while building or starting reaches the caller as its
                    // raw message text.
                    action.Invoke(new MsgBase { State = MsgState.Error, Message = ex.Message });
                }
            });
        }

        /// <summary>
        /// 把 StartFromJson 的返回码 + 内核错误文本翻译成用户能看懂的说明。
        /// 命中具体模式就给针对性指引，兜底再给通用说明。
        /// </summary>
        private static string MapStartError(SingBoxCore.StartResult rc, string lastError)
        {
            // The checks run in a fixed order and the first match wins: text that contains both
            // "Access is denied" and "wintun.dll" yields the admin message. The Exception return
            // code is checked before any text, and Panic wins over all text except that.
            string e = lastError ?? "";
            // 判断一律用宽松 Contains、无大小写之分。
            Func<string, bool> has = s => e.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

            // 本进程抛的托管异常优先：DLL 加载失败等
            if (rc == SingBoxCore.StartResult.Exception)
                return GetLocalizedString("wf_start_err_dll");

            // 内核 panic
            if (rc == SingBoxCore.StartResult.Panic || has("panic:"))
                return GetLocalizedString("wf_start_err_panic");

            // 权限不足
            if (has("Access is denied") || has("FwpmEngine"))
                return GetLocalizedString("wf_start_err_admin");

            // 驱动缺失
            if (has("wintun.dll"))
                return GetLocalizedString("wf_start_err_driver");

            // TUN 接口名冲突
            if (has("already exists"))
                return GetLocalizedString("wf_start_err_tun_conflict");

            // 文件被其它进程占用
            if (has("being used"))
                return GetLocalizedString("wf_start_err_busy");

            // 端口被占用
            if (has("bind:") || has("socket address"))
                return GetLocalizedString("wf_start_err_port");

            // TUN 接口创建失败
            if (has("configure tun interface") || has("starting TUN interface") || has("tun["))
                return GetLocalizedString("wf_start_err_tun");

            // 远程规则集拉取失败
            if (has("rule-set"))
                return GetLocalizedString("wf_start_err_ruleset");

            // 网络连通性问题
            if (has("no such host") || has("deadline exceeded") || has("connectex") ||
                has("TLS handshake") || has("dial tcp"))
                return GetLocalizedString("wf_start_err_network");

            // 配置解析失败
            if (e.IndexOf("解析配置失败", StringComparison.Ordinal) >= 0 ||
                e.IndexOf("创建内核失败", StringComparison.Ordinal) >= 0)
                return GetLocalizedString("wf_start_err_config");

            // Reached when no pattern matches, including an empty or null error text with a plain
            // failure code.
            return GetLocalizedString("wf_start_err_generic");
        }

        // 当前连接是否由 TUN 接管
        private static bool FlowConfigHasTun()
        {
            // TUN ownership follows the TunMode setting alone, so it reads the same flag that
            // decided whether the TUN inbound was rendered.
            return TunMode;
        }

        public static void ApplyRateLimit()
        {
            try
            {
                // The limits are multiplied by 1,000,000 and divided by 8 in long arithmetic: a
                // value of 8 gives 1,000,000 bytes per second, and zero or negative gives 0.
                long uploadBytesPerSec = upload_limit > 0 ? upload_limit * 1000000L / 8L : 0L;
                long downloadBytesPerSec = download_limit > 0 ? download_limit * 1000000L / 8L : 0L;
                // No request is sent when both directions are 0; if only one is set, the other is
                // sent as 0.
                if (uploadBytesPerSec <= 0 && downloadBytesPerSec <= 0) return;

                string body = "{\"up_bytes_per_sec\":" + uploadBytesPerSec + ",\"down_bytes_per_sec\":" + downloadBytesPerSec + "}";
                // The local API address uses the same port as {clash_port} in the flow template;
                // the timeout is 5000 ms.
                var client = new RestClient("http://127.0.0.1:9090/wanflow/ratelimit");
                client.Proxy = null;
                client.Timeout = 5000;
                var request = new RestRequest(Method.PATCH);
                request.AddHeader("Authorization", "Bearer <clash-secret>");
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                // The response is not inspected, and any exception is swallowed by the empty
                // catch.
                client.Execute(request);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// V1 连接入口（UseSingBox=false 路径）：YAML 拼接 + 子进程 + 输出匹配。
        /// </summary>
        public static void DoSockConnection(Action<MsgBase> action)
        {
            // UseSingBox 时走 V2 连接入口
            if (UseSingBox) { DoFlowConnection(action); return; }

            // The YAML is written first; the core is started only from the success callback.
            ConfigCoreYaml(msg_Config =>
            {
                switch (msg_Config.State)
                {
                    case MsgState.Susuccess:
                        string config_Path = "";
                        if (is64BitOS)
                        {
                            config_Path = "amd64";
                        }
                        else
                        {
                            config_Path = "i386";
                        }
                        // ConfigCoreYaml calls back synchronously, so this 500 ms sleep runs on
                        // the caller's thread before the task is queued.
                        Thread.Sleep(500);
                        Task.Factory.StartNew(async () =>
                        {
                            // 开始连接
                            OV_Status = "开始连接";
                            ifOutPut = false;
                            // cmd.exe switches to the architecture folder chosen above and runs
                            // sock.exe with "-d config", matching the config folder ConfigCoreYaml
                            // wrote.
                            string to_dir = "cd /d " + AppDomain.CurrentDomain.BaseDirectory + "sock\\" + config_Path + " &sock.exe -d config";
                            // The first connect starts cmd.exe with all three streams redirected
                            // and hooks both output streams to one handler. Handlers are attached
                            // before BeginOutputReadLine so no line is missed. Later connects
                            // reuse the running shell through its stdin.
                            if (!SocksProcessRun)
                            {
                                SockProcess.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "sock\\";
                                SockProcess.StartInfo.FileName = "cmd.exe";
                                SockProcess.StartInfo.UseShellExecute = false;
                                SockProcess.StartInfo.RedirectStandardInput = true;
                                SockProcess.StartInfo.RedirectStandardOutput = true;
                                SockProcess.StartInfo.RedirectStandardError = true;
                                SockProcess.StartInfo.CreateNoWindow = true;
                                if (SockProcess.Start())
                                {
                                    SocksProcessRun = true;
                                    SockProcess.OutputDataReceived += new DataReceivedEventHandler(SockProcess_OutputDataReceived);
                                    SockProcess.ErrorDataReceived += new DataReceivedEventHandler(SockProcess_OutputDataReceived);
                                    SockProcess.BeginOutputReadLine();
                                    SockProcess.BeginErrorReadLine();
                                    SockProcess.StandardInput.WriteLine(to_dir);
                                }
                            }
                            else
                            {
                                SockProcess.StandardInput.WriteLine(to_dir);
                            }
                            OV_Status = GetLocalizedString("Main_Status_Connecting");
                            // Success means the command was sent, not that the core is up; startup
                            // and errors are observed only through the output handler.
                            action.Invoke(new MsgBase { State = MsgState.Susuccess });
                        });
                        break;
                    case MsgState.Error:
                        action.Invoke(new MsgBase { State = MsgState.Error, Message = msg_Config.Message });
                        break;
                }
            });
        }

        private static void SockProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Stdout and stderr both arrive here, so the same markers and error levels are checked
            // on either stream.
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Either startup marker empties config.yaml through clearYaml, so the file holds
                // the config only until the core reports it is running.
                if (e.Data.Contains("Start initial Compatible provider default") || e.Data.Contains("RESTful API listening at"))
                {
                    clearYaml();
                }
                // 检测错误日志
                if (e.Data.Contains("level=error") || e.Data.Contains("level=fatal"))
                {
                    // 提取错误信息
                    sockConnectError = ExtractErrorMessage(e.Data);
                }
            }
        }

        /// <summary>
        /// Takes the text between msg=" and the next quote, then maps it by substring checks in
        /// order; the first match wins, for example msg="bind: address already in use" gives the
        /// port-occupied message.
        /// </summary>
        private static string ExtractErrorMessage(string output)
        {
            try
            {
                // 匹配常见的错误模式
                int msgIndex = output.IndexOf("msg=\"");
                if (msgIndex >= 0)
                {
                    int startIndex = msgIndex + 5;
                    int endIndex = output.IndexOf("\"", startIndex);
                    // An empty msg value fails this test and falls through to the truncated raw
                    // line instead of a mapped message.
                    if (endIndex > startIndex)
                    {
                        string errorMsg = output.Substring(startIndex, endIndex - startIndex);

                        // 端口占用错误
                        if (errorMsg.Contains("bind: address already in use") ||
                            errorMsg.Contains("Only one usage of each socket address"))
                        {
                            return "端口被其他程序占用";
                        }

                        // 端口权限错误
                        if (errorMsg.Contains("listen tcp") && errorMsg.Contains("permission denied"))
                        {
                            return "端口权限不足，请尝试使用大于1024的端口";
                        }

                        // TUN 模式需要管理员权限
                        if (errorMsg.Contains("Access is denied") || errorMsg.Contains("operation not permitted"))
                        {
                            return "TUN 模式需要管理员权限";
                        }

                        // TUN 设备创建失败
                        if (errorMsg.Contains("failed to create TUN") || errorMsg.Contains("create tun device"))
                        {
                            return "TUN 设备创建失败，请检查网卡驱动";
                        }

                        // TUN 被占用
                        if (errorMsg.Contains("tun: device busy") || errorMsg.Contains("device or resource busy"))
                        {
                            return "TUN 设备被占用，请检查其他软件";
                        }

                        // 缺少 WinTun 驱动
                        if (errorMsg.Contains("wintun.dll") || errorMsg.Contains("wintun not found"))
                        {
                            return "缺少 WinTun 驱动，请重新安装";
                        }

                        // 配置文件解析错误
                        if (errorMsg.Contains("Parse config error") || errorMsg.Contains("yaml:"))
                        {
                            return "网络服务配置错误";
                        }

                        // clash 配置错误
                        if (errorMsg.Contains("unknown proxy type"))
                        {
                            return "网络服务配置错误";
                        }

                        // 缺少必需参数
                        if (errorMsg.Contains("missing") && errorMsg.Contains("server"))
                        {
                            return "网络服务配置错误";
                        }

                        // 端口格式错误
                        if (errorMsg.Contains("invalid port"))
                        {
                            return "网络服务配置错误";
                        }

                        // 规则配置错误
                        if (errorMsg.Contains("rule") && errorMsg.Contains("error"))
                        {
                            return "网络服务配置错误";
                        }

                        // 代理组配置错误
                        if (errorMsg.Contains("provider") && errorMsg.Contains("failed"))
                        {
                            return "网络服务配置错误";
                        }

                        // 内存不足
                        if (errorMsg.Contains("out of memory"))
                        {
                            return "内存不足";
                        }

                        // 文件句柄不足
                        if (errorMsg.Contains("too many open files"))
                        {
                            return "打开文件数过多，请重启应用";
                        }

                        // Any msg text that matches none of the patterns above gets this general
                        // message.
                        return "其他错误";
                    }
                }

                // 如果无法解析出具体错误信息，返回截断后的原始信息
                return output.Length > 100 ? output.Substring(0, 100) + "..." : output;
            }
            catch
            {
                // Any exception during matching yields this fixed text rather than propagating
                // into the output handler.
                return "未知错误";
            }
        }

        /// <summary>
        /// Truncates the file at filePath to zero length; IOException is ignored by the inner catch
        /// and every other exception by the outer one.
        /// </summary>
        public static void clearYaml()
        {
            try
            {
                try
                {
                    File.WriteAllText(filePath, string.Empty);
                }
                catch (IOException)
                {
                }
            }
            catch { }


        }

        /// <summary>
        /// 获取本地化字符串（用于 Service 类中的日志消息）
        /// </summary>
        /// <param name="key">资源键</param>
        /// <returns>本地化的字符串</returns>
        private static string GetLocalizedString(string key)
        {
            // An empty or null applang falls back to zh-CN.
            string lang = string.IsNullOrEmpty(applang) ? "zh-CN" : applang;

            // Every call loads a new dictionary from the relative resource path, so nothing is
            // cached between calls.
            ResourceDictionary res = new ResourceDictionary();
            Uri uri = new Uri("lang/Resources." + lang + ".xaml", UriKind.Relative);

            try
            {
                res.Source = uri;
                // 直接访问资源字典的索引器，键不存在时返回 null
                object resource = res[key];
                // A missing key or a non-string resource gives "", and a failed load gives "" too,
                // so callers never get null or an exception.
                return resource as string ?? "";
            }
            catch (System.Exception)
            {
                return "";
            }
        }
    }
}
