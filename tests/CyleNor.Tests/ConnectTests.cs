/*
 * Exercises the connection flow of Service: the device-limit check, face verification, and how the
 * chosen line and rule packages end up in both generated configurations. Those configurations are
 * the text from BuildFlowConfig and the YAML file that ConfigCoreYaml writes at Service.filePath.
 * Speed formatting and the traffic timer event are also covered. Tests that change the portal's
 * device or face state run against their own PortalServer through WithOwnPortal, while the others
 * sign in on the fixture's shared portal. Everything goes through static Service fields, so each
 * test sets the fields it depends on itself instead of relying on what earlier tests left.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CyleNor.Config;
using CyleNor.Portal;
using Xunit;

namespace CyleNor.Tests
{
    [Collection("Portal")]
    public class ConnectTests
    {
        private readonly PortalFixture fixture;

        public ConnectTests(PortalFixture fixture)
        {
            this.fixture = fixture;
        }

        // 设备与人脸状态会留在门户里：这两项用一个自己的门户，不影响共用门户里的账号
        private static void WithOwnPortal(Action body)
        {
            string shared = Service.portal_offical;
            using (var portal = new PortalServer())
            {
                // Each new PortalServer reloads portal.json, so changes made here start from a
                // fresh state and end with the server. Start() with port 0 picks a free port, so
                // it cannot clash with the shared portal. The address is restored in finally
                // before the using block disposes the server.
                Service.portal_offical = portal.Start();
                try { body(); }
                finally { Service.portal_offical = shared; }
            }
        }

        [Fact]
        public void DeviceCheckPassesForKnownDeviceAndBansPastTheLimit()
        {
            WithOwnPortal(() =>
            {
                fixture.SignIn("13800000002", "known-pc");
                Assert.Equal(MsgState.Susuccess, Wait.For(Service.UserAppDeviceCheck).State);

                Service.device_uuid = "second-pc";
                // The test expects this account to admit two devices: known-pc and second-pc pass,
                // and third-pc gets Ban with the limit-reached message.
                Assert.Equal(MsgState.Susuccess, Wait.For(Service.UserAppDeviceCheck).State);

                Service.device_uuid = "third-pc";
                MsgBase ban = Wait.For(Service.UserAppDeviceCheck);
                Assert.Equal(MsgState.Ban, ban.State);
                Assert.Equal("设备数量已达上限", ban.Message);

                // 未登录不是封禁：Error 并带门户的说明
                Service.user_token = "revoked";
                MsgBase err = Wait.For(Service.UserAppDeviceCheck);
                Assert.Equal(MsgState.Error, err.State);
                Assert.Equal("未登录或登录已过期", err.Message);
            });
        }

        [Fact]
        public void FaceVerificationMovesToVerifiedThroughTheLink()
        {
            WithOwnPortal(() =>
            {
                fixture.SignIn("13800000003");
                // The flag is forced to false so the test can see it move to true only through the
                // verification link.
                Service.FaceVerified = false;

                // start.Message carries the verification link, which is fetched below as a URL.
                MsgBase start = Wait.For(Service.UserFaceStart);
                Assert.Equal(MsgState.Wait, start.State);
                Assert.Equal(MsgState.Wait, Wait.For(Service.UserFaceStatus).State);
                Assert.False(Service.FaceVerified);

                using (var http = new HttpClient())
                {
                    // Fetching the link acts as the user finishing verification in a browser, and
                    // the page must show the success text.
                    Assert.Contains("人脸验证成功", http.GetStringAsync(start.Message).Result);
                }

                // Only after the link has been opened does the status turn Susuccess and set
                // FaceVerified.
                Assert.Equal(MsgState.Susuccess, Wait.For(Service.UserFaceStatus).State);
                Assert.True(Service.FaceVerified);
            });
        }

        // 与页面相同：换 SelectVPN 后取节点详情
        private static void SelectLine(string id)
        {
            // First throws when VpnList has no line with this id, so GetNodeList has to run
            // beforehand.
            Service.SelectVPN = Service.VpnList.First(v => v.Id == id);
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetNodeinfo).State);
        }

        private static string BuildYaml()
        {
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.ConfigCoreYaml).State);
            // Reads back the YAML file that ConfigCoreYaml wrote to Service.filePath.
            return File.ReadAllText(Service.filePath);
        }

        [Fact]
        public void SwitchedLineEndsUpInTheConnectConfig()
        {
            fixture.SignIn("13800000002");
            Service.TunMode = false;
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetNodeList).State);
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetRuleList).State);
            Service.SelectRule = Service.RuleList.First();

            SelectLine("1");
            Assert.Contains("203.0.113.10", Service.BuildFlowConfig());
            Assert.Contains("203.0.113.10", BuildYaml());

            SelectLine("3");
            string flow = Service.BuildFlowConfig();
            string yaml = BuildYaml();
            Assert.Contains("\"server\":\"203.0.113.30\"", flow);
            Assert.DoesNotContain("203.0.113.10", flow);
            Assert.Contains("server: 203.0.113.30", yaml);
            Assert.DoesNotContain("203.0.113.10", yaml);
            // 线路 3 的前置代理是 trojan：两种内核都校验证书
            Assert.Contains("\"tls\":{\"enabled\":true,\"insecure\":false}", flow);
            Assert.Contains("skip-cert-verify: false", yaml);
            Assert.DoesNotContain("skip-cert-verify: true", yaml);
        }

        [Fact]
        public void UncheckedRulePackageLeavesTheConnectConfig()
        {
            fixture.SignIn("13800000001");
            // unselectedSaaSRules is cleared before loading so a value left by an earlier test
            // does not carry in.
            Service.unselectedSaaSRules = "";
            Assert.Equal(MsgState.Susuccess, Wait.For(Service.GetNodeList).State);
            SelectLine("1");
            // The list is emptied under the same lock Service uses for it. The test then waits for
            // the count to reach 2 rather than relying on the GetRuleList callback.
            lock (Service._saasRulePackageListLock) Service.SaaSRulePackageList.Clear();
            Service.GetRuleList(m => { });
            Wait.Until(() => { lock (Service._saasRulePackageListLock) return Service.SaaSRulePackageList.Count == 2; });
            Assert.Contains("teams.microsoft.com", Service.BuildFlowConfig());
            Assert.Contains("teams.microsoft.com", BuildYaml());

            // 与规则窗口相同：取消勾选即改 ISSelected；黑名单包不受影响
            SaaSRulePackage teams;
            // Rule_ID "201" is the package whose domain, teams.microsoft.com, the asserts look
            // for.
            lock (Service._saasRulePackageListLock) teams = Service.SaaSRulePackageList.First(p => p.Rule_ID == "201");
            teams.ISSelected = false;
            // Both configurations are rebuilt straight after the flag changes, with no reload of
            // the rule list.
            string flow = Service.BuildFlowConfig();
            string yaml = BuildYaml();
            Assert.DoesNotContain("teams.microsoft.com", flow);
            Assert.DoesNotContain("teams.microsoft.com", yaml);
            // ads.example.com comes from the blacklist package, which must stay in both
            // configurations.
            Assert.Contains("ads.example.com", flow);
            Assert.Contains("ads.example.com", yaml);
        }

        [Fact]
        public void SpeedIsFormattedWithTheUnitsTheChartReads()
        {
            // The invariant culture keeps "." as the decimal separator in the expected strings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Worked cases: 512 bytes gives 0.5 KB/s, 1536 gives 1.5 KB/s, and 2*1024*1024 =
            // 2097152 gives 2.0 MB/s, which shows a step of 1024 and one decimal place.
            Assert.Equal("0.5", Service.FormatSpeed(512, out string unit));
            Assert.Equal("KB/s", unit);
            Assert.Equal("1.5", Service.FormatSpeed(1536, out unit));
            Assert.Equal("KB/s", unit);
            Assert.Equal("2.0", Service.FormatSpeed(2 * 1024 * 1024, out unit));
            Assert.Equal("MB/s", unit);
        }

        [Fact]
        public void TrafficTimerRaisesTrafficUpdatedEverySecond()
        {
            // TunMode is set to true before starting, and the test expects Mode to read "5"
            // afterwards.
            Service.TunMode = true;
            var got = new ManualResetEventSlim();
            TrafficUpdatedEventArgs args = null;
            EventHandler<TrafficUpdatedEventArgs> handler = (s, e) => { args = e; got.Set(); };
            Service.TrafficUpdated += handler;
            try
            {
                Service.StartTrafficCheck();
                Assert.Equal("5", Service.Mode);
                // Allows up to three seconds for the first event of a timer that ticks once a
                // second.
                Assert.True(got.Wait(3000));
                Assert.Equal("KB/s", args.UploadUnit);
                Assert.Equal("KB/s", args.DownloadUnit);
            }
            finally
            {
                Service.TrafficUpdated -= handler;
                // The timer is stopped and TunMode reset so later tests do not get traffic events
                // or TUN mode.
                Service.timer_check.Stop();
                Service.TunMode = false;
            }
        }
    }
}
