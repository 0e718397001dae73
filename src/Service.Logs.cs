using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyleNor.Config;

namespace CyleNor
{
    public static partial class Service
    {
        // 占位：由“Activity log”议题实现
        public static LogStatistics GetLogStatistics() { return new LogStatistics(); }
        public static void SetLogStatisticsEnabled(bool enabled) { _logStatisticsEnabled = enabled; }
        public static void ResetLogStatistics() { }
        public static void StartDebugRealTimeMonitoring() { }
        public static void StopDebugRealTimeMonitoring() { }
        private static void ClearPendingLogs() { }
        private static void StartAutoRetry() { }
        private static void StopAutoRetry() { }
        private static void CleanExpiredLogs() { }
        private static void CleanPendingLogs() { }
        private static void CleanUploadedHashes() { }
        private static bool ShouldRetryUpload(LogEntry log) { return true; }
        private static void CleanMaxRetriedLogsImmediately() { }
        private static Task<bool> UploadLogBatch(List<LogEntry> batch) { return Task.FromResult(false); }
    }
}
