/*
 * Part of Service that reads the proxy core's controller API. StartDebugRealTimeMonitoring starts
 * two background loops that run until StopDebugRealTimeMonitoring cancels their shared token. One
 * streams /logs line by line into HandleCoreLogLine, and the other polls /connections, pausing two
 * seconds between requests, into HandleCoreConnections. Both handlers update one LogStatistics
 * instance guarded by StatsLock and raise a throttled LogStatisticsUpdated event, and log lines
 * are also queued for upload. The helpers at the end manage PendingLogs and UploadedLogHashes with
 * a retry limit, backoff, expiry and size caps, and post batches to the portal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleNor.Config;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CyleNor.Tests")]

namespace CyleNor
{
    public static partial class Service
    {
        #region 活动日志统计

        /// <summary>
        /// 统计的一致副本（供界面读取）
        /// </summary>
        public static LogStatistics GetLogStatistics()
        {
            lock (StatsLock)
            {
                // Returns a copy, so the UI can read it without holding StatsLock.
                return _logStatistics.Clone();
            }
        }

        public static void SetLogStatisticsEnabled(bool enabled)
        {
            // Only controls whether future lines and snapshots are counted. Existing totals remain
            // until ResetLogStatistics.
            _logStatisticsEnabled = enabled;
        }

        public static void ResetLogStatistics()
        {
            lock (StatsLock)
            {
                _logStatistics = new LogStatistics();
            }
            // Forced, so listeners see the reset at once regardless of the throttle.
            NotifyLogStatistics(true);
        }

        // 统计变更通知（按 STATS_UPDATE_THROTTLE_MS 节流，界面另有定时刷新）
        private static void NotifyLogStatistics(bool force)
        {
            // Unforced notifications within STATS_UPDATE_THROTTLE_MS of the last one raised are
            // dropped. LastStatsUpdateTime changes only when an event is actually raised.
            if (!force && (DateTime.Now - LastStatsUpdateTime).TotalMilliseconds < STATS_UPDATE_THROTTLE_MS)
            {
                return;
            }
            LastStatsUpdateTime = DateTime.Now;
            LogStatisticsUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// 处理内核 /logs 的一行 {"type","payload"}：写入调试日志、计入统计、加入上报队列
        /// </summary>
        public static void HandleCoreLogLine(string line)
        {
            JObject log;
            try
            {
                log = JObject.Parse(line);
            }
            catch
            {
                // Lines that are not JSON are dropped completely: they are neither logged, counted
                // nor queued for upload.
                return;
            }
            // The level defaults to "info" and is upper-cased. AddLogLine compares "error"
            // case-insensitively, so "ERROR" still counts as an error.
            string level = ((string)log["type"] ?? "info").ToUpper();
            string payload = (string)log["payload"] ?? "";

            AddManualLog(level, payload);
            if (_logStatisticsEnabled)
            {
                bool changed;
                // The chain server is passed only when the selected node is a chain, which lets
                // AddLogLine skip its front hop.
                string chainServer = SelectVPN != null && SelectVPN.Of_IfChain ? SelectVPN.Of_server : null;
                lock (StatsLock)
                {
                    changed = _logStatistics.AddLogLine(level, payload, chainServer);
                }
                if (changed) NotifyLogStatistics(false);
            }
            // Queued for upload whether or not statistics are enabled.
            AddLogToUploadQueue(level, payload);
        }

        /// <summary>
        /// 处理内核 /connections 的快照：按目标累计流量
        /// </summary>
        public static void HandleCoreConnections(string json)
        {
            if (!_logStatisticsEnabled)
            {
                return;
            }
            bool changed;
            lock (StatsLock)
            {
                // CoreConnectionBytes is changed only under StatsLock, the same lock that
                // StartDebugRealTimeMonitoring holds when it clears it.
                changed = _logStatistics.AddConnections(json, CoreConnectionBytes);
            }
            if (changed) NotifyLogStatistics(false);
        }

        #endregion

        #region 内核实时监控

        /// <summary>
        /// 连接后读取内核控制接口的日志流与连接列表，并开启日志上报
        /// </summary>
        public static void StartDebugRealTimeMonitoring()
        {
            CancellationToken token;
            lock (StatsLock)
            {
                // 已在读取时不重复启动
                if (DebugMonitorCts != null) return;
                DebugMonitorCts = new CancellationTokenSource();
                token = DebugMonitorCts.Token;
                // Clearing the byte marks means the first snapshot of the new session counts each
                // connection's full total.
                CoreConnectionBytes.Clear();
            }
            EnableLogUpload();

            // 不走系统代理（系统代理指向内核本身）；密钥与生成的配置一致
            var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + (UseSingBox ? "<clash-secret>" : "CLASH_SECRET_PLACEHOLDER"));
            string baseUrl = "http://" + CoreControllerAddress + "/";

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // ResponseHeadersRead lets lines be handled as they arrive, instead of
                        // waiting for the whole body.
                        using (var response = await client.GetAsync(baseUrl + "logs?level=info", HttpCompletionOption.ResponseHeadersRead, token))
                        using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token)))
                        {
                            string line;
                            while ((line = await reader.ReadLineAsync(token)) != null)
                            {
                                HandleCoreLogLine(line);
                            }
                        }
                    }
                    catch { }
                    // Stopping cancels the delay. Its exception is swallowed, and the while
                    // condition then ends the loop.
                    try { await Task.Delay(2000, token); } catch { }
                }
            });
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        HandleCoreConnections(await client.GetStringAsync(baseUrl + "connections", token));
                    }
                    catch { }
                    try { await Task.Delay(2000, token); } catch { }
                }
                // The client is disposed only when the connections loop ends.
                client.Dispose();
            });
        }

        /// <summary>
        /// 停止读取内核报告并关闭日志上报
        /// </summary>
        public static void StopDebugRealTimeMonitoring()
        {
            lock (StatsLock)
            {
                if (DebugMonitorCts == null) return;
                // Cancelling the token ends both loops. Setting the field to null allows a later
                // Start to begin a new session.
                DebugMonitorCts.Cancel();
                DebugMonitorCts = null;
            }
            DisableLogUpload();
        }

        #endregion

        #region 日志上报辅助

        private static void ClearPendingLogs()
        {
            lock (LogUploadLock)
            {
                PendingLogs.Clear();
                // Clearing the queue also lifts a suspended upload state.
                IsUploadSuspended = false;
            }
        }

        private static void StartAutoRetry()
        {
            if (LogRetryTimer == null)
            {
                // The timer is created once and reused by later starts.
                LogRetryTimer = new System.Timers.Timer(LOG_UPLOAD_INTERVAL_MS);
                LogRetryTimer.Elapsed += (s, e) => UploadPendingLogs();
            }
            LogRetryTimer.Start();
        }

        private static void StopAutoRetry()
        {
            LogRetryTimer?.Stop();
        }

        // 以下清理均在 LogUploadLock 内调用
        private static void CleanExpiredLogs()
        {
            // Entries whose Time does not parse are never removed by expiry.
            PendingLogs.RemoveAll(log => DateTime.TryParse(log.Time, out DateTime time)
                && (DateTime.Now - time).TotalMinutes > LOG_EXPIRE_MINUTES);
        }

        private static void CleanPendingLogs()
        {
            PendingLogs.RemoveAll(log => UploadedLogHashes.Contains(log.Hash));
            if (PendingLogs.Count >= MAX_PENDING_LOGS)
            {
                // For example, with a cap of 100 and 100 pending, 1 entry is removed from the
                // front of the list, leaving 99 and room for one new entry.
                PendingLogs.RemoveRange(0, PendingLogs.Count - MAX_PENDING_LOGS + 1);
            }
        }

        private static void CleanUploadedHashes()
        {
            if (UploadedLogHashes.Count > MAX_UPLOADED_HASHES)
            {
                // The whole set is cleared once it passes the cap, so after that earlier hashes no
                // longer block their logs.
                UploadedLogHashes.Clear();
            }
        }

        // 首次上报直接发送；失败过的日志退避后重试，重试次数达 2 次不再发送
        private static bool ShouldRetryUpload(LogEntry log)
        {
            if (log.RetryCount >= 2) return false;
            // For example, an entry with RetryCount 1 is sent again only after
            // LOG_RETRY_BACKOFF_MS has passed since its LastRetryTime. An entry with RetryCount 0
            // is sent at once.
            return log.RetryCount == 0 || (DateTime.Now - log.LastRetryTime).TotalMilliseconds >= LOG_RETRY_BACKOFF_MS;
        }

        // 重试次数达 2 次的日志视为已上报
        private static void CleanMaxRetriedLogsImmediately()
        {
            foreach (LogEntry log in PendingLogs.Where(l => l.RetryCount >= 2))
            {
                // Their hashes are recorded first, so CleanPendingLogs also removes later copies
                // of the same logs.
                UploadedLogHashes.Add(log.Hash);
            }
            PendingLogs.RemoveAll(l => l.RetryCount >= 2);
        }

        /// <summary>
        /// 上报一批日志到门户 app/logs（表单字段 logs 为 JSON 数组）
        /// </summary>
        private static Task<bool> UploadLogBatch(List<LogEntry> batch)
        {
            return Task.Run(() =>
            {
                var logs = new JArray(batch.Select(l => new JObject
                {
                    ["uid"] = l.Uid,
                    ["device_uuid"] = l.DeviceUuid,
                    ["session"] = l.Session,
                    ["time"] = l.Time,
                    ["ip"] = l.Ip,
                    ["level"] = l.Level,
                    ["message"] = l.Message,
                    ["hash"] = l.Hash
                }));
                string res = RestPOSTOffical(portal_offical + "app/logs",
                    new Dictionary<string, string> { { "logs", logs.ToString(Formatting.None) } });
                try
                {
                    // Only a JSON reply whose status is "success" counts as uploaded. Any other
                    // reply, including text that is not JSON, returns false.
                    return (string)JObject.Parse(res)["status"] == "success";
                }
                catch
                {
                    return false;
                }
            });
        }

        #endregion
    }
}
