/*
 * Connection-time helpers: device registration and face verification against the portal,
 * per-connection session keys, switching the current user's WinINet system proxy, and the
 * one-second traffic timer. Portal calls run on Tasks and report through callbacks with a MsgBase
 * from ParsePortalAnswer, which ParseFaceAnswer narrows to Susuccess, Wait or Error.
 * StartTrafficCheck creates its timer once, restarts it on each connection and raises
 * TrafficUpdated from the timer's thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor
{
    public static partial class Service
    {
        #region 设备校验

        // 连接前向门户登记/校验本机设备：超出设备上限或设备被禁用时返回 Ban
        public static void UserAppDeviceCheck(Action<MsgBase> action)
        {
            Task.Factory.StartNew(() =>
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                    {"device_uuid", device_uuid},
                    {"device_name", Environment.MachineName},
                    {"platform", "windows"}
                };

                string res = RestPOSTOffical(portal_offical + "app/device/check", parameters);
                // Ban comes back only for a status of "ban". Any other non-success status, or no
                // answer at all, comes back as Error, with the device-check failure text whenever
                // msg is empty.
                action(ParsePortalAnswer(res, "设备校验失败"));
            });
        }

        // 解析门户的 {"status","msg"} 应答：success → Susuccess，ban → Ban，其余 → Error
        private static MsgBase ParsePortalAnswer(string res, string failMsg)
        {
            try
            {
                // A null, empty or malformed body throws here or on the next line and ends in the
                // catch, which yields Error with failMsg.
                JObject jObject = JsonConvert.DeserializeObject<JObject>(res);
                string Status = jObject["status"]?.ToString() ?? "";
                string Msg = jObject["msg"]?.ToString() ?? "";
                MsgState state = Status == "success" ? MsgState.Susuccess : Status == "ban" ? MsgState.Ban : MsgState.Error;
                // Example: {"status":"ban","msg":""} gives Ban with failMsg, while
                // {"status":"success","msg":""} gives Susuccess with an empty Message, because
                // failMsg only fills failures.
                return new MsgBase { State = state, Message = Msg == "" && state != MsgState.Susuccess ? failMsg : Msg };
            }
            catch (Exception)
            {
                return new MsgBase { State = MsgState.Error, Message = failMsg };
            }
        }

        #endregion

        #region 人脸核验

        // 开始人脸核验：已核验 → Susuccess；未核验 → Wait，Message 为核验链接；失败 → Error
        public static void UserFaceStart(Action<MsgBase> action)
        {
            Task.Factory.StartNew(() =>
            {
                string res = RestPOSTOffical(portal_offical + "app/face/start", new Dictionary<string, string>());
                action(ParseFaceAnswer(res));
            });
        }

        // 查询人脸核验状态：已核验 → Susuccess；未核验 → Wait；失败 → Error
        public static void UserFaceStatus(Action<MsgBase> action)
        {
            Task.Factory.StartNew(() =>
            {
                string res = RestGETOffical(portal_offical + "app/face/status", "");
                action(ParseFaceAnswer(res));
            });
        }

        private static MsgBase ParseFaceAnswer(string res)
        {
            MsgBase msg = ParsePortalAnswer(res, "人脸核验状态获取失败");
            // Face calls have no ban case, so Ban and Error both become Error; the message text is
            // kept.
            if (msg.State != MsgState.Susuccess)
            {
                msg.State = MsgState.Error;
                return msg;
            }
            try
            {
                JToken data = JsonConvert.DeserializeObject<JObject>(res)["data"];
                // Only a verified value of true sets FaceVerified. False or a missing field leaves
                // it unchanged and returns Wait with data.url as Message, or an empty Message when
                // there is no url.
                if (data?["verified"]?.Value<bool>() == true)
                {
                    FaceVerified = true;
                    return new MsgBase { State = MsgState.Susuccess, Message = "" };
                }
                return new MsgBase { State = MsgState.Wait, Message = data?["url"]?.ToString() ?? "" };
            }
            catch (Exception)
            {
                return new MsgBase { State = MsgState.Error, Message = "人脸核验状态获取失败" };
            }
        }

        #endregion

        #region 会话

        public static class SessionKeyGenerator
        {
            // 每次连接一个新的随机会话号（32 位十六进制）
            public static string GenerateSessionKey()
            {
                // 16 bytes from the cryptographic random generator become 32 lowercase hex
                // characters, two per byte.
                return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            }
        }

        #endregion

        #region 系统代理

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        // 当前用户的 WinINet 代理指向本机混合端口
        public static void EnableSystemProxy()
        {
            SetSystemProxy(true);
        }

        public static void DisableSystemProxy()
        {
            SetSystemProxy(false);
        }

        private static void SetSystemProxy(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    key.SetValue("ProxyEnable", enable ? 1 : 0, RegistryValueKind.DWord);
                    if (enable)
                    {
                        key.SetValue("ProxyServer", "127.0.0.1:" + ProxyPort);
                    }
                }
                // 通知系统代理设置已变更并刷新
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 流量

        // 连接建立后开始每秒统计流量；停止见 StopSockConnection
        public static void StartTrafficCheck()
        {
            // Mode is recomputed from TunMode on every start, so a TUN setting changed between
            // connections takes effect here.
            Mode = TunMode ? "5" : "";
            // Counters left over from a previous connection are cleared before the timer runs
            // again, so they aren't carried into the new one.
            traffic_up_delta = 0;
            traffic_down_delta = 0;
            last_traffic_up = 0;
            last_traffic_down = 0;
            // The timer and its Elapsed handler are created once per process. Without this flag,
            // every reconnect would attach another handler and the work would run several times
            // per tick.
            if (!if_timer_check_init)
            {
                timer_check = new System.Timers.Timer(1000);
                // Elapsed runs on a thread-pool thread, so TrafficUpdated subscribers must marshal
                // to the UI themselves; the sender is null because Service is static.
                timer_check.Elapsed += (s, e) =>
                {
                    timerCheckCount++;
                    GetGlobalNetwrokFlow();
                    TrafficUpdated?.Invoke(null, new TrafficUpdatedEventArgs
                    {
                        UploadSpeed = FormatSpeed(traffic_up_delta, out string upUnit),
                        UploadUnit = upUnit,
                        DownloadSpeed = FormatSpeed(traffic_down_delta, out string downUnit),
                        DownloadUnit = downUnit
                    });
                };
                if_timer_check_init = true;
            }
            timerCheckCount = 0;
            timer_check.Start();
        }

        // 每秒字节数 → 数值与单位（KB/s、MB/s），最小单位 KB/s 与 SaaS 页折线图的基准一致
        public static string FormatSpeed(long bytesPerSecond, out string unit)
        {
            // Below 1 MiB/s the value is shown in KB/s, otherwise in MB/s, both with one decimal.
            // For example, 1536 gives "1.5" KB/s, 2621440 gives "2.5" MB/s and 0 gives "0.0" KB/s.
            if (bytesPerSecond < 1024 * 1024)
            {
                unit = "KB/s";
                return (bytesPerSecond / 1024.0).ToString("0.0");
            }
            unit = "MB/s";
            return (bytesPerSecond / 1024.0 / 1024.0).ToString("0.0");
        }

        #endregion
    }
}
