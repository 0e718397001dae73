/*
 * Checks the account calls of Service and CredentialStore against the portal that the "Portal"
 * collection fixture shares. The tests cover the state and saved auto-login credential after a
 * login, restoring that credential after a simulated restart, the messages for a wrong password
 * and for an unreachable portal, logout revoking the token, and removing a device. xUnit builds a
 * new instance for each test, so the constructor resets the static Service.device_uuid every time.
 * Tests that change other shared Service fields put them back in a finally block.
 */
using System;
using CyleNor;
using CyleNor.Functions;
using Xunit;

namespace CyleNor.Tests
{
    [Collection("Portal")]
    public class AccountTests
    {
        private readonly PortalFixture fixture;

        public AccountTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            Service.device_uuid = "test-device-1";
        }

        /// <summary>
        /// The default password is the one the tests treat as correct. Passing any other value
        /// exercises the rejected-login path.
        /// </summary>
        private static MsgBase Login(string account, string password = "pass1234")
        {
            return Wait.For(a => Service.UserLogin(a, account, password));
        }

        /// <summary>
        /// Returns the raw answer of a GET on app/node/. The tests only search it for text, using
        /// it as a probe of whether the current token is still accepted.
        /// </summary>
        private static string Nodes()
        {
            return Service.RestGETOffical(Service.portal_offical + "app/node/", "");
        }

        [Fact]
        public void UserLogin_SetsStateAndSavesAutoLoginCredential()
        {
            MsgBase msg = Login("13800000001");

            Assert.Equal(MsgState.Susuccess, msg.State);
            Assert.Equal("1001", Service.uid);
            Assert.Equal("13800000001", Service.phone);
            Assert.Equal("u1@example.com", Service.email);
            Assert.Equal("13800000001", Service.username);
            Assert.Equal("Admin", Service.user_role);
            Assert.Equal("Bearer", Service.user_token_type);
            Assert.Equal(1, Service.saas_rule_only);
            Assert.True(Service.FaceVerified);
            // The node list only contains a node name when the token just stored by the login
            // works on the portal.
            Assert.Contains("Tokyo SaaS", Nodes());

            // The credential is stored under the username and must carry the same token that the
            // login put into Service.user_token.
            CredentialItem credential = CredentialStore.LoadUserCredential("13800000001");
            Assert.Equal(Service.user_token, credential.Token);
            Assert.True(credential.AutoLogin);
            Assert.Equal("13800000001", CredentialStore.LastUsername);
        }

        [Fact]
        public void AutoLoginStart_AppliesLastUsersCredential()
        {
            Login("13800000003");
            CredentialItem saved = CredentialStore.LoadUserCredential("13800000003");
            // Server and Rule_id are changed and saved so the asserts below can show that
            // ApplyUserCredential copies them into lc_select_server_id and lc_select_rule_id.
            saved.Server = "3";
            saved.Rule_id = "12";
            CredentialStore.SaveUserCredential(saved);
            // 模拟重新启动：Service 中的用户状态清空，界面语言来自配置文件
            Service.username = Service.phone = Service.user_role = Service.user_token = Service.lc_select_server_id = "";
            Service.saas_rule_only = 0;
            Service.applang = "en-US";

            // LastUsername is 13800000003 here because the login above was the last one made.
            CredentialStore.ApplyUserCredential(CredentialStore.LoadUserCredential(CredentialStore.LastUsername));

            Assert.Equal("13800000003", Service.username);
            Assert.Equal("13800000003", Service.phone);
            Assert.Equal("User", Service.user_role);
            Assert.Equal(1, Service.saas_rule_only);
            Assert.Equal("3", Service.lc_select_server_id);
            Assert.Equal("12", Service.lc_select_rule_id);
            Assert.Equal("en-US", Service.applang); // 凭据未记语言时保留原语言
            Assert.Contains("Tokyo SaaS", Nodes());
        }

        [Fact]
        public void UserLogin_WrongPasswordAnswersPortalMessage()
        {
            MsgBase msg = Login("13800000001", "wrong");

            Assert.Equal(MsgState.Error, msg.State);
            Assert.Equal("账号或密码错误", msg.Message);
        }

        [Fact]
        public void UserLogin_UnreachablePortalAnswersError()
        {
            string portal = Service.portal_offical;
            // Port 1 on loopback is used as an address where the connection is expected to fail.
            // The finally block restores the address because Service is shared with every later
            // test.
            Service.portal_offical = "http://127.0.0.1:1/";
            try
            {
                MsgBase msg = Login("13800000001");

                Assert.Equal(MsgState.Error, msg.State);
                Assert.Equal("无法连接服务器，请检查网络后重试", msg.Message);
            }
            finally
            {
                Service.portal_offical = portal;
            }
        }

        [Fact]
        public void UserLogout_RevokesToken()
        {
            Login("13800000001");

            MsgBase msg = Wait.For(Service.UserLogout);

            Assert.Equal(MsgState.Susuccess, msg.State);
            // After logout the authenticated route answers with the portal's "not signed in or
            // sign-in expired" message.
            Assert.Contains("未登录或登录已过期", Nodes());
            // A second logout sends the revoked token. The client must report Error and pass the
            // portal's message through unchanged.
            msg = Wait.For(Service.UserLogout);
            Assert.Equal(MsgState.Error, msg.State);
            Assert.Equal("未登录或登录已过期", msg.Message);
        }

        [Fact]
        public void UserAppDeviceLogout_RemovesDevice()
        {
            // A fresh GUID keeps this device distinct from devices added by other tests, so the
            // DoesNotContain check cannot pass or fail because of them.
            string uuid = Guid.NewGuid().ToString();
            Service.device_uuid = uuid;
            Login("13800000003");
            Assert.Contains(uuid, Service.RestGETOffical(Service.portal_offical + "app/device/list", ""));

            MsgBase msg = Wait.For(a => Service.UserAppDeviceLogout(a, uuid));

            Assert.Equal(MsgState.Susuccess, msg.State);
            string list = Service.RestGETOffical(Service.portal_offical + "app/device/list", "");
            // "success" shows the list request was still authorized after the device was removed.
            Assert.Contains("\"success\"", list);
            Assert.DoesNotContain(uuid, list);
        }
    }
}
