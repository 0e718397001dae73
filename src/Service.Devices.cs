/*
 * Fetches the account's devices from the portal on a Task and rebuilds the static DeviceList from
 * the answer's data array. It then reports through the shared Service.message object on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor
{
    public static partial class Service
    {
        // 当前账号的设备列表（app/device/list）
        public static List<DeviceClass> DeviceList = new List<DeviceClass>();

        // 获取当前账号的设备列表
        public static void GetDeviceList(Action<MsgBase> action)
        {
            //使用Task进行异步操作
            Task.Factory.StartNew(() =>
            {
                string res = RestGETOffical(portal_offical + "app/device/list", "");

                // No answer at all is reported as a network problem and leaves DeviceList as it
                // was.
                if (res == "" || res == null)
                {
                    message.Message = "设备列表获取失败，请检查网络连接";
                    message.State = MsgState.Error;
                    action(message);
                    return;
                }

                try
                {
                    JObject jObject = JsonConvert.DeserializeObject<JObject>(res);

                    // A non-success status also keeps the previous list and reports the portal's
                    // msg, or a default text when msg is missing.
                    if (jObject["status"]?.ToString() != "success")
                    {
                        message.Message = jObject["msg"]?.ToString() ?? "设备列表获取失败";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }

                    // From here on the list is replaced. An exception while reading data, for
                    // example when there is no data array, lands in the catch with DeviceList
                    // cleared or only partly refilled.
                    DeviceList.Clear();

                    foreach (JObject op in jObject["data"])
                    {
                        // Missing fields become empty strings, so each DeviceClass built here has
                        // no null properties.
                        DeviceList.Add(new DeviceClass()
                        {
                            Device_Uuid = op["device_uuid"]?.ToString() ?? "",
                            Device_Name = op["device_name"]?.ToString() ?? "",
                            Platform = op["platform"]?.ToString() ?? "",
                            Last_Seen = op["last_seen"]?.ToString() ?? ""
                        });
                    }

                    message.State = MsgState.Susuccess;
                    action(message);
                }
                catch (Exception)
                {
                    message.Message = "设备列表数据分析失败";
                    message.State = MsgState.Error;
                    action(message);
                }
            });
        }
    }
}
