// Stand-in of the product's portal: the vendor's REST server that CyleNor talks to is NOT this code.
// The routes of the portal contract and their answers, computed from the request and the in-memory state.
// Shapes follow the client's parsers (src/Service.cs, src/Controls/SaaSServicePage.xaml.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor.Portal
{
    public sealed partial class PortalServer
    {
        // A valid 1x1 PNG (one half-transparent blue pixel), served as the icon of every rule package.
        private static readonly byte[] RuleIcon = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        private void RegisterRoutes()
        {
            Map("POST", "app/login", false, Login);
            Map("POST", "app/logout", true, Logout);
            Map("POST", "app/device/logout", true, DeviceLogout);
            Map("POST", "app/device/check", true, DeviceCheck);
            Map("GET", "app/device/list", true, DeviceList);
            Map("POST", "app/face/start", true, FaceStart);
            Map("GET", "app/face/status", true, FaceStatus);
            Map("GET", "face/verify/{ticket}", false, FaceVerify);
            Map("GET", "app/version", false, AppVersion);
            Map("GET", "download/{file}", false, Download);
            Map("POST", "app/logs", true, Logs);
            Map("GET", "app/node", true, NodeList);
            Map("GET", "app/node/info/{id}", true, NodeInfo);
            Map("POST", "app/rules/template", true, r => Ok(_data["rule_templates"].DeepClone(), ""));
            Map("POST", "app/rules/template/site", true, r => Ok(new JArray(_data["site_template"].DeepClone()), ""));
            Map("GET", "Saas/{saasId}/rules", true, SaasRules);
            Map("GET", "rules/{ruleId}", true, RulePackage);
            Map("GET", "app/ip", false, CallerIp);
            Map("GET", "assets/rules/{category}/{name}/{file}", false, RuleImage);
            Map("GET", "assets/geo/{file}", false, r => NotFound(new JObject { ["status"] = "error", ["msg"] = "文件不存在" }));
        }

        // ---- answer helpers ----
        private static Reply Ok(JToken data, string msg)
        {
            var o = new JObject { ["status"] = "success", ["msg"] = msg };
            if (data != null) o["data"] = data;
            return Reply.Json(o);
        }

        private static Reply Fail(string msg, string status = "error") =>
            Reply.Json(new JObject { ["status"] = status, ["msg"] = msg });

        private static Reply NotFound(JObject body) => Reply.Json(body, 404);

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // ---- accounts and devices ----
        private Reply Login(Req r)
        {
            string account = r.F("account"), password = r.F("password"), device = r.F("device_uuid");
            lock (_lock)
            {
                Account acc = string.IsNullOrEmpty(account) ? null : _accounts.FirstOrDefault(a =>
                    account == a.S("account") || account == a.S("phone") || account == a.S("username") ||
                    string.Equals(account, a.S("email"), StringComparison.OrdinalIgnoreCase));
                if (acc == null || password != acc.S("password")) return Fail("账号或密码错误");
                // Recorded only while under the limit; device/check answers "ban" otherwise.
                if (!string.IsNullOrEmpty(device)) TouchDevice(acc, device, r.F("device_name"), r.F("platform"));
                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                _tokens[token] = acc;
                return Ok(new JObject
                {
                    ["uid"] = acc.Uid, ["phone"] = acc.S("phone"), ["email"] = acc.S("email"),
                    ["username"] = acc.S("username"), ["role"] = acc.S("role"),
                    ["token"] = token, ["token_type"] = "Bearer",
                    ["saas_rule_only"] = (int?)acc.Data["saas_rule_only"] ?? 0,
                    ["face_verified"] = acc.FaceVerified
                }, "登录成功");
            }
        }

        /// <summary>Known device → refreshed; new one → added while under the limit. Returns null, or the reason of a ban.</summary>
        private static string TouchDevice(Account acc, string uuid, string name, string platform)
        {
            if (acc.BannedDevices.Contains(uuid)) return "设备已被禁用";
            JObject dev = acc.Devices.FirstOrDefault(d => (string)d["device_uuid"] == uuid);
            if (dev == null)
            {
                if (acc.Devices.Count >= acc.DeviceLimit) return "设备数量已达上限";
                dev = new JObject { ["device_uuid"] = uuid, ["device_name"] = "", ["platform"] = "" };
                acc.Devices.Add(dev);
            }
            if (!string.IsNullOrEmpty(name)) dev["device_name"] = name;
            if (!string.IsNullOrEmpty(platform)) dev["platform"] = platform;
            dev["last_seen"] = Now();
            return null;
        }

        private Reply Logout(Req r)
        {
            lock (_lock) _tokens.Remove(r.Token);
            return Ok(null, "已退出登录");
        }

        private Reply DeviceLogout(Req r)
        {
            string uuid = r.F("device_uuid");
            if (string.IsNullOrEmpty(uuid)) return Fail("缺少参数 device_uuid");
            lock (_lock)
            {
                // Idempotent: an unknown device is already "logged out"; data.removed tells which case it was.
                int removed = r.Account.Devices.RemoveAll(d => (string)d["device_uuid"] == uuid);
                return Ok(new JObject { ["removed"] = removed > 0 }, "设备已退出登录");
            }
        }

        private Reply DeviceCheck(Req r)
        {
            string uuid = r.F("device_uuid");
            if (string.IsNullOrEmpty(uuid)) return Fail("缺少参数 device_uuid");
            lock (_lock)
            {
                string ban = TouchDevice(r.Account, uuid, r.F("device_name"), r.F("platform"));
                if (ban != null) return Fail(ban, "ban");
                return Ok(new JObject { ["device_count"] = r.Account.Devices.Count, ["device_limit"] = r.Account.DeviceLimit }, "设备验证通过");
            }
        }

        private Reply DeviceList(Req r)
        {
            lock (_lock) return Ok(new JArray(r.Account.Devices.Select(d => d.DeepClone())), "");
        }

        // ---- face verification ----
        private Reply FaceStart(Req r)
        {
            lock (_lock)
            {
                string ticket = _faceTickets.FirstOrDefault(kv => kv.Value == r.Account).Key;
                if (ticket == null)
                {
                    ticket = Guid.NewGuid().ToString("N");
                    _faceTickets[ticket] = r.Account;
                }
                return Ok(new JObject { ["verified"] = r.Account.FaceVerified, ["url"] = BaseUrl + "face/verify/" + ticket }, "");
            }
        }

        private Reply FaceStatus(Req r)
        {
            lock (_lock) return Ok(new JObject { ["verified"] = r.Account.FaceVerified }, "");
        }

        private Reply FaceVerify(Req r)
        {
            lock (_lock)
            {
                if (!_faceTickets.TryGetValue(r.Args["ticket"], out Account acc))
                    return Reply.Html(Page("验证链接无效或已过期"), 404);
                acc.FaceVerified = true;
                return Reply.Html(Page("人脸验证成功（账号 " + WebUtility.HtmlEncode(acc.S("username")) + "），请返回客户端继续。"));
            }
        }

        private static string Page(string text) =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>CyleNor 人脸验证</title></head><body><p>" + text + "</p></body></html>";

        // ---- app version, update file, logs, caller ip ----
        private Reply AppVersion(Req r)
        {
            JObject app = (JObject)_data["app"];
            string platform = r.F("platform");
            if (!string.IsNullOrEmpty(platform) && !string.Equals(platform, (string)app["platform"], StringComparison.OrdinalIgnoreCase))
                return Fail("暂无该平台的版本");
            return Ok(new JObject
            {
                ["version"] = app["version"],
                ["url"] = BaseUrl + "download/" + Uri.EscapeDataString((string)app["file"])
            }, "");
        }

        private Reply Download(Req r)
        {
            JObject app = (JObject)_data["app"];
            string file = (string)app["file"];
            if (r.Args["file"] != file) return NotFound(new JObject { ["status"] = "error", ["msg"] = "文件不存在" });
            return Reply.Bytes(Encoding.UTF8.GetBytes((string)app["file_text"] ?? file), "application/octet-stream", file);
        }

        private Reply Logs(Req r)
        {
            string raw = r.F("logs");
            if (string.IsNullOrEmpty(raw)) return Fail("缺少参数 logs");
            JArray entries;
            try { entries = JArray.Parse(raw); }
            catch (JsonException) { return Fail("日志格式错误"); }
            List<JObject> received = entries.OfType<JObject>().Select(e => (JObject)e.DeepClone()).ToList();
            lock (_lock) _logs.AddRange(received);
            return Ok(new JObject { ["received"] = received.Count }, "");
        }

        private Reply CallerIp(Req r)
        {
            IPAddress ip = r.Raw.RemoteEndPoint.Address;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            return Ok(new JObject { ["ip"] = ip.ToString() }, "");
        }

        // ---- nodes ----
        private JObject FindNode(string id) =>
            _data["nodes"].OfType<JObject>().FirstOrDefault(n => (string)n["id"] == id);

        private Reply NodeList(Req r)
        {
            var list = new JArray();
            foreach (JObject n in _data["nodes"])
            {
                JArray saas = (JArray)n["saas"] ?? new JArray();
                list.Add(new JObject
                {
                    ["id"] = n["id"], ["name"] = n["name"], ["remarks"] = n["remarks"], ["country"] = n["country"],
                    ["expiration_date"] = n["expiration_date"], ["type"] = n["type"],
                    ["saas_id"] = new JArray(saas.Select(s => (string)s["id"])),
                    ["saas_plan_name"] = new JArray(saas.Select(s => (string)s["plan_name"] ?? "")),
                    ["saas_plan_bandwidth"] = new JArray(saas.Select(s => (string)s["plan_bandwidth"] ?? ""))
                });
            }
            return Ok(list, "");
        }

        private Reply NodeInfo(Req r)
        {
            JObject n = FindNode(r.Args["id"]);
            if (n == null) return NotFound(new JObject { ["message"] = "not found" });
            if (n["error"] != null) return Reply.Json(new JObject { ["error"] = n["error"] });
            var data = new JObject();
            foreach (string key in new[] { "name", "remarks", "country", "type", "server", "port", "username", "password", "cipher", "udp" })
                data[key] = n[key]?.DeepClone() ?? "";
            data["saas"] = new JArray(((JArray)n["saas"] ?? new JArray()).Select(s => new JObject
            {
                ["id"] = s["id"], ["app_match"] = s["app_match"], ["ifchain"] = s["ifchain"],
                ["proxy_connection"] = s["proxy_connection"].DeepClone()
            }));
            return Reply.Json(new JObject { ["data"] = data });
        }

        // ---- SaaS rules, rule packages, their icons ----
        private Reply SaasRules(Req r)
        {
            JToken ids = _data["saas_rules"]?[r.Args["saasId"]];
            if (ids == null) return NotFound(new JObject { ["message"] = "not found" });
            return Reply.Json(new JObject { ["message"] = "ok", ["data"] = ids.DeepClone() });
        }

        private JObject FindRulePackage(string id) =>
            _data["rule_packages"].OfType<JObject>().FirstOrDefault(p => (string)p["id"] == id);

        private Reply RulePackage(Req r)
        {
            JObject p = FindRulePackage(r.Args["ruleId"]);
            return p == null ? NotFound(new JObject { ["message"] = "not found" }) : Reply.Json(p.DeepClone());
        }

        private Reply RuleImage(Req r)
        {
            string category = r.Args["category"], name = r.Args["name"];
            bool known = r.Args["file"] == name + ".png" && _data["rule_packages"].OfType<JObject>()
                .Any(p => (string)p["name"] == name && (string)p["category"]?["name"] == category);
            return known ? Reply.Bytes(RuleIcon, "image/png") : NotFound(new JObject { ["status"] = "error", ["msg"] = "文件不存在" });
        }
    }
}
