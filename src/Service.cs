/*
 * Fetches node lists, rule templates, SaaS rule packages and the selected node's details from the
 * portal over REST, each on a background task. Results go back through a caller-supplied callback.
 * Most methods reuse the shared static message object, setting State and Message before calling
 * back, while PostCoreYaml builds a new MsgBase each time. Parsed data lands in shared static
 * state: VpnList, RuleList, SaaSRulePackageList (guarded by _saasRulePackageListLock), SelectVPN
 * and the remote site rule content. GetRuleList either loads the template list or, when
 * saas_rule_only is 1, starts one GetSaaSRulePackageInfo task per distinct package id, tracking
 * progress with isLoadingRule and isLoadedAllRule; PostCoreYaml asks the local core process to
 * reload its config.yaml.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;

namespace CyleNor
{
    public static partial class Service
    {
        // 获取节点
        public static void GetNodeList(Action<MsgBase> action)
        {
            //使用Task进行异步操作
            Task.Factory.StartNew(() =>
            {
                //起始结果为空，用于后续重新获取
                string res = "";

                // Empty or null is treated as a failed fetch and reported with State Step before
                // VpnList is touched, so the previously loaded node list stays as it was.
                res = RestGETOffical(portal_offical + "app/node/", "");

                if (res == ""||res==null)
                {
                    message.Message = "节点信息获取失败";
                    message.State = MsgState.Step;
                    action(message);
                    return;
                }

                try
                {
                    JObject jObject;
                    try
                    {
                        // Parse errors are caught here separately so they report the fetch-failure
                        // text rather than the analysis-failure text of the outer catch.
                        jObject = JsonConvert.DeserializeObject<JObject>(res);
                    }
                    catch
                    {
                        message.Message = "节点信息获取失败";
                        message.State = MsgState.Step;
                        action(message);
                        return;
                    }

                    // The list is cleared only after the response parsed, so a bad response keeps
                    // the old list; an exception after this point can leave the list empty or
                    // partly rebuilt when the outer catch reports failure.
                    VpnList.Clear();

                    // Every element of data must be a JSON object; a missing data key or a
                    // non-object element throws and falls to the outer catch, keeping whatever
                    // entries were already added.
                    foreach (JObject op in jObject["data"])
                    {
                        // An exception while building one entry drops only that node; the loop
                        // continues with the next one.
                        try
                        {
                                // 处理saas_id
                                string SaasId = "";
                                // The saas_* fields arrive as arrays and only the first element is
                                // kept; a missing, non-array or empty value leaves the string
                                // empty, e.g. saas_id ["12","15"] gives Saas_Id "12".
                                if (op["saas_id"] != null && op["saas_id"].Type == JTokenType.Array)
                                {
                                    JArray saasIdArray = (JArray)op["saas_id"];
                                    if (saasIdArray.Count > 0)
                                    {
                                        SaasId = saasIdArray[0].ToString();
                                    }
                                }

                                // 处理saas_plan_name
                                string PlanName = "";
                                if (op["saas_plan_name"] != null && op["saas_plan_name"].Type == JTokenType.Array)
                                {
                                    JArray planNameArray = (JArray)op["saas_plan_name"];
                                    if (planNameArray.Count > 0)
                                    {
                                        PlanName = planNameArray[0].ToString();
                                    }
                                }

                                // 处理saas_plan_bandwidth
                                string PlanBandwidth = "";
                                if (op["saas_plan_bandwidth"] != null && op["saas_plan_bandwidth"].Type == JTokenType.Array)
                                {
                                    JArray bandwidthArray = (JArray)op["saas_plan_bandwidth"];
                                    if (bandwidthArray.Count > 0)
                                    {
                                        PlanBandwidth = bandwidthArray[0].ToString();
                                    }
                                }

                                // Scalar fields fall back to empty strings through ?. and ??, so
                                // these properties are never null in a new entry.
                                VpnList.Add(new VPNClass()
                                {
                                            Id = op["id"]?.ToString() ?? "",
                                            Name = op["name"]?.ToString() ?? "",
                                            Info = op["remarks"]?.ToString() ?? "",
                                            Location = op["country"]?.ToString() ?? "",
                                            Expiration_Date = op["expiration_date"]?.ToString() ?? "",
                                            Saas_Id = SaasId,
                                            Of_type = op["type"]?.ToString() ?? "",
                                            Plan_Name = PlanName,
                                            Plan_Bandwidth = PlanBandwidth
                                });
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Success is reported even when the inner catch skipped some nodes.
                    message.State = MsgState.Susuccess;
                    action(message);
                }
                catch (Exception)
                {
                    message.Message = "节点信息数据分析失败(1)";
                    message.State = MsgState.Step;
                    action(message);
                }
            });
        }

        #region 规则

        // default SITE
        public static void GetSiteRule(Action<MsgBase> action)
        {
            //使用Task进行异步操作
            Task.Factory.StartNew(() =>
            {
                // 请求参数
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                    {"uid" , uid },
                    {"phone", phone},  // 发送电话号码
                    {"email", email},
                    {"platform","windows" },
                    {"lang", applang}
                };

                // The request carries uid, phone, email, lang and a fixed platform value, all read
                // from shared static fields.
                string res = RestPOSTOffical(portal_offical + "app/rules/template/site", parameters);

                // Failures in this method report State Error, unlike GetNodeList which reports
                // Step.
                if (res == "" || res == null)
                {
                    message.Message = "SITE规则信息获取失败";
                    message.State = MsgState.Error;
                    action(message);
                    return;
                }

                try
                {
                    JObject jObject;
                    try
                    {
                        jObject = JsonConvert.DeserializeObject<JObject>(res);
                    }
                    catch
                    {
                        message.Message = "节点信息获取失败";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }


                    // Both status and msg must be present; a missing key makes ToString throw on
                    // null and the outer catch reports the analysis failure.
                    string Status = jObject["status"].ToString();
                    string Msg = jObject["msg"].ToString();

                    if (Status == "success")
                {
                    // Only the entry whose id is "0" is applied; if several share that id the last
                    // one wins, and if none does the stored site content keeps its earlier values
                    // while success is still reported.
                    foreach (JObject op in jObject["data"])
                    {
                        if (op["id"].ToString() == "0")
                        {
                            // content is required (a missing key throws), while content_flow falls
                            // back to an empty string.
                            CyleNor.Config.SockConfig.sock_content_site_remote = op["content"].ToString();
                            CyleNor.Config.FlowConfig.flow_content_site_remote = op["content_flow"]?.ToString() ?? "";
                        }
                    }
                    
                        message.State = MsgState.Susuccess;
                        action(message);
                        return;
                    }

                    // Any status other than success forwards the server's msg text with State
                    // Error.
                    message.Message = Msg;
                    message.State = MsgState.Error;
                    action(message);
                }
                catch (Exception)
                {
                    message.Message = "节点信息数据分析失败(1)";
                    message.State = MsgState.Error;
                    action(message);
                }
            });
        }

        // get all rules
        public static void GetRuleList(Action<MsgBase> action)
        {
            //使用Task进行异步操作
            isLoadingRule = true;
            // 增加条件 saas_rule_ony = 1 , 则使用 Saas/{Saas_ID}/rules
            if (saas_rule_only == 1)
            {
                
                // isLoadingRule was set on the caller's thread before this check, so callers see
                // the load as running at once; SaaS mode needs a selected node with a Saas_Id and
                // rejects the call here without any request.
                if (SelectVPN == null || string.IsNullOrEmpty(SelectVPN.Saas_Id))
                {
                    message.Message = "请先选择节点";
                    message.State = MsgState.Error;
                    action(message);
                    isLoadingRule = false;
                    return;
                }

                Task.Factory.StartNew(() =>
                {
                    // SelectVPN is read again inside the task, so whichever node is selected when
                    // the task runs decides which package list is requested.
                    string res = RestGETOffical(portal_offical + "Saas/" + SelectVPN.Saas_Id + "/rules", "");

                    if (res == "" || res == null)
                    {
                        message.Message = "SaaS规则获取失败";
                        message.State = MsgState.Step;
                        action(message);
                        isLoadingRule = false;
                        return;
                    }
                    // isLoadedAllRule is cleared only once a non-empty response arrives; in this
                    // branch it is set true again only when the package id list is empty.
                    isLoadedAllRule = false;

                    try
                    {
                        JObject jObject;
                        try
                        {
                            jObject = JsonConvert.DeserializeObject<JObject>(res);
                        }
                        catch
                        {
                            message.Message = "节点信息获取失败";
                            message.State = MsgState.Step;
                            action(message);
                            isLoadingRule = false;
                            return;
                        }

                        // The message key must exist or ToString throws and the outer catch
                        // reports the analysis failure.
                        string Msg = jObject["message"].ToString();

                        // 返回数据为规则包的ID
                        if (jObject["data"] != null)
                        {
                            // 取出ID列表
                            List<string> ruleIds = new List<string>();
                            
                            // 检查 data 是否为数组类型
                            if (jObject["data"].Type == JTokenType.Array && jObject["data"].HasValues)
                            {
                                // 使用HashSet去重
                                HashSet<string> uniqueIds = new HashSet<string>();
                                
                                // Empty ids are skipped and duplicates collapse in the HashSet, so
                                // totalCount is the number of distinct ids; e.g. data [5,5,7]
                                // yields ids "5" and "7", two tasks and totalCount 2.
                                foreach (JToken idToken in jObject["data"])
                                {
                                    string ruleId = idToken.ToString();
                                    if (!string.IsNullOrEmpty(ruleId))
                                    {
                                        uniqueIds.Add(ruleId);
                                    }
                                }
                                
                                // 转换为List
                                ruleIds = uniqueIds.ToList();


                                // 遍历获取每个规则包的详细信息
                                lock (_saasRulePackageListLock)
                                {
                                    // The list is emptied under the lock before any package task
                                    // is started, so every task counts only packages from this
                                    // load.
                                    SaaSRulePackageList.Clear();
                                }
                                foreach (string ruleId in ruleIds)
                                {
                                    // Each call starts its own task and returns at once; the task
                                    // whose insert brings the list length to totalCount finishes
                                    // the load.
                                    GetSaaSRulePackageInfo(ruleId, ruleIds.Count, action);
                                }

                                // State Next tells the caller the package fetches are under way;
                                // isLoadingRule stays true until a package task clears it.
                                message.State = MsgState.Next;
                                action(message);
                            }
                            else
                            {
                                // 没有实际数据
                                lock (_saasRulePackageListLock)
                                {
                                    SaaSRulePackageList.Clear();
                                }
                                // An empty id array counts as a finished load with zero packages,
                                // so the status text is blanked and both flags are settled here.
                                saas_rule_load_status = "";
                                isLoadedAllRule = true;
                                isLoadingRule = false;
                                message.State = MsgState.Susuccess;
                                action(message);
                            }
                        }
                        else
                        {
                            // A response without data empties the list and forwards the server
                            // message as a Step, leaving isLoadedAllRule false.
                            lock (_saasRulePackageListLock)
                            {
                                SaaSRulePackageList.Clear();
                            }
                            message.Message = Msg;
                            message.State = MsgState.Step;
                            action(message);
                            isLoadingRule = false;
                        }
                    }
                    catch (Exception)
                    {
                        message.Message = "节点信息数据分析失败(1)";
                        message.State = MsgState.Step;
                        action(message);
                        isLoadingRule = false;
                    }
                });
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // 请求参数
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                        {"uid" , uid},
                        {"phone", phone},  // 发送电话号码
                        {"email", email},
                        {"platform","windows" },
                        {"lang", applang}
                };

                // Uses the same identity parameters as the site request, but this endpoint returns
                // the full template list.
                string res = RestPOSTOffical(portal_offical + "app/rules/template", parameters);

                if (res == "" || res == null)
                {
                    message.Message = "节点信息获取失败";
                    message.State = MsgState.Step;
                    action(message);
                    isLoadingRule = false;
                    return;
                }

                try
                {
                    JObject jObject;
                    try
                    {
                        jObject = JsonConvert.DeserializeObject<JObject>(res);
                    }
                    catch
                    {
                        message.Message = "节点信息获取失败";
                        message.State = MsgState.Step;
                        action(message);
                        isLoadingRule = false;
                        return;
                    }


                    string Status = jObject["status"].ToString();
                    string Msg = jObject["msg"].ToString();

                    if (Status == "success")
                    {
                        // RuleList is cleared only on a success status, so transport, parse or
                        // status failures keep the previous list.
                        RuleList.Clear();
                        // 去重处理：使用HashSet存储已添加的规则ID
                        JToken dataToken = jObject["data"];
                        HashSet<string> addedRuleIds = new HashSet<string>();
                        
                        // Entries with no id, or with an id already added, are skipped, so the
                        // first occurrence wins. name, info and content are required: a missing
                        // one throws, ends the loop and the outer catch reports failure with
                        // RuleList partly filled.
                        foreach (JObject op in dataToken)
                        {
                            string ruleId = op["id"]?.ToString();
                            if (!string.IsNullOrEmpty(ruleId) && !addedRuleIds.Contains(ruleId))
                            {
                                addedRuleIds.Add(ruleId);
                                RuleList.Add(new RuleClass()
                                {
                                    Id = ruleId,
                                    Name = op["name"].ToString(),
                                    Info = op["info"].ToString(),
                                    Content = op["content"].ToString(),
                                    ContentFlow = op["content_flow"]?.ToString() ?? ""
                                });
                            }
                        }

                        message.State = MsgState.Susuccess;
                        action(message);
                        isLoadingRule = false;
                        return;
                    }

                    // A non-success status forwards msg with State Error, while transport and
                    // parse failures in this branch use Step.
                    message.Message = Msg;
                    message.State = MsgState.Error;
                    action(message);
                    isLoadingRule = false;
                }
                catch (Exception)
                {
                    message.Message = "节点信息数据分析失败(1)";
                    message.State = MsgState.Step;
                    action(message);
                    isLoadingRule = false;
                }
            });
        }

        /// <summary>
        /// 获取SaaS规则包详细信息
        /// </summary>
        private static void GetSaaSRulePackageInfo(string ruleId , int totalCount, Action<MsgBase> action)
        {
            // One task runs per package id; all of them share SaaSRulePackageList and the status
            // text, and totalCount is the final list size the caller expects.
            Task.Factory.StartNew(() =>
            {
                // Every package task blanks the status text when it starts, so the text shows a
                // count only after some task has added a package.
                saas_rule_load_status = "";
                string res = RestGETOffical(portal_offical + "rules/" + ruleId, "");
                
                // The other package tasks keep running and may still report Susuccess after this
                // Error.
                if (string.IsNullOrEmpty(res))
                {
                    // 有一个规则包取不到，列表就凑不齐：结束加载并告知调用方
                    isLoadingRule = false;
                    message.Message = "SaaS规则获取失败";
                    message.State = MsgState.Error;
                    action(message);
                    return;
                }

                try
                {
                    // A body that is not a JSON object throws into the catch below. In the
                    // initializer, visible and isblack default to 0 when absent, and carriage
                    // returns are removed from cidr and domain text. Rule_Image is the asset base
                    // plus rules/{category}/{name}/{name}.png, e.g. category Video and name Tube
                    // give rules/Video/Tube/Tube.png.
                    JObject ruleData = JsonConvert.DeserializeObject<JObject>(res);
                    
                    // 解析规则包信息
                    var rulePackage = new CyleNor.Config.SaaSRulePackage
                    {
                        Visible = ruleData["visible"]?.Value<int>() ?? 0,
                        Rule_ID = ruleData["id"]?.ToString(),
                        Rule_Name = ruleData["name"]?.ToString(),
                        Category_Name = ruleData["category"]?["name"]?.ToString(),
                        Rule_Dns = ruleData["dns"]?.ToString(),
                        Rule_Black = ruleData["isblack"]?.Value<int>() ?? 0,
                        Rule_Image = portal_offical_asset + "rules/" + ruleData["category"]?["name"]?.ToString() + "/" + ruleData["name"]?.ToString() + "/" + ruleData["name"]?.ToString() + ".png",
                        CIDR_Content = ruleData["cidr"]?.ToString()?.Replace("\r", ""),
                        Domain_Content = ruleData["domain"]?.ToString()?.Replace("\r", ""),
                        ISSelected = true  // 默认选中，后续根据unselectedSaaSRules重置
                    };
                    
                    // 如果是黑名单规则，始终设置为选中
                    if (rulePackage.Rule_Black == 1)
                    {
                        // A package with isblack 1 stays selected regardless of the user's
                        // unselected list.
                        rulePackage.ISSelected = true;
                    }
                    else
                    {
                        // 根据unselectedSaaSRules重置选中状态
                        string unselected = unselectedSaaSRules;
                        if (!string.IsNullOrEmpty(unselected))
                        {
                            // unselectedSaaSRules holds Rule_ID values separated by '|' and
                            // matched exactly; e.g. "3|9" deselects packages 3 and 9 but not 39.
                            var unselectedRules = unselected.Split('|');
                            if (unselectedRules.Contains(rulePackage.Rule_ID))
                            {
                                rulePackage.ISSelected = false;
                            }
                        }
                    }
                    
                    // 添加到列表
                    int selectedCount;
                    int totalCountInList;
                    // The duplicate check, the insert and both counts run under one lock so each
                    // task reads a consistent snapshot; a duplicate id returns from the task with
                    // no callback.
                    lock (_saasRulePackageListLock)
                    {
                    // 检查是否已存在（避免重复添加）
                    if (SaaSRulePackageList.Any(r => r.Rule_ID == rulePackage.Rule_ID))
                    {
                            return;
                        }
                        SaaSRulePackageList.Add(rulePackage);
                        selectedCount = SaaSRulePackageList.Count(r => r.ISSelected);
                        totalCountInList = SaaSRulePackageList.Count;
                    }

                    // Shows selected packages over the expected total with a leading space, e.g.
                    // three packages loaded with one deselected and totalCount 3 give " 2/3".
                    saas_rule_load_status = " " + selectedCount.ToString() + "/" + totalCount.ToString();

                    // Every added package triggers a Susuccess callback, so the caller gets one
                    // per package; only the task that brings the list to totalCount clears
                    // isLoadingRule, e.g. with 3 ids the third insert sees 3 == 3.
                    if (totalCountInList == totalCount)
                    {
                        message.State = MsgState.Susuccess;
                        action(message);
                        isLoadingRule = false;
                    }
                    else
                    {
                        // 其余规则包仍在加载：isLoadingRule 已由 GetRuleList 置为 true，这里不再写，
                        // 以免晚写的 true 盖掉最后一个完成的任务写下的 false
                        message.State = MsgState.Susuccess;
                        action(message);
                    }
                }
                catch (Exception)
                {
                    // A parse or field error ends the whole load, because this package can no
                    // longer be counted toward totalCount.
                    isLoadingRule = false;
                    message.Message = "SaaS规则获取失败";
                    message.State = MsgState.Error;
                    action(message);
                }
            });
        }

        #endregion 规则
        // 获取单个节点信息
        public static void GetNodeinfo(Action<MsgBase> action)
        {
            // SelectVPN must be set before the call; its Id forms the request path and the parsed
            // details are written back into that same object.
            Task.Factory.StartNew(() =>
            {
                var res = RestGETOffical(portal_offical + "app/node/info/" + SelectVPN.Id, "");

                if (res == "" || res == null)
                {
                    message.Message = "获取节点信息失败";
                    message.State = MsgState.Error;
                    action(message);
                    return;
                }

                try
                {
                    JObject jObject = JsonConvert.DeserializeObject<JObject>(res);
                    
                    // 检查是否包含错误状态
                    if (jObject.ContainsKey("error"))
                    {
                        // An error key ends the call and its value becomes the message text passed
                        // to the callback.
                        string errorMsg = jObject["error"]?.ToString() ?? "未知错误";
                        message.Message = errorMsg;
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }
                    
                    // 检查是否包含message字段（表示空结果或错误）
                    if (jObject.ContainsKey("message"))
                    {
                        string msg = jObject["message"].ToString();
                        // A message key alone does not stop the call: only text containing one of
                        // these not-found phrases does; any other text falls through to the data
                        // checks.
                        if (msg.Contains("未找到") || msg.Contains("not found"))
                        {
                            message.Message = "节点不存在或已删除";
                            message.State = MsgState.Error;
                            action(message);
                            return;
                        }
                    }
                    
                    // data must be an object and data.saas a non-empty array; only the first saas
                    // entry is used from here on.
                    JObject dataObject = jObject["data"] as JObject;
                    
                    if (dataObject == null)
                    {
                        message.Message = "节点数据格式错误";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }
                    
                    JArray saasArray = dataObject["saas"] as JArray;
                    
                    if (saasArray == null || saasArray.Count == 0)
                    {
                        message.Message = "该节点没有可用的订单";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }

                    var saasData = saasArray[0] as JObject;
                    // If the first saas element is not an object, saasData is null and this line
                    // throws into the catch at the end, which reports the exception text.
                    JObject proxyConnection = saasData["proxy_connection"] as JObject;
                    
                    if (proxyConnection == null)
                    {
                        message.Message = "节点连接信息缺失";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }

                    // A missing name keeps the name already held, while the other node fields are
                    // overwritten with empty strings when absent.
                    SelectVPN.Name = dataObject["name"]?.ToString() ?? SelectVPN.Name;
                    SelectVPN.Info = dataObject["remarks"]?.ToString() ?? "";
                    SelectVPN.Location = dataObject["country"]?.ToString() ?? "";
                    SelectVPN.Of_type = dataObject["type"]?.ToString() ?? "";
                    SelectVPN.Of_server = dataObject["server"]?.ToString() ?? "";
                    SelectVPN.Of_port = dataObject["port"]?.ToString() ?? "";
                    SelectVPN.Of_username = dataObject["username"]?.ToString() ?? "";
                    SelectVPN.Of_password = dataObject["password"]?.ToString() ?? "";
                    SelectVPN.Of_cipher = dataObject["cipher"]?.ToString() ?? "";
                    
                    // MySQL布尔值：True/False 或 1/0
                    var udpValue = dataObject["udp"];
                    // udp becomes "1" or "0": "True" in any letter case or "1" gives "1"; anything
                    // else, including a missing key, gives "0".
                    SelectVPN.Of_udp = udpValue != null && 
                                      (udpValue.ToString().Equals("True", StringComparison.OrdinalIgnoreCase) || 
                                       udpValue.ToString() == "1") ? "1" : "0";

                    // 节点级代理连接信息
                    string nodePopProtocol = proxyConnection["protocol"]?.ToString() ?? "";
                    // The public port comes from the proxy_connection port key, not from the
                    // node-level port stored in Of_port.
                    string nodePopPublicIp = proxyConnection["public_ip"]?.ToString() ?? "";
                    string nodePopPublicPort = proxyConnection["port"]?.ToString() ?? "";

                    SelectVPN.Of_pop_public_protocol = nodePopProtocol;
                    SelectVPN.Of_pop_public_ip = nodePopPublicIp;
                    SelectVPN.Of_pop_public_port = nodePopPublicPort;

                    // 根据协议类型处理认证信息
                    switch (nodePopProtocol.ToLower())
                    {
                        // The protocol is lower-cased first, so "Trojan" and "SOCKS5" also match.
                        // Trojan clears the username, while socks5 and the default branch behave
                        // the same, copying both username and password.
                        case "trojan":
                            // Trojan协议：直接使用密码
                            SelectVPN.Of_pop_public_password = proxyConnection["password"]?.ToString() ?? "";
                            SelectVPN.Of_pop_public_username = ""; // Trojan不需要用户名
                            break;
                        case "socks5":
                            // 若用户名和密码都为空，则为无连接通道
                            SelectVPN.Of_pop_public_username = proxyConnection["username"]?.ToString() ?? "";
                            SelectVPN.Of_pop_public_password = proxyConnection["password"]?.ToString() ?? "";
                            break;
                        default:
                            // 其他协议：使用用户名密码
                            SelectVPN.Of_pop_public_password = proxyConnection["password"]?.ToString() ?? "";
                            SelectVPN.Of_pop_public_username = proxyConnection["username"]?.ToString() ?? "";
                            break;
                    }

                    // SaaS相关
                    SelectVPN.Saas_Id = saasData["id"]?.ToString() ?? "";
                    // The app_match token goes to SaaSRuleParser.ParseAppMatch and the result is
                    // stored as its string form.
                    SelectVPN.Saas_App_Match = CyleNor.Config.SaaSRuleParser.ParseAppMatch(saasData["app_match"]).ToString();
                    
                    // IfChain
                    var ifchainValue = saasData["ifchain"];
                    // ifchain follows the same True-or-1 rule as udp but is stored as a bool.
                    SelectVPN.Of_IfChain = ifchainValue != null && 
                                          (ifchainValue.ToString().Equals("True", StringComparison.OrdinalIgnoreCase) || 
                                           ifchainValue.ToString() == "1");
                    
                    // 标记获取成功
                    if (string.IsNullOrEmpty(SelectVPN.Of_pop_public_ip))
                    {
                        // A missing public IP fails the call even though SelectVPN already holds
                        // the new values written above.
                        message.Message = "节点连接IP缺失";
                        message.State = MsgState.Error;
                        action(message);
                        return;
                    }
                    
                    message.State = MsgState.Susuccess;
                    action(message);
                }
                catch (Exception ex)
                {
                    // The exception text is appended so the caller sees which step of parsing
                    // failed.
                    message.Message = "解析节点信息失败: " + ex.Message;
                    message.State = MsgState.Error;
                    action(message);
                }
            });
        }

        /// <summary>
        /// 调用mihomo的REST API将指定配置文件应用到运行中的实例
        /// 解决配置缓存问题，确保mihomo重新加载配置
        /// </summary>
        /// <param name="action">结果回调</param>
        public static async void PostCoreYaml(System.Action<MsgBase> action)
        {
            // 基础地址
            string url = "http://127.0.0.1:9090/configs?force=true";
            
            // Sent as a Bearer token, so it must equal the secret in the core's configuration
            // template; a mismatch makes the reload return a non-success status.
            string secret = "CLASH_SECRET_PLACEHOLDER"; // 与 YAML 模板中的 secret 一致

            // 路径和请求体
            string archFolder = is64BitOS ? "amd64" : "i386";
            // The config folder depends on OS bitness: is64BitOS picks amd64, otherwise i386,
            // under the sock folder of the application base directory.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sock", archFolder, "config", "config.yaml");
            
            // 检查文件是否存在
            if (!System.IO.File.Exists(path))
            {
                // A missing file is reported right away and no request is sent.
                action(new MsgBase
                {
                    State = MsgState.Error,
                    Message = "配置文件不存在：" + path
                });
                return;
            }
          // 请求体
            string jsonBody = "{\"path\": \"" + path.Replace("\\", "\\\\") + "\"}";

            // The body is built by hand with backslashes doubled so the path is valid JSON, e.g.
            // C:\app\sock is written as C:\\app\\sock. Since the method is async void the caller
            // cannot await it, and the callback is the only completion signal.
            try
            {
                // A new client per call with a 10-second timeout; a timeout or refused connection
                // surfaces as an exception and is reported by the catch below.
                using (HttpClient client = new HttpClient())
                {
                    // 设置超时时间
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + secret);

                    HttpContent content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    // 发送 PUT 请求
                    var response = await client.PutAsync(url, content);
                    
                    // 读取响应
                    string responseContent = await response.Content.ReadAsStringAsync();
                    
                    // A non-success status puts both the status code and the response body into
                    // the error text.
                    if (response.IsSuccessStatusCode)
                    {
                        action(new MsgBase
                        {
                            State = MsgState.Susuccess,
                            Message = "mihomo配置已成功重载"
                        });
                    }
                    else
                    {
                        action(new MsgBase
                        {
                            State = MsgState.Error,
                            Message = $"mihomo配置重载失败：{response.StatusCode}，响应：{responseContent}"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                action(new MsgBase
                {
                    State = MsgState.Error,
                    Message = "异常：" + ex.Message
                });
            }
        }
    }
}
