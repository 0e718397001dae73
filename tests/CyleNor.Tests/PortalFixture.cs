/*
 * Provides the shared setup for the tests: it starts a local portal server, points the static
 * Service addresses and the credential store at it and at a private temporary folder, and can sign
 * in an account so later calls carry a token. Because this state lives in static fields, parallel
 * test runs are turned off. Wait turns Service's callback-based calls into blocking ones, and it
 * fails the test when they time out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyleNor;
using CyleNor.Functions;
using CyleNor.Portal;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleNor.Tests
{
    /// <summary>在本机空闲端口上启动门户替身，并把客户端指向它；凭据库放到临时目录。</summary>
    public sealed class PortalFixture : IDisposable
    {
        public PortalServer Portal { get; } = new PortalServer();

        public PortalFixture()
        {
            // The returned base address must end with a slash, because the routes and "assets/"
            // are appended to it directly.
            Service.portal_offical = Portal.Start();
            Service.portal_offical_asset = Service.portal_offical + "assets/";
            // A fresh GUID folder keeps the stored credentials of each fixture instance apart from
            // any earlier run.
            CredentialStore.StorePath = Path.Combine(Path.GetTempPath(), "cylenor-tests-" + Guid.NewGuid().ToString("N"), "credentials.json");
        }

        /// <summary>以门户账号登录（密码均为 pass1234），把令牌与用户信息写入 Service。</summary>
        public void SignIn(string account, string deviceUuid = "test-device-1")
        {
            // Clears any token left over from an earlier test before the login request is made.
            Service.user_token = "";
            Service.device_uuid = deviceUuid;
            string res = Service.RestPOSTOffical(Service.portal_offical + "app/login", new Dictionary<string, string>
            {
                { "account", account }, { "password", "pass1234" }, { "device_uuid", deviceUuid },
                { "device_name", "test" }, { "platform", "windows" }
            });
            // Parsing expects a "data" object; if a field is missing, the code below throws
            // instead of leaving Service half filled.
            JObject data = (JObject)JObject.Parse(res)["data"];
            Service.uid = data["uid"].ToString();
            Service.phone = data["phone"].ToString();
            Service.username = data["username"].ToString();
            Service.user_token = data["token"].ToString();
            Service.saas_rule_only = (int)data["saas_rule_only"];
        }

        public void Dispose()
        {
            Portal.Dispose();
            // Failures are ignored, for example when the folder was never created.
            try { Directory.Delete(Path.GetDirectoryName(CredentialStore.StorePath), true); } catch { }
        }
    }

    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture> { }

    public static class Wait
    {
        /// <summary>调用 Service 的异步接口，返回第一个满足条件的回调（复制其 State/Message）。</summary>
        public static MsgBase For(Action<Action<MsgBase>> call, Func<MsgBase, bool> done = null, int timeoutMs = 10000)
        {
            MsgBase result = null;
            var signal = new ManualResetEventSlim();
            // Callbacks that done rejects are dropped, and waiting continues until a later
            // callback passes or the timeout is reached.
            call(m =>
            {
                var copy = new MsgBase { State = m.State, Message = m.Message };
                if (done == null || done(copy))
                {
                    result = copy;
                    signal.Set();
                }
            });
            Assert.True(signal.Wait(timeoutMs), "回调超时");
            return result;
        }

        /// <summary>
        /// Checks the condition before each 20 ms sleep, so a condition that already holds returns
        /// at once.
        /// </summary>
        public static void Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var start = DateTime.UtcNow;
            while (!condition())
            {
                Assert.True((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs, "等待条件超时");
                Thread.Sleep(20);
            }
        }
    }
}
