/*
 * Stops the proxy core, probes reachability, changes DNS and routes, sends REST calls, loads INI
 * settings, encrypts the stored token, reads adapter traffic counters, and keeps an in-memory log
 * with batched log upload, all as static members of the shared Service class. Most methods read
 * and write static fields declared elsewhere in the partial class, such as UseSingBox,
 * SocksProcessRun, user_token, the traffic counters and the pending-log lists, so the state a
 * method leaves behind is what the rest of the class and the UI read next. ReadConfig fills
 * user_token and the saved DNS fields that the REST helpers and checkDNS later read. Log upload is
 * gated by EnableLogUpload and DisableLogUpload. UploadPendingLogs takes entries out of
 * PendingLogs under LogUploadLock before sending them from a background task.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.Sockets;
using System.Management;
using RestSharp;
using System.Security.Cryptography;
using System.Linq;

namespace CyleNor
{
    public static partial class Service
    {
        //停止SOCKs的代理服务
        public static void StopSockConnection()
        {
            // With the in-process core there is no external process to signal, so the core is
            // stopped, the system proxy is undone only if this session turned it on, and the
            // shared state is reset before returning without touching SockProcess.
            if (UseSingBox)
            {
                SingBoxCore.Stop();
                // _flowSystemProxyOn is cleared right after disabling, so a second stop call does
                // not disable the system proxy again.
                if (_flowSystemProxyOn)
                {
                    DisableSystemProxy();
                    _flowSystemProxyOn = false;
                }
                SocksProcessRun = false;
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                StopDebugRealTimeMonitoring();
                ClearPendingLogs();
                // The check timer is only stopped once it has been initialised, and
                // timerCheckCount returns to zero so the next connection starts counting fresh;
                // any exception from Stop is swallowed so the status reset above still holds.
                try { if (if_timer_check_init) { timerCheckCount = 0; timer_check.Stop(); } } catch { }
                return;
            }
            // With no tracked external process, or one not marked running, there is nothing to
            // signal, so only the UI-facing status, monitoring, pending logs and timer are reset.
            if (!SocksProcessRun || SockProcess == null)
            {
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                StopDebugRealTimeMonitoring();
                ClearPendingLogs();
                try { if (if_timer_check_init) { timerCheckCount = 0; timer_check.Stop(); } } catch { }
                return;
            }

            try
            {
                // 检查进程是否已退出
                if (SockProcess.HasExited)
                {
                    // The process already ended on its own, so the flags are cleared and no
                    // console event is sent.
                    SocksProcessRun = false;
                    OV_Status = GetLocalizedString("Main_Status_UnConnected");
                    ifConnect = false;
                    StopDebugRealTimeMonitoring();
                    ClearPendingLogs();
                    try { if (if_timer_check_init) { timerCheckCount = 0; timer_check.Stop(); } } catch { }
                    return;
                }

                // 尝试触发 Ctrl+C
                AttachConsole(SockProcess.Id);
                // After attaching to the child's console, a null handler with true makes this
                // process ignore Ctrl+C, and the event for process group 0 goes to every process
                // sharing that console, so the child is interrupted while this process is not
                // ended by its own signal.
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                GenerateConsoleCtrlEvent(0, 0);
                // The short pause lets the event be dispatched before detaching; ignoring Ctrl+C
                // is switched off again afterwards so this process handles it normally once more.
                Thread.Sleep(10);
                FreeConsole();
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException: 进程未启动或已退出
                SocksProcessRun = false;
            }
            catch (Exception)
            {
                // 其他异常 - 静默处理
                SocksProcessRun = false;
            }
            finally
            {
                // The status reset runs whether the signal was sent or an exception was thrown;
                // SocksProcessRun is only cleared in the catch blocks, so after a successful
                // signal it keeps its current value.
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                StopDebugRealTimeMonitoring();
                ClearPendingLogs();
                try { if (if_timer_check_init) { timerCheckCount = 0; timer_check.Stop(); } } catch { }
            }
        }

        //停止SOCKs的代理服务(任务管理器)
        public static void StopSockConnectionTask()
        {
            // With the in-process core this mirrors the core branch of StopSockConnection but
            // leaves the status text, monitoring, pending logs and timer as they are.
            if (UseSingBox)
            {
                SingBoxCore.Stop();
                if (_flowSystemProxyOn)
                {
                    DisableSystemProxy();
                    _flowSystemProxyOn = false;
                }
                SocksProcessRun = false;
                return;
            }
            try
            {
                // Ends every process with that image name, not only SockProcess, by feeding
                // taskkill to a hidden cmd.exe through standard input.
                string strCmd = "taskkill /f /im " + "sock.exe";
                Process p = new Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.StandardInput.WriteLine(strCmd);
                // Writing exit closes the shell once taskkill finishes; standard output is read to
                // the end before WaitForExit so a full redirected pipe cannot hold the shell open.
                p.StandardInput.WriteLine("exit");
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
                // 停止进程后清空待上报日志
                ClearPendingLogs();
            }
            catch (Exception)
            {
            }
        }

        //判断该IP地址的格式是否正确
        #region ========== IPv4 判断并返回 ==========

        /// <summary>
        /// 判断是否是正确的IPv4地址
        /// 如果正确，返回TRUE;反之返回FALSE
        /// </summary>
        /// <param name="strLocalIP"></param>
        /// <returns></returns>
        public static bool IsRightIPv4(string strLocalIP)
        {
            // Starts as valid and is cleared by any failing check; a null argument is not handled
            // and throws from IsMatch.
            bool blnCheck = true;
            // The pattern only admits four runs of one to three digits with single-character
            // separators; the split below then checks that all three separators are dots.
            Regex rv4 = new Regex(@"^[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}$");

            if (rv4.IsMatch(strLocalIP))
            {
                string[] str_temp = strLocalIP.Split('.');
                int i = str_temp.Length - 1;

                if (i == 3)
                {
                    for (int j = 0; j < str_temp.Length; j++)
                    {
                        if (Convert.ToInt32(str_temp[j]) > 255)
                        {
                            blnCheck = false;
                        }
                    }
                }
                else
                {
                    blnCheck = false;
                }
            }
            else
            {
                blnCheck = false;
            }

            return blnCheck;
        }

        #endregion

        /// <summary>
        /// TCP端口连通性测试（异步）
        /// </summary>
        /// <param name="ipAddress">IP地址或域名</param>
        /// <param name="port">端口号</param>
        /// <param name="timeout">超时时间（毫秒），默认5000ms</param>
        /// <returns>是否连通及连接时间（毫秒）；超时或失败时为 (false, 0)</returns>
        public static Task<Tuple<bool, long>> PingAsync(string ipAddress, int port, int timeout = 5000)
        {
            // The blocking connect runs on a thread-pool task; the stopwatch covers resolving a
            // host name and the TCP handshake, and nothing is sent over the connection.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();

                    using (var client = new TcpClient())
                    {
                        var result = client.BeginConnect(ipAddress, port, null, null);
                        // WaitOne returns false when the timeout passes first; leaving the using
                        // block disposes the client, abandoning the pending connect, and (false,
                        // 0) is returned.
                        var success = result.AsyncWaitHandle.WaitOne(timeout);

                        if (!success)
                        {
                            return new Tuple<bool, long>(false, 0);
                        }

                        // EndConnect rethrows a refused or failed connection, which the catch
                        // turns into (false, 0); a port that completes the handshake in 12 ms
                        // returns (true, 12).
                        client.EndConnect(result);
                        stopwatch.Stop();
                        return new Tuple<bool, long>(true, stopwatch.ElapsedMilliseconds);
                    }
                }
                catch
                {
                    return new Tuple<bool, long>(false, 0);
                }
            });
        }

        //检测是否连通IP
        public static string Ping(string ip)
        {
            // Makes up to three ICMP echo attempts of 350 ms each and returns the first successful
            // round-trip time in milliseconds as text; "999" is returned after three failures and
            // also when Send throws, for example on a host name that cannot be resolved.
            try
            {
                using Ping pingSender = new Ping();
                PingReply reply = pingSender.Send(ip, 350);

                if (reply.Status == IPStatus.Success)
                    return reply.RoundtripTime.ToString();
                else
                {
                    using Ping p2 = new Ping();
                    // Each retry uses a fresh Ping instance with the same 350 ms timeout, so an
                    // unreachable host costs roughly a second in total.
                    PingReply reply2 = p2.Send(ip, 350);
                    if (reply2.Status == IPStatus.Success)
                    {
                        return reply2.RoundtripTime.ToString();
                    }
                    else //第二次
                    {
                        using Ping p3 = new Ping();
                        PingReply reply3 = p3.Send(ip, 350);
                        if (reply3.Status == IPStatus.Success)
                        {
                            return reply3.RoundtripTime.ToString();
                        }
                        else
                        {
                            return "999";
                        }
                    }
                }
            }
            catch
            {
                return "999";
            }

        }

        //设置DNS
        public static void SetDnsServer(string networkAdapterId, string[] dnsServers)
        {
            // Backslashes and single quotes are escaped so the adapter ID fits inside the quoted
            // WQL string literal; a null ID is treated as an empty one.
            string safeAdapterId = (networkAdapterId ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using ManagementObjectSearcher objMOS = new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='{safeAdapterId}'");
            using ManagementObjectCollection objMOC = objMOS.Get();
            // Every configuration whose SettingID matches receives the same server list; when
            // nothing matches, the loop does not run and no error is raised.
            foreach (ManagementObject objMO in objMOC)
            {
                ManagementBaseObject objdns = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                objdns["DNSServerSearchOrder"] = dnsServers;
                // The result of InvokeMethod is discarded, so callers get no indication whether
                // the adapter accepted the list.
                objMO.InvokeMethod("SetDNSServerSearchOrder", objdns, null);
            }
        }

        /// <summary>
        /// dns设置check防止不修改导致无网络
        /// </summary>
        public static void checkDNS()
        {
            // Only when the saved flag is exactly "1" is the earlier DNS restored, using the fdns,
            // dnsp and dnso values that ReadConfig loaded and the adapter in localAdapterGUID.
            if (forceDNS == "1")
            {
                // A saved primary equal to the local gateway with no secondary is handled by
                // switching the adapter back to automatic DNS rather than writing the gateway as a
                // static server.
                if (originDNS1 == localGateway && originDNS2 == "")
                {
                    SetDnsServerAutomatic(localAdapterGUID);
                }
                else
                {
                    // 只存了首选 DNS 时不传空串（WMI 拒绝空地址）
                    string[] lcDNS = originDNS2 == "" ? new[] { originDNS1 } : new[] { originDNS1, originDNS2 };
                    // A saved primary A with an empty secondary gives the list { A }; with both
                    // saved it is { A, B } in that order.
                    SetDnsServer(localAdapterGUID, lcDNS);
                }
            }
        }

        //设置DNS
        public static void SetDnsServerAutomatic(string networkAdapterId) //设置为自动获取
        {
            // Same escaping and lookup as SetDnsServer, so the same adapter ID selects the same
            // configurations.
            string safeAdapterId = (networkAdapterId ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using ManagementObjectSearcher objMOS = new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='{safeAdapterId}'");
            using ManagementObjectCollection objMOC = objMOS.Get();
            foreach (ManagementObject objMO in objMOC)
            {
                ManagementBaseObject objdns = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                // A null search order removes the static DNS servers; EnableDHCP is then called on
                // the same configuration so the adapter also takes its address settings from DHCP.
                objdns["DNSServerSearchOrder"] = null;
                objMO.InvokeMethod("SetDNSServerSearchOrder", objdns, null);

                ManagementBaseObject objdhcp = objMO.GetMethodParameters("EnableDHCP");
                objMO.InvokeMethod("EnableDHCP", objdhcp, null);
            }
        }

        public static string GetIPStatus(string ipAddress, string subnetMask)
        {
            try
            {
                // Parse throws on malformed text, and the outer catch then returns an empty
                // string.
                byte[] ipadd = IPAddress.Parse(ipAddress).GetAddressBytes();
                byte[] netmask = IPAddress.Parse(subnetMask).GetAddressBytes();
                byte[] netadd = new byte[ipadd.Length];

                // The loop is sized by the address bytes, so an IPv6 address paired with a
                // four-byte IPv4 mask indexes past the mask, throws, and also ends in an empty
                // string.
                for (int i = 0; i <= ipadd.Length - 1; i++)
                {
                    netadd[i] = (byte)(ipadd[i] & netmask[i]);
                }

                IPAddress networkAddress = new IPAddress(netadd);

                string returnStr = networkAddress.ToString();

                try
                {
                    // If the conversion throws, for example on IPv6 network text that has no dots
                    // to split, the plain network address is returned instead of the next address.
                    returnStr = LongToip(ipToLong(networkAddress.ToString()));
                }
                catch
                {
                    returnStr = networkAddress.ToString();
                }
                return returnStr;
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Rebuilds dotted form from the decimal text of a 32-bit value by taking its bytes from
        /// most to least significant; 3232235777 becomes 192.168.1.1.
        /// </summary>
        private static string LongToip(string ip)
        {
            long num = long.Parse(ip);
            StringBuilder sb = new StringBuilder();
            sb.Append((num >> 24) & 0xFF).Append(".");
            sb.Append((num >> 16) & 0xFF).Append(".");
            sb.Append((num >> 8) & 0xFF).Append(".");
            sb.Append(num & 0xFF);
            return sb.ToString();
        }

        private static string ipToLong(string ip)
        {
            long ipNum = 0L;
            string[] ipStr = ip.Split('.');
            ipNum = (long.Parse(ipStr[0]) << 24) |
                    (long.Parse(ipStr[1]) << 16) |
                    (long.Parse(ipStr[2]) << 8) |
                    (long.Parse(ipStr[3]) + 1L);
            return ipNum.ToString();
        }

        /// <summary>
        /// 删除本地中不应该存在的路由
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="mask"></param>
        private static void LocalRouteDel(string ip, string mask)
        {
            // Routes for the loopback address are never deleted.
            if (ip == "127.0.0.1")
            {
                return;
            }
            try
            {
                // Both values must pass IsRightIPv4 before they are placed on the shell command
                // line, so only four dot-separated numbers reach route delete; a null value throws
                // there and is swallowed by the catch.
                if (!IsRightIPv4(ip) || !IsRightIPv4(mask))
                {
                    return;
                }
                string strCmd = "route delete " + ip + " mask " + mask;
                Process p = new Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.StandardInput.WriteLine(strCmd);
                p.StandardInput.WriteLine("exit");
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
            }
            catch { }
        }
        /// <summary>
        /// Appends parmas to url exactly as given, so the caller supplies any '?' and encoding; a
        /// null parmas concatenates as nothing and behaves like an empty one.
        /// </summary>
        public static string RestGET(string url, string parmas)
        {
            // 启用 TLS 1.0/1.1/1.2
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this also applies to
                // every later request made anywhere in the process; if setting it fails, the
                // request still goes out.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                if (parmas != "")
                {
                    url = url + parmas;
                }
                // A new client is built for each call; a null Proxy sends the request directly
                // even while a system proxy is active, and the timeout is 5 seconds.
                var client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                var request = new RestRequest(Method.GET);

                // When a token has been loaded, it is sent as is in a TOKEN header.
                if (user_token != "")
                {
                    request.AddHeader("TOKEN", user_token);
                }
                // RestSharp reports transport failures on the response rather than throwing, and
                // the HTTP status is not checked, so an error page, a timeout and an empty body
                // all come back to the caller only as Content.
                IRestResponse response = client.Execute(request);
                return response.Content;
            }
            catch (Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Same request shape as RestGET except that the token is sent in an Authorization header
        /// as a bearer credential.
        /// </summary>
        public static string RestGETOffical(string url, string parmas)
        {
            // 启用 TLS 1.0/1.1/1.2
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                if (parmas != "")
                {
                    url = url + parmas;
                }
                var client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                var request = new RestRequest(Method.GET);

                if (user_token != "")
                {
                    // A token that already starts with "Bearer " in any letter case is sent
                    // unchanged; otherwise leading whitespace is trimmed and the prefix is added,
                    // so " abc" becomes "Bearer abc".
                    string authValue = user_token;
                    // Ensure "Bearer " prefix (case-insensitive check)
                    if (!user_token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Remove leading whitespace and add "Bearer " prefix
                        authValue = "Bearer " + user_token.TrimStart();
                    }
                    request.AddHeader("Authorization", authValue);
                }
                IRestResponse response = client.Execute(request);
                return response.Content;
            }
            catch (Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Posts ParameterDic as form fields, with the bearer header built as in RestGETOffical; a
        /// null or empty dictionary sends a request with no fields.
        /// </summary>
        public static string RestPOSTOffical(string url, Dictionary<string, string> ParameterDic)
        {
            // 启用 TLS 1.0/1.1/1.2
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
            }
            try
            {
                var client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                var request = new RestRequest(Method.POST);
                // With the form content type set, each AddParameter pair on a POST goes into the
                // request body as a form field.
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                if (user_token != "")
                {
                    // 与 RestGETOffical 相同：补上 "Bearer " 前缀
                    request.AddHeader("Authorization", user_token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? user_token : "Bearer " + user_token.TrimStart());
                }
                if (null != ParameterDic && ParameterDic.Count > 0)
                {
                    foreach (var item in ParameterDic)
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                }

                IRestResponse response = client.Execute(request);
                return response.Content;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Form POST with the TOKEN header as in RestGET; ParameterDic is not checked for null, so
        /// a null dictionary throws inside the try and the method returns an empty string.
        /// </summary>
        public static string RestPOST(string url, Dictionary<string, string> ParameterDic)
        {
            // 启用 TLS 1.0/1.1/1.2
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
            }
            try
            {
                var client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                if (user_token != "")
                {
                    request.AddHeader("TOKEN", user_token);
                }
                if (ParameterDic.Count > 0)
                {
                    foreach (var item in ParameterDic)
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                }

                IRestResponse response = client.Execute(request);
                return response.Content;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads one key from the INI file at strFilePath into a 2048-character buffer through
        /// GetPrivateProfileString; a missing key or file yields the empty default, and longer
        /// values are cut to fit, so this method returns text rather than throwing.
        /// </summary>
        public static string ContentValue(string Section, string key)
        {
            try
            {
                StringBuilder temp = new StringBuilder(2048);
                GetPrivateProfileString(Section, key, "", temp, 2048, strFilePath);
                return temp.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// When the file at strFilePath is absent, nothing is read and every field keeps its
        /// current value.
        /// </summary>
        public static void ReadConfig()
        {
            try
            {
                if (File.Exists(strFilePath))
                {
                    // The section name is the file name without its extension, so a file named
                    // settings.ini is read from its [settings] section.
                    strSec = Path.GetFileNameWithoutExtension(strFilePath);
                    // 门户地址
                    string portal = ContentValue(strSec, "portal").Trim();
                    if (portal != "")
                    {
                        // The portal address is normalised to end in exactly one slash, so the
                        // assets path and later URL joins can append segments directly.
                        portal_offical = portal.EndsWith("/") ? portal : portal + "/";
                        portal_offical_asset = portal_offical + "assets/";
                    }
                    try
                    {
                        // The stored token is the Base64 text produced by Encrypt; Decrypt returns
                        // null for input that is not Base64, calling ToString on that null throws,
                        // and the catch then leaves the token empty.
                        user_token = Decrypt(ContentValue(strSec, "token")).ToString();
                    }
                    catch
                    {
                        user_token = "";
                    }

                    try
                    {

                        // Only the exact value "1" switches the proxy and close-on-exit flags on;
                        // a missing key reads as empty and leaves them off.
                        if (ContentValue(strSec, "proxy") == "1")
                        {
                            EnableProxy = true;
                        }
                        else
                        {
                            EnableProxy = false;
                        }
                    }
                    catch
                    {
                        EnableProxy = false;
                    }
                    if (ContentValue(strSec, "exit") == "1")
                    {
                        CloseOnExit = true;
                    }
                    else
                    {
                        CloseOnExit = false;
                    }
                    try
                    {
                        ProxyPort = ContentValue(strSec, "proxyport");
                    }
                    catch
                    {
                        ProxyPort = "8019";
                    }
                    // Because ContentValue returns an empty string rather than throwing, a missing
                    // proxyport key reaches this check and becomes "8019".
                    if (ProxyPort == "")
                    {
                        ProxyPort = "8019";
                    }
                    try
                    {
                        username = ContentValue(strSec, "username");
                    }
                    catch
                    {
                        username = "";
                    }

                    try
					{
                        // The fdns, dnsp and dnso values are kept as raw strings for checkDNS, and
                        // an empty dnso marks that only a primary server was saved.
                        forceDNS = ContentValue(strSec, "fdns");
                    }
                    catch
                    {
                        forceDNS = "";
                    }

                    try
                    {
                        originDNS1 = ContentValue(strSec, "dnsp");
                    }
                    catch
                    {
                        originDNS1 = "";
                    }

                    try
                    {
                        originDNS2 = ContentValue(strSec, "dnso");
                    }
                    catch
                    {
                        originDNS2 = "";
                    }

                    try
                    {
                        lc_select_server_id = ContentValue(strSec, "server");
                    }
                    catch
                    {
                        lc_select_server_id = "";
                    }

                    try
                    {
                        lc_select_rule_id = ContentValue(strSec, "rule_id");
                    }
                    catch
                    {
                        lc_select_rule_id = "";
                    }

                    try
                    { 
                        applang = ContentValue(strSec, "lang");
                    }
                    catch
                    {
                        applang = "";
                    }

                    try
                    {
                        // These switches default to on: only an explicit "0" turns them off, so a
                        // missing smart, rmd or smartbypass key leaves the feature enabled.
                        if (ContentValue(strSec, "smart") == "0")
                        {
                            SmartAccl = false;
                        }
                        else
                        {
                            SmartAccl = true;
                        }
                    }
                    catch
                    {
                        SmartAccl = true;
                    }

                    try
                    {
                        if (ContentValue(strSec, "rmd") == "0")
                        {
                            RemoteDNS = false;
                        }
                        else
                        {
                            RemoteDNS = true;
                        }
                    }
                    catch
                    {
                        RemoteDNS = true;
                    }

                    // 读取智能加速绕过大陆开关
                    try
                    {
                        if (ContentValue(strSec, "smartbypass") == "0")
                        {
                            GEOIP_CN_DIRECT = false;
                        }
                        else
                        {
                            GEOIP_CN_DIRECT = true;
                        }
                    }
                    catch
                    {
                        GEOIP_CN_DIRECT = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex digits, two per byte, so "abc"
        /// gives 900150983cd24fb0d6963f7d28e17f72; a null input throws inside the try, and a fixed
        /// 32-character string is returned in place of a hash.
        /// </summary>
        public static string GetMd5Hash(string str)
        {
            try
            {
                using (MD5 md5Hash = MD5.Create())
                {
                    byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(str));
                    StringBuilder sBuilder = new StringBuilder();

                    for (int i = 0; i < data.Length; i++)
                    {
                        sBuilder.Append(data[i].ToString("x2"));
                    }
                    return sBuilder.ToString();
                }
            }
            catch(Exception)
            {
               return "00000aaaaa11111bbbbb22222ccccc33"; 
            }

        }

        /// <summary>
        /// Encrypts with DES in the provider's default mode and padding, using the same ASCII bytes
        /// for key and IV, and returns Base64; Decrypt only reverses it with the identical key
        /// string, which must be exactly eight ASCII bytes for DES to accept it.
        /// </summary>
        public static string Encrypt(string PlainText)
        {
            string privatekey = "CHANGEME";
            byte[] myKey = Encoding.ASCII.GetBytes(privatekey);
            byte[] myIV = Encoding.ASCII.GetBytes(privatekey);
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(myKey, myIV), CryptoStreamMode.Write);
            StreamWriter sw = new StreamWriter(cs);
            sw.Write(PlainText);
            sw.Flush();
            // FlushFinalBlock writes the padded last block after the writer has pushed all text
            // into the crypto stream; the Base64 covers only ms.Length bytes because GetBuffer can
            // return a larger array than the data written.
            cs.FlushFinalBlock();
            sw.Flush();
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }

        /// <summary>
        /// Returns null for null or non-Base64 input, an empty string when decryption fails, for
        /// example on bad padding from a different key, and otherwise the decrypted text read back
        /// as UTF-8.
        /// </summary>
        public static string Decrypt(string CypherText)
        {
            try
            {
                string privatekey = "CHANGEME";
                byte[] myKey = Encoding.ASCII.GetBytes(privatekey);
                byte[] myIV = Encoding.ASCII.GetBytes(privatekey);
                byte[] PlainText;
                try
                {
                    PlainText = Convert.FromBase64String(CypherText);
                }
                catch
                {
                    return null;
                }
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                MemoryStream ms = new MemoryStream(PlainText);
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(myKey, myIV), CryptoStreamMode.Read);
                StreamReader sr = new StreamReader(cs);
                return sr.ReadToEnd();
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Updates the shared traffic fields from the IPv4 counters of the virtual adapter for the
        /// current mode and is meant to be called repeatedly; each delta is the byte change since
        /// the previous call, so the speed getters give bytes per second only when this runs once a
        /// second.
        /// </summary>
        public static void GetGlobalNetwrokFlow()
        {
            // Mode "5" matches adapters by name or description, mode "1" by exact description, and
            // any other mode leaves every counter untouched.
            if (Mode == "5")
            {
                // Tun 模式：统计 WanFlow / FlowEngine / Meta Tunnel 虚拟网卡的流量
                try
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        string desc = n.Description ?? "";
                        string name = n.Name ?? "";

                        bool isFlowAdapter =
                            name == "WanFlow" ||
                            desc.Contains("FlowEngine") ||
                            desc.Contains("Meta Tunnel");

                        if (isFlowAdapter)
                        {
                            IPv4InterfaceStatistics adapterStatistics = n.GetIPv4Statistics();
                            long currentUp = adapterStatistics.BytesSent;
                            long currentDown = adapterStatistics.BytesReceived;

                            // Here traffic_up and traffic_down hold the adapter's raw cumulative
                            // counters, and each delta is measured against the previous reading,
                            // so going from 10,000 to 12,500 bytes gives 2,500; a drop, such as
                            // after the adapter is recreated, is clamped to zero, and when several
                            // adapters match, the last one scanned sets the stored values.
                            traffic_up_delta = currentUp - last_traffic_up;
                            traffic_down_delta = currentDown - last_traffic_down;

                            if (traffic_up_delta < 0) traffic_up_delta = 0;
                            if (traffic_down_delta < 0) traffic_down_delta = 0;

                            traffic_up = currentUp;
                            traffic_down = currentDown;
                            last_traffic_up = currentUp;
                            last_traffic_down = currentDown;
                        }
                    }
                }
                catch { }
            }
            else if (Mode == "1")
            {
                try
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Mode "1" reports totals relative to a baseline captured the first time
                        // the adapter is seen, so traffic_up and traffic_down count bytes since
                        // that baseline rather than since the adapter came up.
                        if (n.Description.ToString() == "TAP-Windows Adapter V9")
                        {
                            IPv4InterfaceStatistics adapterStatistics = n.GetIPv4Statistics();
                            long _up = adapterStatistics.BytesSent;
                            long _down = adapterStatistics.BytesReceived;

                            // A zero baseline means none has been captured yet, so the current
                            // counter becomes the baseline and the total is not updated this call;
                            // a counter below the baseline re-baselines the same way; baseline
                            // 5,000 and reading 8,000 give traffic_down 3,000.
                            if (default_traffic_down == 0)
                            {
                                default_traffic_down = _down;
                                last_traffic_down = 0;
                            }
                            else if (_down < default_traffic_down)
                            {
                                default_traffic_down = _down;
                                last_traffic_down = 0;
                            }
                            else
                            {
                                traffic_down = _down - default_traffic_down;
                            }

                            if (default_traffic_up == 0)
                            {
                                default_traffic_up = _up;
                                last_traffic_up = 0;
                            }
                            else if (_up < default_traffic_up)
                            {
                                default_traffic_up = _up;
                                last_traffic_up = 0;
                            }
                            else
                            {
                                traffic_up = _up - default_traffic_up;
                            }

                            // Speed is the growth of the relative totals since the previous call,
                            // clamped at zero; totals rising from 3,000 to 4,200 give a delta of
                            // 1,200.
                            traffic_up_delta = traffic_up - last_traffic_up;
                            traffic_down_delta = traffic_down - last_traffic_down;

                            if (traffic_up_delta < 0)
                            {
                                traffic_up_delta = 0;
                            }
                            if (traffic_down_delta < 0)
                            {
                                traffic_down_delta = 0;
                            }

                            last_traffic_up = traffic_up;
                            last_traffic_down = traffic_down;
                        }
                    }
                }
                catch { }
            }
        }
        
        /// <summary>
        /// 获取本次会话累计上传的总字节数
        /// </summary>
        public static long GetTotalUploadBytes()
        {
            // Set by GetGlobalNetwrokFlow: in mode "1" this counts bytes since the baseline, while
            // in mode "5" it is the adapter's raw cumulative counter.
            return traffic_up;
        }

        /// <summary>
        /// 获取本次会话累计下载的总字节数
        /// </summary>
        public static long GetTotalDownloadBytes()
        {
            return traffic_down;
        }

        /// <summary>
        /// 获取总区间的上传速度（B/s）
        /// </summary>
        public static double GetTotalUploadSpeed()
        {
            // This is the per-call delta from GetGlobalNetwrokFlow, not a time-averaged rate.
            return traffic_up_delta;
        }

        /// <summary>
        /// 获取总区间的下载速度（B/s）
        /// </summary>
        public static double GetTotalDownloadSpeed()
        {
            return traffic_down_delta;
        }

        #region 日志功能

        // 接收新增日志、全量日志的事件（供UI绑定）
        public static event EventHandler<LogUpdatedEventArgs> LogUpdated;

        // 触发事件的内部方法
        private static void OnLogUpdated(string newLogLine, string allLogs)
        {
            // Handlers run synchronously on the calling thread, and when called from AddManualLog
            // that happens while LogLock is held, so a handler must not block on a thread that
            // needs that lock.
            LogUpdated?.Invoke(null, new LogUpdatedEventArgs(newLogLine, allLogs));
        }

        /// <summary>
        /// 手动添加日志信息到累积日志中
        /// </summary>
        /// <param name="logLevel">日志级别</param>
        /// <param name="logMessage">日志消息内容</param>
        public static void AddManualLog(string logLevel, string logMessage)
        {
            // Any failure, including an exception thrown by an event handler, is swallowed so a
            // logging problem never reaches the caller.
            try
            {
                // 构造日志行
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The timestamp is local time to the second, and the level text is inserted
                // exactly as passed.
                string logLine = $"[{timestamp}] [{logLevel}] {logMessage}";
                
                // 加锁保证线程安全（复用已有的LogLock）
                lock (LogLock)
                {
                    // 添加到累积日志
                    AccumulatedDebugLogs.AppendLine(logLine);
                    
                    // 获取完整日志
                    string allLogs = AccumulatedDebugLogs.ToString();
                    
                    // 触发事件
                    OnLogUpdated(logLine, allLogs);
                }
            }
            catch (Exception)
            {
                // 静默处理异常，避免日志记录失败影响主流程
            }
        }

        #endregion

        #region 日志上报功能

        // 日志统计更新事件
        public static event EventHandler LogStatisticsUpdated;

        public static bool LogStatisticsEnabled
        {
            get { return _logStatisticsEnabled; }
        }
        /// <summary>
        /// 启用日志上报功能
        /// </summary>
        public static void EnableLogUpload()
        {
            // The flag is set before StartAutoRetry is called, so AddLogToUploadQueue and
            // UploadPendingLogs accept work from that point on.
            IsLogUploadEnabled = true;

            // 启动自动重试功能
            StartAutoRetry();
        }

        /// <summary>
        /// 禁用日志上报功能
        /// </summary>
        public static void DisableLogUpload()
        {
            // The flag is cleared first, so AddLogToUploadQueue and UploadPendingLogs turn work
            // away before the retry loop stops and the queue is cleared.
            IsLogUploadEnabled = false;
            StopAutoRetry();
            ClearPendingLogs();
        }

        /// <summary>
        /// 添加日志到上报队列
        /// </summary>
        /// <param name="logLevel">日志级别</param>
        /// <param name="logMessage">日志消息</param>
        public static void AddLogToUploadQueue(string logLevel, string logMessage)
        {
            // Nothing is queued while upload is disabled or when the message is null or empty; the
            // entry is stamped in UTC with millisecond precision along with the current user,
            // device, session and local IP fields.
            if (!IsLogUploadEnabled || string.IsNullOrEmpty(logMessage))
            {
                return;
            }

            try
            {
                LogEntry newLog = new LogEntry(
                    uid,
                    user_token,
                    device_uuid,
                    app_session,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    localIP,
                    logLevel,
                    logMessage
                );

                // Housekeeping runs on every add under the same lock that the upload task uses, so
                // trimming the queue and re-queueing failed entries never interleave.
                lock (LogUploadLock)
                {
                    // 清理过期和已上传的日志
                    CleanExpiredLogs();
                    CleanPendingLogs();
                    CleanUploadedHashes();

                    // 检查是否已上传
                    if (!UploadedLogHashes.Contains(newLog.Hash))
                    {
                        // An entry whose Hash is already in UploadedLogHashes is dropped, so a
                        // line that was already sent or written off is not queued again.
                        PendingLogs.Add(newLog);
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 上报待发送的日志
        /// </summary>
        /// <param name="action">日志上报回调</param>
        public static void UploadPendingLogs(System.Action<MsgBase> action = null)
        {
            // The callback reports the outcome; for the early exits it runs on the caller's
            // thread, and once an upload starts it runs later on a thread-pool thread.
            if (!IsLogUploadEnabled)
            {
                action?.Invoke(new MsgBase { State = MsgState.Error, Message = "日志上报功能未启用" });
                return;
            }

            // IsUploadSuspended is set further down after repeated failures, and this method never
            // clears it.
            if (IsUploadSuspended)
            {
                action?.Invoke(new MsgBase { State = MsgState.Error, Message = "日志上报已暂停（连续失败次数过多）" });
                return;

            }

            List<LogEntry> logsToUpload;

            lock (LogUploadLock)
            {
                if (PendingLogs.Count == 0)
                {
                    action?.Invoke(new MsgBase { State = MsgState.Susuccess, Message = "无待上报日志" });
                    return;
                }

                // 更严格的日志筛选：考虑重试时间间隔
                logsToUpload = PendingLogs.Where(log => ShouldRetryUpload(log)).ToList();

                // Entries that ShouldRetryUpload rejects stay in PendingLogs; only the selected
                // entries are removed, under the lock, so a concurrent call cannot pick them up as
                // well.
                if (logsToUpload.Count == 0)
                {
                    action?.Invoke(new MsgBase { State = MsgState.Susuccess, Message = "所有日志都在退避期内或已达到最大重试次数" });
                    return;
                }

                // 从待上传队列中移除这些日志
                foreach (var log in logsToUpload)
                {
                    PendingLogs.Remove(log);
                }
            }

            // The send happens on the thread pool after the lock has been released, so this method
            // returns before any batch goes out.
            Task.Run(async () =>
            {
                try
                {
                    // 按500条分批（使用LINQ的GroupBy）
                    var batches = logsToUpload
                        .Select((log, index) => new { log, index })
                        .GroupBy(x => x.index / 500)
                        .Select(g => g.Select(x => x.log).ToList())
                        .ToList();

                    int successCount = 0;
                    int failCount = 0;
                    List<LogEntry> failedLogs = new List<LogEntry>();
                    List<LogEntry> countedAsSuccessLogs = new List<LogEntry>(); // 重试2次就视为成功的日志

                    // For example, 1,234 selected entries form batches of 500, 500 and 234, sent
                    // one after another with a pause of STATS_UPDATE_THROTTLE_MS after each one,
                    // including the last.
                    foreach (var batch in batches)
                    {
                        var uploadSuccess = await UploadLogBatch(batch);

                        if (uploadSuccess)
                        {
                            successCount += batch.Count;
                            // 记录成功上传的日志哈希
                            lock (LogUploadLock)
                            {
                                foreach (var log in batch)
                                {
                                    UploadedLogHashes.Add(log.Hash);
                                }
                            }
                        }
                        else
                        {
                            failCount += batch.Count;
                            // 收集失败的日志进行重试
                            foreach (var log in batch)
                            {
                                log.RetryCount++;
                                // LastRetryTime is what ShouldRetryUpload checks on the next pass
                                // to keep a re-queued entry waiting through its backoff.
                                log.LastRetryTime = DateTime.Now;

                                // 只重试1次，第2次失败后直接视为成功
                                if (log.RetryCount < 2)
                                {
                                    failedLogs.Add(log);
                                }
                                else
                                {
                                    //直接视为成功
                                    countedAsSuccessLogs.Add(log);
                                }
                            }
                        }

                        // 每批上传后延迟
                        await Task.Delay(STATS_UPDATE_THROTTLE_MS);
                    }

                    // 处理失败的日志
                    lock (LogUploadLock)
                    {
                        // 将失败的日志重新加入待上传队列（会有智能冷却期避免无脑烧cpu）
                        PendingLogs.AddRange(failedLogs);

                        // 将重试次数超限的日志添加到已上报日志ID记录（视为成功）
                        foreach (var log in countedAsSuccessLogs)
                        {
                            // Written-off entries are recorded in UploadedLogHashes so
                            // AddLogToUploadQueue rejects the same line if it is logged again.
                            UploadedLogHashes.Add(log.Hash);
                        }

                        // 确保清理所有重试次数达到2次的日志
                        CleanMaxRetriedLogsImmediately();

                        // 额外检查：如果有要求失败且没有任何成功，检查重试次数
                        var totalProcessed = successCount + countedAsSuccessLogs.Count;
                        // Suspension requires a run in which nothing was sent or written off and
                        // at least ten queued entries have already failed once; a run of 12
                        // first-time failures re-queues 12 entries with RetryCount 1 and suspends
                        // upload.
                        if (failCount > 0 && totalProcessed == 0)
                        {
                            var highRetryCount = PendingLogs.Count(log => log.RetryCount >= 1);
                            if (highRetryCount >= 10)
                            {
                                IsUploadSuspended = true;
                            }
                        }
                    }

                    // 更新上次上传时间（实际执行了上传操作才更新）
                    LastLogUploadTime = DateTime.Now;
                    // Both times are updated after every run that gets this far, including runs in
                    // which every batch failed.
                    LastUploadAttemptTime = DateTime.Now;

                    int asSuccessCount = countedAsSuccessLogs.Count;
                    int stillFailedCount = failedLogs.Count;
                    string message = $"日志上报完成: 成功 {successCount} 条, " +
                                     $"视为成功 {asSuccessCount} 条, 失败 {stillFailedCount} 条";

                    // The state is success only when no entry was re-queued; entries that were
                    // written off count toward success.
                    action?.Invoke(new MsgBase
                    {
                        State = stillFailedCount == 0 ? MsgState.Susuccess : MsgState.Error,
                        Message = message
                    });
                }
                catch (Exception ex)
                {
                    // 异常时确保重试次数超限的日志被清理
                    List<LogEntry> failedDueToException = new List<LogEntry>();
                    // An exception ends the run and charges one retry to every entry selected for
                    // it, whatever batch it was in; entries reaching two retries are written off
                    // into UploadedLogHashes, and the rest go back into PendingLogs.
                    lock (LogUploadLock)
                    {
                        foreach (var log in logsToUpload)
                        {
                            log.RetryCount++;
                            log.LastRetryTime = DateTime.Now;

                            if (log.RetryCount < 2)
                            {
                                PendingLogs.Add(log);
                            }
                            else
                            {
                                UploadedLogHashes.Add(log.Hash);
                                failedDueToException.Add(log);
                            }
                        }

                        // 确保清理所有重试次数达到2次的日志
                        CleanMaxRetriedLogsImmediately();
                    }

                    string errorMessage = failedDueToException.Count > 0
                        ? $"日志上报异常: {ex.Message}，但有 {failedDueToException.Count} 条日志视为上传成功"
                        : $"日志上报异常: {ex.Message}";

                    action?.Invoke(new MsgBase
                    {
                        State = MsgState.Error,
                        Message = errorMessage
                    });
                }
            });
        }
        #endregion
    }
}
