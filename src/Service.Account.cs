/*
 * Account calls to the portal. Each runs on a Task, so the caller's callback fires on a worker
 * thread, not the UI thread. UserLogin posts the credentials, merges the answer into the stored
 * per-user credential, saves and applies it, and reports through the shared Service.message
 * object. Logout and device removal go through PostAccount, which passes back a new MsgBase built
 * by ParsePortalAnswer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyleNor.Functions;

namespace CyleNor
{
    public static partial class Service
    {
        // 用户登录：成功后设置用户信息并保存凭据（自动登录）
        public static void UserLogin(Action<MsgBase> action, string account, string password)
        {
            Task.Factory.StartNew(() =>
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                    {"account", account},
                    {"password", password},
                    {"device_uuid", device_uuid},
                    {"device_name", Environment.MachineName},
                    {"platform", "windows"}
                };

                // 登录请求不带旧的 token
                user_token = "";
                string res = RestPOSTOffical(portal_offical + "app/login", parameters);

                // A null or empty body means no answer came back. It is checked before parsing so
                // the user gets the network error text rather than the parse error.
                if (res == "" || res == null)
                {
                    message.Message = "无法连接服务器，请检查网络后重试";
                    message.State = MsgState.Error;
                    action(message);
                    return;
                }

                try
                {
                    JObject jObject = JsonConvert.DeserializeObject<JObject>(res);
                    // status is read without a null check, so an answer that lacks it throws and
                    // lands in the catch below with the parse-failure message.
                    string Status = jObject["status"].ToString();
                    string Msg = jObject["msg"]?.ToString() ?? "";

                    if (Status == "success")
                    {
                        // 用户信息记入凭据，再由凭据写回 Service（含该用户的线路、规则与设置）
                        JToken data = jObject["data"];
                        // Loading by the returned username, or by the typed account when the
                        // answer has none, keeps that user's saved lines, rules and settings; only
                        // the fields set below are overwritten.
                        CredentialItem credential = CredentialStore.LoadUserCredential(data["username"]?.ToString() ?? account);
                        credential.Token = data["token"]?.ToString() ?? "";
                        credential.AutoLogin = true;
                        credential.Uid = data["uid"]?.ToString() ?? "";
                        credential.Phone = data["phone"]?.ToString() ?? "";
                        credential.Email = data["email"]?.ToString() ?? "";
                        credential.Role = data["role"]?.ToString() ?? "";
                        // A missing value gives 0; a value that can't convert to int throws and
                        // turns the whole login into a parse failure.
                        credential.SaasRuleOnly = (int?)data["saas_rule_only"] ?? 0;
                        // Saving before applying puts the new token and AutoLogin = true on disk,
                        // which lets App's startup skip the login window on the next run.
                        CredentialStore.SaveUserCredential(credential);
                        CredentialStore.ApplyUserCredential(credential);
                        user_token_type = data["token_type"]?.ToString() ?? "Bearer";
                        // 人脸核验状态只取自门户应答，不存入本地凭据
                        FaceVerified = (bool?)data["face_verified"] ?? false;

                        message.Message = Msg;
                        message.State = MsgState.Susuccess;
                        action(message);
                        return;
                    }

                    message.Message = Msg;
                    message.State = MsgState.Error;
                    action(message);
                }
                catch (Exception)
                {
                    message.Message = "登录数据分析失败";
                    message.State = MsgState.Error;
                    action(message);
                }
            });
        }

        // 退出登录：门户作废当前 token
        public static void UserLogout(Action<MsgBase> action)
        {
            PostAccount(action, "app/logout", new Dictionary<string, string>());
        }

        // 设备退出：从账号的设备列表中移除该设备
        public static void UserAppDeviceLogout(Action<MsgBase> action, string uuid)
        {
            PostAccount(action, "app/device/logout", new Dictionary<string, string>() { {"device_uuid", uuid} });
        }

        private static void PostAccount(Action<MsgBase> action, string path, Dictionary<string, string> parameters)
        {
            Task.Factory.StartNew(() =>
            {
                // ParsePortalAnswer also handles a null or empty body, so no separate connection
                // check is needed here; each call gets its own MsgBase instead of the shared
                // message.
                action(ParsePortalAnswer(RestPOSTOffical(portal_offical + path, parameters), "无法连接服务器，请检查网络后重试"));
            });
        }
    }
}
