/*
 * Holds Sing-box configuration templates as static strings. The SaaS template is JSON text with
 * named placeholders in braces, such as {port} or {rules}, which must be replaced before it parses
 * as JSON. Some placeholders sit unquoted, such as listen_port: {port}, and others fill whole
 * objects or trailing list items, such as {tun_inbound} or {cn_route_rule}. Because the template
 * also contains literal JSON braces, composite formatting like string.Format would reject it, so
 * the placeholders need name-based text replacement.
 */
using Newtonsoft.Json;
using CyleNor.Config;

namespace CyleNor.Config
{
    /// <summary>Sing-box 配置模板。</summary>
    public static class FlowConfig
    {
        /// <summary>
        /// Starts empty and is a public, non-readonly static field, so any code in the process can
        /// reassign it; readers get the empty string until something does.
        /// </summary>
        public static string flow_content_site_remote = "";

        /// <summary>
        /// SaaS 模式的 Sing-box 配置模板。
        /// 占位符:{dns_local_server} 直连DNS / {dns_remote_obj} {"tag":"dns_remote",...} 或空 /
        /// {fakeip_server} {listen_addr} {port} {tun_inbound} {pop_proxy} {main_proxy} {proxy_tag} {cn_route_rule} {rules} {dns_rules}
        /// {dns_final} {route_final} {rule_set_kv} {clash_port} {clash_secret}
        /// </summary>
        public static string flow_content_saas = "{\r\n  \"log\": { \"level\": \"info\", \"timestamp\": true },\r\n  \"dns\": {\r\n    \"servers\": [\r\n      { \"type\": \"udp\", \"tag\": \"dns_local\", \"server\": \"{dns_local_server}\" },\r\n      {dns_remote_obj}{fakeip_server}\r\n    ],\r\n    \"rules\": [{dns_rules}],\r\n    \"final\": \"{dns_final}\",\r\n    \"independent_cache\": true\r\n  },\r\n  \"inbounds\": [\r\n    { \"type\": \"mixed\", \"tag\": \"mixed-in\", \"listen\": \"{listen_addr}\", \"listen_port\": {port} }{tun_inbound}\r\n  ],\r\n  \"outbounds\": [\r\n    {pop_proxy},\r\n    {main_proxy},\r\n    { \"type\": \"direct\", \"tag\": \"direct\" }\r\n  ],\r\n  \"route\": {\r\n    \"auto_detect_interface\": true,\r\n    \"default_domain_resolver\": { \"server\": \"dns_local\" },\r\n    \"rules\": [\r\n      { \"action\": \"sniff\" },\r\n      { \"protocol\": \"dns\", \"action\": \"hijack-dns\" },\r\n      { \"ip_is_private\": true, \"action\": \"route\", \"outbound\": \"direct\" },\r\n      { \"domain_suffix\": [\"alvivio.net\", \"sydatec.com\"], \"action\": \"route\", \"outbound\": \"direct\" },\r\n      { \"domain_suffix\": [\"one.one.one.one\", \"ip.sb\"], \"action\": \"route\", \"outbound\": \"{proxy_tag}\" }{cn_route_rule}{rules}\r\n    ],\r\n    \"final\": \"{route_final}\"{rule_set_kv}\r\n  },\r\n  \"experimental\": {\r\n    \"clash_api\": { \"external_controller\": \"127.0.0.1:{clash_port}\", \"secret\": \"{clash_secret}\" }\r\n  }\r\n}";
    }
}
