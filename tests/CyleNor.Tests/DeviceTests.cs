/*
 * Checks that the device list call reports this machine after it has registered through the
 * portal's check endpoint, and that it turns a refused token or an unreachable portal into Error
 * messages. Each test signs in with the second test account, and the first test frees its device
 * seat afterwards so that later runs are not blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNor;
using Xunit;

namespace CyleNor.Tests
{
    [Collection("Portal")]
    public class DeviceTests
    {
        private readonly PortalFixture fixture;

        public DeviceTests(PortalFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetDeviceList_ListsThisDeviceAfterTheCheck()
        {
            fixture.SignIn("13800000002");
            // A fresh UUID on each run makes the entry unique, so the Single lookup below cannot
            // match a device left by an earlier run.
            Service.device_uuid = Guid.NewGuid().ToString();
            try
            {
                // Registers the device by a direct REST call, so the list under test must include
                // it next to the fixture's own test-device-1.
                string check = Service.RestPOSTOffical(Service.portal_offical + "app/device/check", new Dictionary<string, string>
                {
                    { "device_uuid", Service.device_uuid }, { "device_name", "DEVICE-TEST-PC" }, { "platform", "windows" }
                });
                Assert.Contains("\"success\"", check);

                MsgBase msg = Wait.For(Service.GetDeviceList);

                Assert.Equal(MsgState.Susuccess, msg.State);
                Assert.Contains(Service.DeviceList, d => d.Device_Uuid == "test-device-1");
                DeviceClass device = Service.DeviceList.Single(d => d.Device_Uuid == Service.device_uuid);
                Assert.Equal("DEVICE-TEST-PC", device.Device_Name);
                Assert.Equal("windows", device.Platform);
                Assert.NotEqual("", device.Last_Seen);
            }
            finally
            {
                // 释放设备名额，免得影响其他测试
                Service.RestPOSTOffical(Service.portal_offical + "app/device/logout",
                    new Dictionary<string, string> { { "device_uuid", Service.device_uuid } });
            }
        }

        [Fact]
        public void GetDeviceList_RefusedTokenAnswersError()
        {
            fixture.SignIn("13800000002");
            // Replaces the token that sign-in set with one the portal refuses.
            Service.user_token = "revoked-token";

            MsgBase msg = Wait.For(Service.GetDeviceList);

            Assert.Equal(MsgState.Error, msg.State);
            Assert.Equal("未登录或登录已过期", msg.Message);
        }

        [Fact]
        public void GetDeviceList_UnreachablePortalAnswersError()
        {
            fixture.SignIn("13800000002");
            string portal = Service.portal_offical;
            // Nothing listens on port 1 of loopback, so the connection is refused and the
            // network-failure message is expected.
            Service.portal_offical = "http://127.0.0.1:1/";
            try
            {
                MsgBase msg = Wait.For(Service.GetDeviceList);

                Assert.Equal(MsgState.Error, msg.State);
                Assert.Equal("设备列表获取失败，请检查网络连接", msg.Message);
            }
            finally
            {
                Service.portal_offical = portal;
            }
        }
    }
}
