/*
 * Static state shared by all parts of Service: the portal address and signed-in user, the selected
 * line and rule with their lists, connection flags, settings with their defaults, traffic
 * counters, log upload bookkeeping and kernel32 imports. Most members are public mutable fields
 * that UI code and worker tasks both read and write. OV_Status is the member here that raises an
 * event when it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CyleNor.Config;

namespace CyleNor
{
    /// <summary>
    /// Service 的全局状态与默认值（WPF 类型不放在这里，便于非 UI 环境加载）。
    /// </summary>
    public static partial class Service
    {
        #region 门户与用户

        // 门户地址（以 / 结尾），由配置文件的 portal 键覆盖
        public static string portal_offical = "http://127.0.0.1:5080/";
        /// <summary>
        /// This is built once from the default address when the static fields initialize; assigning
        /// portal_offical later does not change it by itself.
        /// </summary>
        public static string portal_offical_asset = portal_offical + "assets/";
        public static string appname = "CyleNor";

        public static string uid = "";
        public static string phone = "";
        public static string email = "";
        public static string username = "";
        public static string user_role = "";
        public static string user_token = "";
        /// <summary>
        /// user_token_type starts empty and is set by UserLogin, which uses "Bearer" when the
        /// answer has no token_type.
        /// </summary>
        public static string user_token_type = "";
        public static string device_uuid = "";
        public static string app_session = "";
        public static string applang = "zh-CN";
        /// <summary>
        /// FaceVerified starts false on each process start; UserLogin and ParseFaceAnswer update it
        /// from portal answers.
        /// </summary>
        public static bool FaceVerified = false;

        // 共享的回调消息
        public static MsgBase message = new MsgBase();

        #endregion

        #region 线路与规则

        public static string lc_select_server_id = "";
        public static string lc_select_rule_id = "";
        public static string unselectedSaaSRules = "";
        public static string saas_rule_load_status = "";
        public static int saas_rule_only = 0;
        public static bool isLoadingRule = false;
        public static bool isLoadedAllRule = false;

        /// <summary>
        /// SelectVPN and SelectRule start as empty objects rather than null, so their properties
        /// can be read before anything is chosen.
        /// </summary>
        public static VPNClass SelectVPN = new VPNClass();
        public static List<VPNClass> VpnList = new List<VPNClass>();
        public static RuleClass SelectRule = new RuleClass();
        public static List<RuleClass> RuleList = new List<RuleClass>();
        public static List<SaaSRulePackage> SaaSRulePackageList = new List<SaaSRulePackage>();
        public static readonly object _saasRulePackageListLock = new object();

        #endregion

        #region 连接状态

        public static event EventHandler<NameChangedEventArgs> NameChanged;
        private static string _ov_status = "";
        // 连接状态文本，变更时通知界面
        public static string OV_Status
        {
            get { return _ov_status; }
            // Every assignment raises NameChanged with a null sender, even when the text is
            // unchanged. Handlers run on whatever thread set the value.
            set
            {
                _ov_status = value;
                NameChanged?.Invoke(null, new NameChangedEventArgs(value));
            }
        }

        public static bool ifConnect = false;
        public static bool SocksProcessRun = false;
        public static bool ifOutPut = false;
        public static bool UseSingBox = true;
        public static bool is64BitOS = Environment.Is64BitOperatingSystem;
        public static bool _flowSystemProxyOn = false;
        public static string sockConnectError = "";
        public static string filePath = "";
        public static string Mode = "";
        /// <summary>
        /// A Process object exists from startup, so SockProcess can be referenced before any
        /// process has been started through it.
        /// </summary>
        public static Process SockProcess = new Process();

        #endregion

        #region 设置

        // 配置文件：程序目录下的 CyleNor.ini，节名为文件名
        public static string strFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyleNor.ini");
        public static string strSec = "CyleNor";
        public static bool CloseOnExit = false;
        public static bool EnableProxy = false;
        public static string ProxyPort = "8019";
        public static bool TunMode = false;
        public static bool RemoteDNS = true;
        public static bool GEOIP_CN_DIRECT = true;
        public static bool SmartAccl = true;
        public static string EnableCustomDNS = "0";
        public static string CustomDNSIP = "";
        public static int upload_limit = 0;   // Mbps，0 为不限
        public static int download_limit = 0; // Mbps，0 为不限

        // 本机网络
        public static string forceDNS = "";
        public static string originDNS1 = "";
        public static string originDNS2 = "";
        public static string localGateway = "";
        public static string localAdapterGUID = "";
        public static string localAdapterID = "";
        public static string localDNS1 = "";
        public static string localDNS2 = "";
        public static string localIP = "";
        public static bool IsDhcpEnabled = true;

        #endregion

        #region 流量

        public static event EventHandler<TrafficUpdatedEventArgs> TrafficUpdated;
        /// <summary>
        /// timer_check stays null until the first StartTrafficCheck, which creates it together with
        /// setting if_timer_check_init.
        /// </summary>
        public static System.Timers.Timer timer_check;
        public static bool if_timer_check_init = false;
        /// <summary>
        /// timerCheckCount counts the ticks since the last StartTrafficCheck, which resets it to 0.
        /// </summary>
        public static int timerCheckCount = 0;
        public static long traffic_up = 0;
        public static long traffic_down = 0;
        /// <summary>
        /// The delta fields hold the per-second byte counts that each timer tick formats through
        /// FormatSpeed for TrafficUpdated.
        /// </summary>
        public static long traffic_up_delta = 0;
        public static long traffic_down_delta = 0;
        public static long last_traffic_up = 0;
        public static long last_traffic_down = 0;
        public static long default_traffic_up = 0;
        public static long default_traffic_down = 0;

        #endregion

        #region 日志

        public static StringBuilder AccumulatedDebugLogs = new StringBuilder();
        private static readonly object LogLock = new object();
        private static bool _logStatisticsEnabled = true;
        private static bool IsLogUploadEnabled = false;
        private static bool IsUploadSuspended = false;
        /// <summary>
        /// PendingLogs and LogUploadLock are internal, so other classes in the assembly can reach
        /// the list and take the same lock around it.
        /// </summary>
        internal static readonly List<LogEntry> PendingLogs = new List<LogEntry>();
        private static readonly HashSet<string> UploadedLogHashes = new HashSet<string>();
        internal static readonly object LogUploadLock = new object();
        private static DateTime LastLogUploadTime = DateTime.MinValue;
        private static DateTime LastUploadAttemptTime = DateTime.MinValue;
        /// <summary>
        /// Timing limits are in milliseconds except LOG_EXPIRE_MINUTES. For example,
        /// LOG_UPLOAD_INTERVAL_MS of 30000 is 30 seconds and LOG_RETRY_BACKOFF_MS of 20000 is 20
        /// seconds.
        /// </summary>
        private const int STATS_UPDATE_THROTTLE_MS = 500;
        private const int LOG_UPLOAD_INTERVAL_MS = 30000;   // 自动重试（上报）间隔
        private const int LOG_RETRY_BACKOFF_MS = 20000;     // 失败日志的重试退避
        private const int LOG_EXPIRE_MINUTES = 60;          // 待上报日志的过期时间
        private const int MAX_PENDING_LOGS = 5000;
        private const int MAX_UPLOADED_HASHES = 10000;
        private static System.Timers.Timer LogRetryTimer;

        // 内核控制接口地址（BuildFlowConfig 的 clash_api 与 YAML 的 external-controller 端口）
        public static string CoreControllerAddress = "127.0.0.1:9090";
        private static System.Threading.CancellationTokenSource DebugMonitorCts;
        private static readonly object StatsLock = new object();
        private static LogStatistics _logStatistics = new LogStatistics();
        private static readonly Dictionary<string, long> CoreConnectionBytes = new Dictionary<string, long>();
        private static DateTime LastStatsUpdateTime = DateTime.MinValue;

        #endregion

        #region 版本

        public static string remote_version = "";
        public static string remote_download_url = "";

        #endregion

        #region kernel32

        /// <summary>
        /// CharSet.Unicode binds to the wide-character GetPrivateProfileStringW. The value is
        /// written into retVal, whose capacity must be passed as size.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// These console imports set SetLastError, so after a false result the Win32 error code is
        /// available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        #endregion
    }
}
