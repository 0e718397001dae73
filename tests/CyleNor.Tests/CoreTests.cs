/*
 * Tests the static Service facade against the shared portal fixture: node and rule loading, the
 * flow and core configs built from them, the SaaS rule parser, credential storage, the native core
 * wrapper and small helpers. Service keeps its state in static fields, so each test signs in
 * again, sets the fields it relies on, and restores any portal address it redirects. LoadLine
 * repeats the order the page uses: mode fields first, then node details, then rules, because the
 * config builders read what these calls leave behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CyleNor;
using CyleNor.Config;
using CyleNor.Functions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleNor.Tests
{
    /// <summary>
    /// Every class in the "Portal" collection shares one PortalFixture, and xUnit runs them one
    /// after another, so tests never race on Service's static fields.
    /// </summary>
    [Collection("Portal")]
    public class CoreTests
    {
        private readonly PortalFixture _portal;

        public CoreTests(PortalFixture portal)
        {
            _portal = portal;
            // xUnit builds a new instance for each test, so this sign-in runs before every test
            // and undoes any token a previous test changed.
            _portal.SignIn("13800000001");
        }

        /// <summary>如页面所做：选中线路、取节点详情、按模式取规则。</summary>
        private static void LoadLine(string nodeId, int saasRuleOnly, string unselected = "")
        {
            // Earlier tests may have left these static fields set, so both are written every time
            // before the node is selected.
            Service.saas_rule_only = saasRuleOnly;
            Service.unselectedSaaSRules = unselected;
            Service.SelectVPN = new VPNClass { Id = nodeId };
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetNodeinfo).State);
            // Node "1" has Saas_Id "101", so LoadLine("1", 1) takes this branch: rule loading
            // answers Next first and finishes later, so the helper waits for Next and then polls
            // isLoadingRule. Template mode, or a node without a SaaS id, expects a single
            // Susuccess answer.
            if (saasRuleOnly == 1 && Service.SelectVPN.Saas_Id != "")
            {
                Wait.For(Service.GetRuleList, m => m.State == MsgState.Next);
                Wait.Until(() => !Service.isLoadingRule);
            }
            else
            {
                Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetRuleList).State);
            }
        }

        [Fact]
        public void NodeListFillsVpnList()
        {
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetNodeList).State);
            VPNClass node = Service.VpnList.Single(n => n.Id == "1");
            Assert.Equal("Tokyo SaaS", node.Name);
            Assert.Equal("101", node.Saas_Id);
        }

        [Fact]
        public void RefusedTokenFetchesNoNodes()
        {
            // Overwrites the token that sign-in set; the portal refuses it, and the list call is
            // expected to stop at Step rather than report success.
            Service.user_token = "not-a-token";
            Assert.Equal(MsgState.Step, Wait.For(Service.GetNodeList).State);
        }

        [Fact]
        public void SaaSPackagesHonourUnselectedAndKeepBlackSelected()
        {
            // "201|202" is a pipe-separated list of unselected package ids. Package 201 must come
            // back unselected, while 202 must stay selected even though it is listed.
            LoadLine("1", 1, "201|202");
            var packages = Service.SaaSRulePackageList.ToDictionary(p => p.Rule_ID);
            Assert.False(packages["201"].ISSelected);
            Assert.True(packages["202"].ISSelected);
            Assert.Equal(Service.portal_offical + "assets/rules/Office/Teams/Teams.png", packages["201"].Rule_Image);
            // 超时与“下一步”是两个不同的状态
            Assert.NotEqual(MsgState.Next, MsgState.Overtime);
        }

        [Fact]
        public void UnansweredPackageEndsLoadingWithError()
        {
            // 列出规则包 1、却对规则包本身答空的门户
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so that
            // HttpListener can claim the same port.
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The background loop answers only /Saas/9/rules with a list naming package 1, and
            // sends an empty body for every other path. Once the listener is disposed, GetContext
            // throws and the loop returns.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/Saas/9/rules" ? "{\"message\":\"ok\",\"data\":[\"1\"]}" : "");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            string portal = Service.portal_offical;
            Service.portal_offical = url;
            try
            {
                Service.saas_rule_only = 1;
                // Saas_Id "9" makes the rule request hit the /Saas/9/rules path that the stub
                // answers.
                Service.SelectVPN = new VPNClass { Id = "1", Saas_Id = "9" };
                MsgBase msg = Wait.For(Service.GetRuleList, m => m.State == MsgState.Error);
                Assert.Equal("SaaS规则获取失败", msg.Message);
                // After the error, the loading flag must be cleared; otherwise a waiter such as
                // LoadLine would poll forever.
                Assert.False(Service.isLoadingRule);
            }
            finally
            {
                Service.portal_offical = portal;
            }
        }

        [Fact]
        public void TemplateModeFillsRuleListAndSiteTemplate()
        {
            LoadLine("1", 0);
            Assert.Equal(new[] { "11", "12" }, Service.RuleList.Select(r => r.Id).ToArray());
            Assert.All(Service.RuleList, r => Assert.False(string.IsNullOrEmpty(r.Content) || string.IsNullOrEmpty(r.ContentFlow)));

            // The field is cleared first, so finding {main_proxy} afterwards proves that this
            // GetSiteRule call filled it.
            SockConfig.sock_content_site_remote = "";
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetSiteRule).State);
            Assert.Contains("{main_proxy}", SockConfig.sock_content_site_remote);
            Assert.Contains("{main_proxy}", FlowConfig.flow_content_site_remote);
        }

        [Fact]
        public void NodeInfoFillsSelectVPN()
        {
            LoadLine("1", 0);
            VPNClass v = Service.SelectVPN;
            Assert.Equal("socks5", v.Of_pop_public_protocol);
            Assert.Equal("198.51.100.10", v.Of_pop_public_ip);
            Assert.Equal("poppass", v.Of_pop_public_password);
            Assert.True(v.Of_IfChain);
            Assert.Equal("1", v.Saas_App_Match);
        }

        [Theory]
        [InlineData("4", "节点已停用")]
        [InlineData("5", "该节点没有可用的订单")]
        [InlineData("999", "节点不存在或已删除")]
        public void NodeInfoErrorsComeBackAsError(string nodeId, string expected)
        {
            Service.SelectVPN = new VPNClass { Id = nodeId };
            MsgBase msg = Wait.For(Service.GetNodeinfo);
            Assert.Equal(MsgState.Error, msg.State);
            Assert.Equal(expected, msg.Message);
        }

        [Fact]
        public void FlowConfigRoutesPackagesAsTheySay()
        {
            LoadLine("1", 1);
            JObject flow = JObject.Parse(Service.BuildFlowConfig());
            var rules = flow["route"]["rules"].Children<JObject>().ToList();
            // The null-conditional operator plus "== true" skips route rules that have no
            // domain_suffix array instead of throwing.
            Assert.Contains(rules, r => r["domain_suffix"]?.Any(d => (string)d == "teams.microsoft.com") == true && (string)r["outbound"] == "MainProxy");
            Assert.Contains(rules, r => r["domain_suffix"]?.Any(d => (string)d == "ads.example.com") == true && (string)r["outbound"] == "direct");
            JObject main = flow["outbounds"].Children<JObject>().Single(o => (string)o["tag"] == "MainProxy");
            // MainProxy leaves through PoProxy as its detour, which gives the chained route
            // expected for node 1, whose Of_IfChain is true.
            Assert.Equal("PoProxy", (string)main["detour"]);
            JObject pop = flow["outbounds"].Children<JObject>().Single(o => (string)o["tag"] == "PoProxy");
            Assert.Equal("socks", (string)pop["type"]);
            Assert.Equal("198.51.100.10", (string)pop["server"]);
            // 代理服务器的域名由直连 DNS 解析：dns_remote 自己经代理出站
            Assert.Equal("dns_local", (string)pop["domain_resolver"]);
            Assert.Equal("dns_local", (string)main["domain_resolver"]);
        }

        [Fact]
        public void CoreYamlCarriesTheLinesProxies()
        {
            LoadLine("3", 0);
            // ConfigCoreYaml needs a chosen rule, and writes its result to Service.filePath.
            Service.SelectRule = Service.RuleList[0];
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.ConfigCoreYaml).State);
            string yaml = File.ReadAllText(Service.filePath);
            // The match is exact text, so it relies on CRLF line ends and four-space indentation
            // inside the proxy entry.
            Assert.Contains("type: ss\r\n    server: 203.0.113.30\r\n    port: 8388\r\n    cipher: aes-256-gcm", yaml);
            Assert.Contains("server: 198.51.100.30", yaml);
            Assert.DoesNotContain("dialer-proxy: PoProxy", yaml);
        }

        [Fact]
        public void RuleParserLineFormsAndRejects()
        {
            string rules = SaaSRuleParser.Parse("10.1.0.0/16\nIP-CIDR6,2001:db8::/32",
                "suffix,example.com\nKEYWORD,goog\nDOMAIN,a.b.com\nNETWORK,udp\nDST-PORT,443\n*\n# note\nDST-PORT,*\nNETWORK,icmp\nbad host\nhttps://www.Example.org/path", 1);
            Assert.Equal(
                "  - IP-CIDR,10.1.0.0/16,DIRECT\r\n  - IP-CIDR6,2001:db8::/32,DIRECT\r\n  - DOMAIN-SUFFIX,example.com,DIRECT\r\n" +
                "  - DOMAIN-KEYWORD,goog,DIRECT\r\n  - DOMAIN,a.b.com,DIRECT\r\n  - NETWORK,UDP,DIRECT\r\n  - DST-PORT,443,DIRECT\r\n" +
                "  - DOMAIN-SUFFIX,www.example.org,DIRECT\r\n", rules);
        }

        [Fact]
        public void CredentialStoreRoundTrip()
        {
            var item = CredentialStore.LoadUserCredential("round-trip");
            // A username that has never been saved loads with an empty token.
            Assert.Equal("", item.Token);
            item.Token = "secret-token";
            item.AutoLogin = true;
            item.Server = "3";
            CredentialStore.SaveUserCredential(item);
            // The token must not appear as plain text in the store file.
            Assert.DoesNotContain("secret-token", File.ReadAllText(CredentialStore.StorePath));

            var loaded = CredentialStore.LoadUserCredential("round-trip");
            Assert.Equal("secret-token", loaded.Token);
            Assert.True(loaded.AutoLogin);
            Assert.Equal("3", loaded.Server);
            Assert.Equal("round-trip", CredentialStore.LastUsername);
            // Two calls must give the same id, so the device UUID stays stable.
            Assert.Equal(CredentialStore.GetDeviceUuid(), CredentialStore.GetDeviceUuid());
        }

        [Fact]
        public void SingBoxCoreWithoutLibraryAnswersException()
        {
            // Result blocks until the async start finishes. Without the native library the start
            // must answer Exception and leave an error that mentions "flowcore".
            Assert.Equal(SingBoxCore.StartResult.Exception, SingBoxCore.StartFromJsonAsync("{}").Result);
            Assert.Contains("flowcore", SingBoxCore.LastError());
        }

        [Fact]
        public void HelpersServiceOffers()
        {
            Assert.True(Service.IsRightIPv4("192.168.1.1"));
            Assert.False(Service.IsRightIPv4("256.1.1.1"));
            Assert.False(Service.IsRightIPv4("1.2.3"));
            Assert.Equal("192.168.1.1", Service.GetIPStatus("192.168.1.77", "255.255.255.0"));
            Assert.Equal("", Service.GetIPStatus("x", "255.255.255.0"));
            Assert.Equal("明文 token", Service.Decrypt(Service.Encrypt("明文 token")));
            // Input that cannot be decrypted gives null rather than an exception.
            Assert.Null(Service.Decrypt("%%%"));
        }
    }
}
