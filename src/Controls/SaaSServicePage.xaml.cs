/*
 * Shows the selected node and rule, starts and stops the proxy connection through the static
 * Service object, and reports connection time, live traffic and the public IP, DNS and web checks.
 * Loaded runs one full setup; after that, Service's NameChanged and TrafficUpdated events update
 * the status and charts through Dispatcher.Invoke. Connecting chains a device check, node info,
 * the socket connection and a liveness probe on background threads while a connecting timer runs.
 * A node or rule change while connected regenerates and posts the core YAML, then restarts
 * detection three seconds later. Detection state lives in three DetectionStatus fields plus
 * _currentIPAddress, governed by one CancellationTokenSource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Net.Http;
using CyleNor.Functions;

namespace CyleNor.Controls
{
    /// <summary>
    /// SaaSServicePage.xaml 的交互逻辑
    /// </summary>
    public partial class SaaSServicePage : UserControl
    {
        // 检测状态枚举
        private enum DetectionStatus
        {
            /// <summary>
            /// Lifecycle of each check. NotStarted lasts only until the first InitializeAllTexts or
            /// detection run, and Detecting lasts while a run is pending. The check then ends as
            /// Success, as Failed (timeout, empty result or non-success reply), or as Unavailable
            /// (any other exception). InitializeAllTexts and RefreshLocalizedText map each value
            /// back to a localized label.
            /// </summary>
            NotStarted,
            Detecting,
            Success,
            Failed,
            Unavailable
        }

        // 检测状态
        private DetectionStatus _ipStatus = DetectionStatus.NotStarted;
        /// <summary>
        /// Together with _ipStatus above, one status per check. The detectors write each one on the
        /// UI thread together with its TextBlock and dot colour, so the field and the display stay
        /// in step when texts are rebuilt later.
        /// </summary>
        private DetectionStatus _dnsStatus = DetectionStatus.NotStarted;
        private DetectionStatus _webStatus = DetectionStatus.NotStarted;
        
        // 当前IP地址
        private string _currentIPAddress = "";

        // 流量折线图的数据点（上传/下载速度随时间）
        private const int MaxDataPoints = 40;
        /// <summary>
        /// Traffic samples in KB/s, oldest first, capped at MaxDataPoints (40) by UpdateChart. Both
        /// lists are cleared when UpdateConnectionStatus shows the disconnected state, so a new
        /// connection draws a fresh chart.
        /// </summary>
        private List<double> _uploadHistory = new List<double>();
        private List<double> _downloadHistory = new List<double>();

        // 持续时间计时器
        private DispatcherTimer _durationTimer;
        /// <summary>
        /// Set only when _durationTimer is started while it is not already running. Repeated status
        /// updates during one connection therefore keep the original start, and the elapsed time
        /// keeps growing.
        /// </summary>
        private DateTime _connectStartTime;
        
        // 连接中计时器
        private DispatcherTimer _connectingTimer;
        /// <summary>
        /// Seconds since StartConnectingTimer. It is reset to 0 on start and on stop, goes up by
        /// one on each tick, and is shown on the connect button.
        /// </summary>
        private int _connectingSeconds = 0;
        
        // 发光动画
        private Storyboard _glowAnimation;

        // 检测任务取消令牌
        private System.Threading.CancellationTokenSource _detectionCancellationTokenSource;
        
        // 检测是否正在运行
        private bool _isDetectionRunning = false;

        // 初始化状态标志（确保只初始化一次）
        private bool _isInitialized = false;

        /// <summary>
        /// The constructor only wires the duration timer and the event handlers; text, node, rule
        /// and detection setup all wait for Loaded.
        /// </summary>
        public SaaSServicePage()
        {
            InitializeComponent();

            // 初始化持续时间计时器
            _durationTimer = new DispatcherTimer();
            // One-second ticks drive the hours:minutes:seconds display. The timer is created
            // stopped and is started only by UpdateConnectionStatus or DoConnect once
            // Service.ifConnect is true.
            _durationTimer.Interval = TimeSpan.FromSeconds(1);
            _durationTimer.Tick += DurationTimer_Tick;

            // 订阅服务事件
            Service.NameChanged += Service_NameChanged;
            // Both handlers wrap their work in Dispatcher.Invoke, so Service can raise these
            // events from any thread.
            Service.TrafficUpdated += Service_TrafficUpdated;

            // 页面加载时初始化
            this.Loaded += SaaSServicePage_Loaded;
            
            // 页面卸载时取消检测任务
            this.Unloaded += SaaSServicePage_Unloaded;
        }

        /// <summary>
        /// 页面卸载事件 - 取消正在运行的检测任务
        /// </summary>
        private void SaaSServicePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 取消正在运行的检测任务
            if (_isDetectionRunning && _detectionCancellationTokenSource != null)
            {
                // Cancelling makes the running detectors skip their UI updates. Nulling the field
                // lets the finally block in StartConnectionInfoDetection pass its null check and
                // clear _isDetectionRunning. The catch keeps an exception from Cancel or Dispose
                // from escaping the Unloaded handler.
                try
                {
                    _detectionCancellationTokenSource.Cancel();
                    _detectionCancellationTokenSource.Dispose();
                    _detectionCancellationTokenSource = null;
                }
                catch
                {
                    // 忽略取消时的异常
                }
            }
        }

        /// <summary>
        /// WPF raises Loaded each time the page re-enters the visual tree, and _isInitialized turns
        /// every later call into a light refresh. _isInitialized is set last inside the try, so an
        /// exception in any setup step leaves it false and the next Loaded repeats the full setup.
        /// </summary>
        private void SaaSServicePage_Loaded(object sender, RoutedEventArgs e)
        {
            // 防御性检查：如果已经初始化过，不进行重复操作
            if (_isInitialized)
            {
                // 已经初始化过，只需要刷新节点显示和状态
                // 不重置检测状态，也不重新初始化文本
                RefreshNodeDisplay();
                // On re-entry only the node text and the connection status are refreshed. A
                // detection cancelled by Unloaded is not restarted here; the refresh button or a
                // later reconfiguration starts a new one.
                UpdateConnectionStatus();
                return;
            }

            // 首次加载 - 进行完整初始化
            try
            {
                // 初始化静态文本
                InitializeAllTexts();
                
                // 刷新节点显示
                RefreshNodeDisplay();
                
                // 加载规则列表（必须在初始化文本之后，因为LoadRuleList会设置规则名称）
                LoadRuleList();
                
                // 更新连接状态
                UpdateConnectionStatus();
                
                // 开始检测连接信息（异步，不阻塞UI）
                StartConnectionInfoDetection();
                
                // 标记已初始化
                _isInitialized = true;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 初始化所有文本显示
        /// </summary>
        private void InitializeAllTexts()
        {
            // Normally called once, from the first Loaded, while every status is still NotStarted.
            // Each check then moves to Detecting with a grey dot, and the switch branches apply
            // only if something set a status earlier.
            try
            {
                // 初始化IP地址显示
                if (_ipStatus == DetectionStatus.NotStarted)
                {
                    // Marking Detecting here matches StartConnectionInfoDetection, which Loaded
                    // calls straight after. The grey RGB(148,163,184) dot is the shared pending
                    // colour; a detector replaces it with green or red when it finishes.
                    _ipStatus = DetectionStatus.Detecting;
                    tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                    ip_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
                }
                else
                {
                    // Any status other than NotStarted shows its label. The dot colour is left as
                    // it is, because only the detectors and ResetDetectionStatus set dot colours.
                    switch (_ipStatus)
                    {
                        case DetectionStatus.Success:
                            // A Success status with an empty _currentIPAddress falls back to the
                            // detecting label instead of a blank TextBlock.
                            if (!string.IsNullOrEmpty(_currentIPAddress))
                            {
                                tb_current_ip.Text = _currentIPAddress;
                            }
                            else
                            {
                                tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                            }
                            break;
                        case DetectionStatus.Detecting:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                            break;
                        case DetectionStatus.Failed:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                    }
                }

                // 初始化DNS状态
                if (_dnsStatus == DetectionStatus.NotStarted)
                {
                    // Same pattern as the IP check, but DNS and web use the testing key instead of
                    // the detecting key. If a key is absent from the language file,
                    // GetLocalizedString shows the key itself.
                    _dnsStatus = DetectionStatus.Detecting;
                    tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                    dns_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
                }
                else
                {
                    switch (_dnsStatus)
                    {
                        case DetectionStatus.Detecting:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                            break;
                        case DetectionStatus.Success:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_available");
                            break;
                        case DetectionStatus.Failed:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                    }
                }

                // 初始化Web访问状态
                if (_webStatus == DetectionStatus.NotStarted)
                {
                    // The web check follows the DNS pattern exactly, so the three blocks must
                    // change together if a status or label is added.
                    _webStatus = DetectionStatus.Detecting;
                    tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                    web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
                }
                else
                {
                    switch (_webStatus)
                    {
                        case DetectionStatus.Detecting:
                            tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                            break;
                        case DetectionStatus.Success:
                            tb_web_status.Text = GetLocalizedString("wf_saas_available");
                            break;
                        case DetectionStatus.Failed:
                            tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_web_status.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 重置检测状态（用于规则配置成功后重新检测）
        /// </summary>
        private void ResetDetectionStatus()
        {
            // Unlike StartConnectionInfoDetection, this also repaints the three dots grey and
            // clears _currentIPAddress. A stale IP or green dot therefore does not stay visible
            // while the next run waits out its three-second delay.
            try
            {
                // 重置所有检测状态
                _ipStatus = DetectionStatus.Detecting;
                _dnsStatus = DetectionStatus.Detecting;
                _webStatus = DetectionStatus.Detecting;
                
                // 清空当前IP地址
                _currentIPAddress = "";
                
                // 重置UI显示
                tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                // The pending colour shared by all three dots; a detector replaces it with green
                // or with RGB(239,68,68) red.
                ip_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
                
                tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                dns_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
                
                tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate-400
            }
            catch (Exception)
            {
                // 忽略重置失败
            }
        }

        /// <summary>
        /// 手动刷新检测按钮点击事件
        /// </summary>
        private void BtnRefreshDetection_Click(object sender, RoutedEventArgs e)
        {
            // 重新开始检测
            StartConnectionInfoDetection();
        }

        /// <summary>
        /// 手动刷新检测按钮鼠标按下事件
        /// </summary>
        private void btn_refresh_detection_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 重置状态后重新开始检测
            ResetDetectionStatus();
            // Resetting first clears the dots and the stored IP. StartConnectionInfoDetection
            // alone resets only the three texts, which is all BtnRefreshDetection_Click does.
            StartConnectionInfoDetection();
        }

        /// <summary>
        /// 开始检测连接信息（IP地址、DNS、Web访问）
        /// </summary>
        private async void StartConnectionInfoDetection()
        {
            // 取消之前的检测任务（如果正在运行）
            if (_isDetectionRunning && _detectionCancellationTokenSource != null)
            {
                // Cancelling makes the previous run's detectors drop their results instead of
                // overwriting the new run's display. Dispose follows at once because the field is
                // replaced right after.
                try
                {
                    _detectionCancellationTokenSource.Cancel();
                    _detectionCancellationTokenSource.Dispose();
                }
                catch
                {
                    // 忽略取消时的异常
                }
            }

            // 创建新的取消令牌
            _detectionCancellationTokenSource = new System.Threading.CancellationTokenSource();
            // The token is captured locally, so the detectors and the finally block keep referring
            // to this run after a later call swaps the field. Example: run A starts, then a
            // refresh starts run B. When A's finally runs, the field holds B's source, the tokens
            // differ, and A leaves _isDetectionRunning true for B.
            var cancellationToken = _detectionCancellationTokenSource.Token;

            // Stays true until this run's finally. Only this method and Unloaded read it, to
            // decide whether a previous source must be cancelled.
            _isDetectionRunning = true;
            
            // Set before any await, so InitializeAllTexts or RefreshLocalizedText running
            // meanwhile shows the pending labels.
            _ipStatus = DetectionStatus.Detecting;
            _dnsStatus = DetectionStatus.Detecting;
            _webStatus = DetectionStatus.Detecting;

            // 确保文本已初始化
            Dispatcher.Invoke(() =>
            {
                // On the UI thread, as when called from Loaded, from clicks or from the marshalled
                // delays, Dispatcher.Invoke runs this inline. Dot colours are not touched here.
                tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                tb_web_status.Text = GetLocalizedString("wf_saas_testing");
            });

            // All three checks run at the same time, and WhenAll waits for the slowest. Each
            // detector catches Exception around its whole body, so the handlers below only see
            // failures raised outside those catches.
            try
            {
                // 并行执行三个检测任务
                await Task.WhenAll(
                    DetectCurrentIP(cancellationToken),
                    DetectDNS(cancellationToken),
                    DetectWebAccess(cancellationToken)
                );
            }
            catch (OperationCanceledException)
            {
                // 任务被取消，不更新UI
            }
            catch (Exception)
            {
                // 检测失败
            }
            finally
            {
                // 只有本次检测仍是当前检测时才清标志，旧检测结束时不清掉新检测的
                if (_detectionCancellationTokenSource == null || _detectionCancellationTokenSource.Token == cancellationToken)
                    _isDetectionRunning = false;
            }
        }

        /// <summary>
        /// 检测当前IP地址
        /// </summary>
        private async Task DetectCurrentIP(System.Threading.CancellationToken cancellationToken)
        {
            // Picks the IP source by connection state. When connected, the trace endpoint reached
            // through the proxy shows the exit address; otherwise the portal's app/ip JSON reports
            // the direct address. Any path that yields no IP throws and ends in the Unavailable
            // handler.
            try
            {
                // 确保使用TLS 1.2或更高版本（Windows 7需要）
                try
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this assignment
                    // affects every later HTTPS connection in the process, not just this client.
                    // DetectWebAccess assigns the same value.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 
                        | System.Net.SecurityProtocolType.Tls11 
                        | System.Net.SecurityProtocolType.Tls;
                }
                catch
                {
                    // 如果设置失败，继续使用默认值
                }

                // Each call creates its own HttpClient and disposes it with the using block. The
                // five-second timeout surfaces as TaskCanceledException while the token is not
                // cancelled, and the first catch turns that into Failed.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    
                    string ip = null;
                    
                    // 如果连接中，使用 VPN 连接后的外网 IP 检测服务
                    if (Service.ifConnect)
                    {
                        // The parser below treats the body as key=value lines. The body is read
                        // without the token, so cancellation interrupts only the request itself.
                        using (var response = await client.GetAsync("https://one.one.one.one/cdn-cgi/trace", cancellationToken))
                        {
                            response.EnsureSuccessStatusCode();
                            var content = await response.Content.ReadAsStringAsync();
                            var lines = content.Split('\n');
                            // The body is split on '\n' only, so any '\r' stays on a line until
                            // Trim below. The first line starting with "ip=" is used; a body with
                            // no such line leaves ip null.
                            var ipLine = lines.FirstOrDefault(l => l.StartsWith("ip="));
                            if (!string.IsNullOrEmpty(ipLine))
                            {
                                ip = ipLine.Replace("ip=", "").Trim();
                            }
                        }
                    }
                    else
                    {
                        // 未连接时，后端直连获取真实 IP
                        using (var response = await client.GetAsync(Service.portal_offical + "app/ip", cancellationToken))
                        {
                            // A non-2xx reply throws HttpRequestException here, which the general
                            // catch reports as Unavailable rather than Failed.
                            response.EnsureSuccessStatusCode();
                            var content = await response.Content.ReadAsStringAsync();
                            try
                            {
                                // Expects {"data":{"ip":...}}. The null-conditional lookups give
                                // null when either key is absent, and a body that is not JSON is
                                // swallowed; both cases end in the throw below.
                                var json = Newtonsoft.Json.Linq.JObject.Parse(content);
                                ip = json["data"]?["ip"]?.ToString();
                            }
                            catch (Exception) { }
                        }
                    }
                    
                    // 更新成功状态
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // Field, label and green dot change together on the UI thread, so
                        // RefreshLocalizedText later sees the same IP that is displayed.
                        Dispatcher.Invoke(() =>
                        {
                            _currentIPAddress = ip;
                            _ipStatus = DetectionStatus.Success;
                            tb_current_ip.Text = ip;
                            ip_status_dot.Fill = new SolidColorBrush(Colors.Green);
                        });
                    }
                    else
                    {
                        // Sends an empty result down the Unavailable path, shared with network
                        // errors.
                        throw new Exception("未能从响应中提取IP地址");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // 任务被取消
                if (!cancellationToken.IsCancellationRequested)
                {
                    // TaskCanceledException is caught before OperationCanceledException because it
                    // derives from it. If the token was not cancelled, the cancellation came from
                    // the HttpClient timeout and is shown as Failed. A real cancellation leaves
                    // the display to the newer run.
                    Dispatcher.Invoke(() =>
                    {
                        _ipStatus = DetectionStatus.Failed;
                        _currentIPAddress = "";
                        tb_current_ip.Text = GetLocalizedString("wf_saas_failed");
                        ip_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // 任务被取消
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Handles the remaining OperationCanceledException cases by the same rule:
                    // Failed unless this run's token was cancelled.
                    Dispatcher.Invoke(() =>
                    {
                        _ipStatus = DetectionStatus.Failed;
                        _currentIPAddress = "";
                        tb_current_ip.Text = GetLocalizedString("wf_saas_failed");
                        ip_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                    });
                }
            }
            catch (Exception)
            {
                // Any other exception ends here: the empty-IP throw, a non-success status, or DNS
                // and socket errors. The check is marked Unavailable and the stored IP is cleared.
                Dispatcher.Invoke(() =>
                {
                    _ipStatus = DetectionStatus.Unavailable;
                    _currentIPAddress = "";
                    tb_current_ip.Text = GetLocalizedString("wf_saas_unavailable");
                    ip_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                });
            }
        }

        /// <summary>
        /// 检测DNS是否可用
        /// </summary>
        private async Task DetectDNS(System.Threading.CancellationToken cancellationToken)
        {
            // Resolves a fixed host name to decide whether DNS works. GetHostAddressesAsync is
            // given no token, so the token affects only whether Task.Run starts and the check
            // after resolution.
            try
            {
                // 尝试解析一个小的IP地址域名来测试DNS
                // 使用ip.sb作为测试域名，它返回IP地址
                var addresses = await Task.Run(async () =>
                {
                    // Task.Run moves the start of resolution off the UI thread. Awaiting the inner
                    // task passes its address array or its exception straight through.
                    return await System.Net.Dns.GetHostAddressesAsync("ip.sb");
                }, cancellationToken);

                // 检查是否被取消
                cancellationToken.ThrowIfCancellationRequested();

                // 更新成功状态
                Dispatcher.Invoke(() =>
                {
                    // An empty or null address array counts as Failed, the same as a resolution
                    // exception; DNS never ends as Unavailable.
                    if (addresses != null && addresses.Length > 0)
                    {
                        _dnsStatus = DetectionStatus.Success;
                        tb_dns_status.Text = GetLocalizedString("wf_saas_available");
                        dns_status_dot.Fill = new SolidColorBrush(Colors.Green);
                    }
                    else
                    {
                        _dnsStatus = DetectionStatus.Failed;
                        tb_dns_status.Text = GetLocalizedString("wf_saas_failed");
                        dns_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // 任务被取消，不更新UI
            }
            catch (Exception)
            {
                // Resolution errors, such as a SocketException for an unknown host, are shown as
                // Failed.
                Dispatcher.Invoke(() =>
                {
                    _dnsStatus = DetectionStatus.Failed;
                    tb_dns_status.Text = GetLocalizedString("wf_saas_failed");
                    dns_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                });
            }
        }

        /// <summary>
        /// 检测Web访问是否正常
        /// </summary>
        private async Task DetectWebAccess(System.Threading.CancellationToken cancellationToken)
        {
            // Fetches one page and judges it only by status code. When connected it tests the
            // HTTPS host reached through the proxy; when disconnected it tests the plain-HTTP
            // site.
            try
            {
                // 确保使用TLS 1.2或更高版本（Windows 7需要）
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 
                        | System.Net.SecurityProtocolType.Tls11 
                        | System.Net.SecurityProtocolType.Tls;
                }
                catch
                {
                    // 如果设置失败，继续使用默认值
                }

                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5); // 5秒超时
                    
                    // 检测已连接时的访问链接
                    var testUrl = Service.ifConnect ? "https://ip.sb" : "http://baidu.com";
                    // Only the status of the response is read. HttpClient follows redirects by
                    // default, so a redirected request is judged by the final status.
                    var response = await client.GetAsync(testUrl, cancellationToken);
                    
                    // 更新成功状态
                    Dispatcher.Invoke(() =>
                    {
                        // Any 2xx status is Success and any other status is Failed; connection
                        // errors go to the Unavailable handler instead.
                        if (response.IsSuccessStatusCode)
                        {
                            _webStatus = DetectionStatus.Success;
                            tb_web_status.Text = GetLocalizedString("wf_saas_available");
                            web_status_dot.Fill = new SolidColorBrush(Colors.Green);
                        }
                        else
                        {
                            _webStatus = DetectionStatus.Failed;
                            tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                            web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                        }
                    });
                }
            }
            catch (TaskCanceledException)
            {
                // 任务被取消
                if (!cancellationToken.IsCancellationRequested)
                {
                    // As in DetectCurrentIP, a cancellation without a token request is the
                    // five-second timeout and is shown as Failed.
                    Dispatcher.Invoke(() =>
                    {
                        _webStatus = DetectionStatus.Failed;
                        tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                        web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // 任务被取消
                if (!cancellationToken.IsCancellationRequested)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _webStatus = DetectionStatus.Failed;
                        tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                        web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                    });
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() =>
                {
                    // Any other exception, such as HttpRequestException for an unreachable host,
                    // gives Unavailable.
                    _webStatus = DetectionStatus.Unavailable;
                    tb_web_status.Text = GetLocalizedString("wf_saas_unavailable");
                    web_status_dot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red-500
                });
            }
        }

        /// <summary>
        /// 刷新节点显示
        /// </summary>
        private void RefreshNodeDisplay()
        {
            // 如果SelectVPN不为空但信息未加载，尝试从VpnList中查找完整信息
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id))
            {
                // Replaces Service.SelectVPN with the VpnList entry that has the same Id, so Name,
                // Info and Of_type come from the list. With no match, the current object is kept.
                if (Service.VpnList != null && Service.VpnList.Count > 0)
                {
                    var fullVPNInfo = Service.VpnList.FirstOrDefault(n => n.Id == Service.SelectVPN.Id);
                    if (fullVPNInfo != null)
                    {
                        Service.SelectVPN = fullVPNInfo;
                    }
                }
            }
            
            // 刷新节点显示
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Name))
            {
                tb_vpnname.Text = Service.SelectVPN.Name;
                tb_vpninfo.Text = Service.SelectVPN.Info ?? "";
                
                // 如果是企业版站点，显示规则列表
                if (Service.SelectVPN.Of_type == "site")
                {
                    // Site nodes get a fixed rule label and no config link. For other nodes
                    // tb_rulename is left untouched here, because LoadRuleList and
                    // UpdateRuleSelectionDisplay set that text.
                    tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                    tb_click_to_config.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            else
            {
                // 如果选中的节点显示"选择节点"，检查是否有下一个节点需要切换
                tb_vpnname.Text = GetLocalizedString("wf_saas_select_node");
                // Reached when no node is selected or its Name is empty. The stored
                // lc_select_server_id is then tried as a fallback selection from VpnList.
                tb_vpninfo.Text = "";
                
                if (Service.VpnList != null && Service.VpnList.Count > 0)
                {
                    // 如果lc_select_server_id有值，尝试设置为该节点
                    if (!string.IsNullOrEmpty(Service.lc_select_server_id))
                    {
                        // Example: with lc_select_server_id "42" and a VpnList entry whose Id is
                        // "42", that entry becomes Service.SelectVPN and is displayed. Without a
                        // match the select-node label stays.
                        var nextVPN = Service.VpnList.FirstOrDefault(n => n.Id == Service.lc_select_server_id);
                        if (nextVPN != null)
                        {
                            Service.SelectVPN = nextVPN;
                            tb_vpnname.Text = nextVPN.Name;
                            tb_vpninfo.Text = nextVPN.Info ?? "";
                            
                            // 如果是企业版站点，显示规则列表
                            if (nextVPN.Of_type == "site")
                            {
                                tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                                tb_click_to_config.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// 持续时间计时器 - 每秒更新
        /// </summary>
        private void DurationTimer_Tick(object sender, EventArgs e)
        {
            // 计算连接时长
            TimeSpan duration = DateTime.Now - _connectStartTime;
            
            // 使用时:分:秒格式
            tb_duration.Text = ((int)duration.TotalHours).ToString("00") + duration.ToString(@"\:mm\:ss"); // 超过 24 小时小时数继续累加
        }

        /// <summary>
        /// 更新协议显示
        /// </summary>
        private void UpdateProtocolDisplay()
        {
            // Without a selected node, the standard label is shown.
            if (Service.SelectVPN == null)
            {
                tb_protocol.Text = GetLocalizedString("wf_saas_protocol_standard");
                return;
            }

            // 获取协议字段
            string protocol = Service.SelectVPN.Of_pop_public_protocol?.ToLower() ?? "";
            
            // 根据协议类型显示
            switch (protocol)
            {
                // The protocol is lowercased before the switch, so "Trojan" and "TROJAN" both show
                // the trojan label and "SOCKS5" shows the socks5 label. Null, empty or any other
                // value shows the standard label.
                case "trojan":
                    tb_protocol.Text = GetLocalizedString("wf_saas_protocol_trojan");
                    break;
                case "socks5":
                    tb_protocol.Text = GetLocalizedString("wf_saas_protocol_socks5");
                    break;
                default:
                    tb_protocol.Text = GetLocalizedString("wf_saas_protocol_standard");
                    break;
            }
        }

        /// <summary>
        /// 启动连接中计时器
        /// </summary>
        private void StartConnectingTimer()
        {
            // Seconds restart at 0 on each attempt.
            _connectingSeconds = 0;
            
            // 创建连接中计时器
            if (_connectingTimer == null)
            {
                // The timer object is created once and then reused, so the Tick handler is
                // attached only once, however often connecting starts.
                _connectingTimer = new DispatcherTimer();
                _connectingTimer.Interval = TimeSpan.FromSeconds(1);
                _connectingTimer.Tick += ConnectingTimer_Tick;
            }
            _connectingTimer.Start();
            
            // 启动进度条动画
            StartProgressAnimation();
        }

        /// <summary>
        /// 停止连接中计时器
        /// </summary>
        private void StopConnectingTimer()
        {
            // Stopping the timer clears the connecting signal that UpdateConnectionStatus reads
            // through IsEnabled. Later status events can then paint the disconnected state again.
            if (_connectingTimer != null && _connectingTimer.IsEnabled)
            {
                _connectingTimer.Stop();
            }
            _connectingSeconds = 0;
            
            // 停止进度条动画
            StopProgressAnimation();
        }

        /// <summary>
        /// 启动进度条动画
        /// </summary>
        private void StartProgressAnimation()
        {
            // 显示进度条容器
            ProgressBar.Visibility = Visibility.Visible;
            
            // 启动进度条动画
            if (_glowAnimation == null)
            {
                // The storyboard is looked up in resources once and then cached; FindResource
                // throws if the key is absent.
                _glowAnimation = (Storyboard)FindResource("ProgressBarAnimation");
            }
            // Passing true for isControllable lets the later Stop(this) halt the storyboard.
            _glowAnimation.Begin(this, true);
        }

        /// <summary>
        /// 停止进度条动画
        /// </summary>
        private void StopProgressAnimation()
        {
            if (_glowAnimation != null)
            {
                // Stop uses the same containing object that was passed to Begin.
                _glowAnimation.Stop(this);
            }
            
            // 隐藏进度条容器
            ProgressBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 连接中计时器 - 每秒更新
        /// </summary>
        private void ConnectingTimer_Tick(object sender, EventArgs e)
        {
            // Example: after three ticks, the button shows the connecting text with any trailing
            // '.', '…' or '。' removed, followed by " 3s".
            _connectingSeconds++;
            
            // 更新按钮文字
            string baseText = GetLocalizedString("wf_saas_connecting").TrimEnd('.', '…', '。');
            SpeedButton.Content = $"{baseText} {_connectingSeconds}s";
        }

        /// <summary>
        /// 节点名称改变事件
        /// </summary>
        private void Service_NameChanged(object sender, NameChangedEventArgs e)
        {
            // Sets tb_status from the event, then UpdateConnectionStatus overwrites it: with the
            // connected label when Service.ifConnect is true, or with the disconnected label
            // unless an attempt is running. e.NewName stays visible only during a connection
            // attempt.
            Dispatcher.Invoke(() =>
            {
                // 更新状态文本
                tb_status.Text = e.NewName;
                
                // 更新连接状态显示
                UpdateConnectionStatus();
            });
        }

        /// <summary>
        /// 更新连接状态显示
        /// </summary>
        private void UpdateConnectionStatus()
        {
            // 检查是否正在连接中（计时器正在运行）
            bool isConnecting = (_connectingTimer != null && _connectingTimer.IsEnabled);
            
            // isConnecting covers the gap between DoConnect starting and Service.ifConnect
            // becoming true. Without it, a status event during an attempt would reset the button
            // to the connect label and clear the charts.
            if (Service.ifConnect)
            {
                // 已连接状态 - 显示断开按钮和时长
                SpeedButton.Content = GetLocalizedString("wf_saas_disconnect");
                status_dot.Fill = new SolidColorBrush(Colors.Green);
                tb_status.Text = GetLocalizedString("wf_saas_connected");
                
                // 启动持续时间计时
                if (!_durationTimer.IsEnabled)
                {
                    // The start time is taken only when the timer is off, so calling this again
                    // during a connection does not restart the duration.
                    _connectStartTime = DateTime.Now;
                    _durationTimer.Start();
                }
                
                // 设置流量动画可见性
                path_upload.Opacity = 0.3;
                // UpdateChart later overrides this 0.3: it sets each path to 1 once it has nonzero
                // data, or to 0 when every sample is zero.
                path_download.Opacity = 0.3;
            }
            else
            {
                // 未连接状态 - 只有不在连接中时才更新显示
                if (!isConnecting)
                {
                    // Skipped while connecting, so the button keeps its connecting text with
                    // seconds and the progress bar stays visible.
                    SpeedButton.Content = GetLocalizedString("wf_saas_connect");
                    status_dot.Fill = new SolidColorBrush(Color.FromRgb(209, 213, 219)); // Gray-300
                    tb_status.Text = GetLocalizedString("wf_saas_disconnected");
                    
                    // 停止持续时间计时
                    _durationTimer.Stop();
                    
                    // 重置持续时间显示
                    tb_duration.Text = "00:00:00";
                    
                    // 隐藏流量动画
                    path_upload.Opacity = 0;
                    path_download.Opacity = 0;
                    
                    // 清空历史数据
                    _uploadHistory.Clear();
                    // Clearing both histories makes the next connection's chart start from an
                    // empty series instead of continuing the old one.
                    _downloadHistory.Clear();
                }
            }
        }

        /// <summary>
        /// 流量更新事件
        /// </summary>
        private void Service_TrafficUpdated(object sender, TrafficUpdatedEventArgs e)
        {
            // The text fields update on every event. The charts update only when both speeds parse
            // as doubles with the current culture, so a non-numeric value on either side skips
            // both charts for that event.
            Dispatcher.Invoke(() =>
            {
                // 更新上传速度显示
                tb_trafficup.Text = e.UploadSpeed;
                tb_trafficupunit.Text = e.UploadUnit;

                // 更新下载速度显示
                tb_trafficdown.Text = e.DownloadSpeed;
                tb_trafficdownunit.Text = e.DownloadUnit;

                // 更新流量折线图
                if (double.TryParse(e.UploadSpeed, out double uploadValue) && 
                    double.TryParse(e.DownloadSpeed, out double downloadValue))
                {
                    // 根据单位转换数据值为统一基准（KB/s）
                    if (!string.IsNullOrEmpty(e.UploadUnit))
                    {
                        // Units are matched by substring after upper-casing. Example: "1.5" in
                        // "MB/s" becomes 1536, and "2" in "GB/s" becomes 2097152. A unit
                        // containing neither, such as "KB/s", leaves the number unchanged.
                        string unit = e.UploadUnit.ToUpper().Trim();
                        if (unit.Contains("MB"))
                            uploadValue *= 1024; // MB/s → KB/s
                        else if (unit.Contains("GB"))
                            uploadValue *= 1024 * 1024; // GB/s → KB/s
                    }
                    
                    if (!string.IsNullOrEmpty(e.DownloadUnit))
                    {
                        // Same conversion for the download side, so both charts share the KB/s
                        // scale.
                        string unit = e.DownloadUnit.ToUpper().Trim();
                        if (unit.Contains("MB"))
                            downloadValue *= 1024; // MB/s → KB/s
                        else if (unit.Contains("GB"))
                            downloadValue *= 1024 * 1024; // GB/s → KB/s
                    }

                    // 更新上传线路图
                    UpdateChart(path_upload, uploadValue, _uploadHistory);
                    
                    // 更新下载线路图
                    UpdateChart(path_download, downloadValue, _downloadHistory);
                }
            });
        }

        /// <summary>
        /// 更新流量折线图
        /// 使用最近20个数据点的最大值作为峰值，然后从下往上绘制折线
        /// </summary>
        private void UpdateChart(Path path, double newValue, List<double> history)
        {
            // 添加新数据点
            history.Add(newValue);
            
            // 保留最近的数据点
            if (history.Count > MaxDataPoints)
            {
                // One sample is added per call, so at most one needs removing to hold
                // MaxDataPoints (40). The oldest drops out and the series slides left.
                history.RemoveAt(0);
            }

            // 计算折线的几何图形
            if (history.Count > 1)
            {
                // 检查是否有有效数据（至少有一个大于0的数据点）
                bool hasValidData = history.Any(v => v > 0);
                
                // An all-zero series hides the path, because there is no nonzero peak to scale
                // against.
                if (!hasValidData)
                {
                    // 所有值为0，不显示曲线
                    path.Data = null;
                    path.Opacity = 0;
                    return;
                }
                
                // Opacity 1 replaces the 0.3 that UpdateConnectionStatus sets on connect.
                path.Opacity = 1;
                
                // 计算最近20个数据点的最大值作为峰值（如果不足20个，使用所有数据点）
                int recentDataCount = Math.Min(20, history.Count);
                double maxValue = 0;
                if (recentDataCount > 0)
                {
                    // 获取最近的数据点
                    var recentData = history.Skip(Math.Max(0, history.Count - recentDataCount));
                    // The peak comes from the newest 20 samples only, so an old spike does not
                    // flatten the current curve. Older samples above this peak can rise past the
                    // Y=10 line. Example: 30 samples whose last 20 lie in 0..50 give maxValue 50.
                    maxValue = recentData.Max();
                }
                
                // 如果峰值为0，使用整体最大值作为后备
                if (maxValue == 0)
                {
                    // Used when the newest 20 samples are all zero but older ones are not, so the
                    // curve scales to the overall peak.
                    maxValue = history.Max();
                }
                
                // 如果最大值仍然为0（理论上不会发生，因为已经检查过），避免除零
                if (maxValue == 0) maxValue = 1;

                // 创建折线几何
                PathGeometry geometry = new PathGeometry();
                PathFigure figure = new PathFigure();

                // 坐标系统标准化到 0-100 范围
                // - 横向范围：左边0，右边100
                // - 数据是从左往右排序的，最新的数据在右边
                double width = 100;
                double height = 100;
                // The x step assumes a full 40-point series: 100/39 ≈ 2.564. With fewer samples
                // the curve covers only the left part; for example, 10 samples end at x ≈ 23.1.
                double stepX = width / (MaxDataPoints - 1);  // 每个数据点的横坐标间隔
                
                // 从底部开始，左边0的位置（Y=100）
                double startY = height;
                
                // 设置路径起点
                figure.StartPoint = new Point(0, startY);

                // 绘制折线（从左往右绘制）
                // 计算所有数据点的坐标
                double topY = height * 0.1;     // 最大值位置：Y=10
                // Values map linearly into 10..90. This leaves a top margin for the peak and keeps
                // zero above the y=100 edge where the fill closes.
                double bottomY = height * 0.9;  // 数值0的位置：Y=90
                
                List<Point> points = new List<Point>();
                // Points are laid out left to right in history order, so the newest sample is
                // rightmost.
                for (int i = 0; i < history.Count; i++)
                {
                    double x = i * stepX;
                    // Example: maxValue 200 and a sample of 50 give 0.25, so y = 90 − 0.25 × 80 =
                    // 70.
                    double normalizedValue = history[i] / maxValue;
                    
                    // 计算数据点高度（从下往上）
                    // normalizedValue = 0 时，在 bottomY（Y=90）
                    // normalizedValue = 1 时，在 topY（Y=10）
                    double y = bottomY - normalizedValue * (bottomY - topY);
                    
                    points.Add(new Point(x, y));
                }
                
                // 绘制折线段（使用平滑曲线，使转折更平滑）
                if (points.Count >= 2)
                {
                    // 第一个点单独处理，作为曲线的起点
                    if (points.Count > 0)
                    {
                        // The first segment runs straight up from (0,100) to the first point and
                        // forms the left edge of the filled area.
                        figure.Segments.Add(new LineSegment(points[0], true));
                    }
                    
                    // 对于中间的点，使用贝塞尔曲线使转折更平滑
                    for (int i = 1; i < points.Count - 1; i++)
                    {
                        // Each interior point is reached by a cubic Bézier. Its first control
                        // point sits halfway along prev→mid; its second sits half of mid→next back
                        // from mid. Example: prev (0,90), mid (2.564,50) and next (5.128,10) put
                        // both control points at (1.282,70).
                        Point prev = points[i - 1];
                        Point mid = points[i];
                        Point next = points[i + 1];
                        
                        // 计算控制点，使曲线更平滑（使用切线方法）
                        // 控制点距离中点较近，使转折更平滑
                        double tension = 0.5; // 张力系数，0.5表示较平滑
                        
                        // 控制点1：从prev到mid的方向延伸
                        Point controlPoint1 = new Point(
                            prev.X + (mid.X - prev.X) * tension,
                            prev.Y + (mid.Y - prev.Y) * tension
                        );
                        
                        // 控制点2：从mid到next的方向延伸（反向）
                        Point controlPoint2 = new Point(
                            mid.X - (next.X - mid.X) * tension,
                            mid.Y - (next.Y - mid.Y) * tension
                        );
                        
                        // 使用三次贝塞尔曲线连接
                        figure.Segments.Add(new BezierSegment(
                            controlPoint1,
                            controlPoint2,
                            mid,
                            true));
                    }
                    
                    // 最后一个点单独处理
                    if (points.Count > 1)
                    {
                        // The stretch to the newest point is a straight line, so that sample is
                        // drawn exactly at its value.
                        figure.Segments.Add(new LineSegment(points[points.Count - 1], true));
                    }
                }

                // 连接到右边底部位置（Y=100）
                double rightBottomY = height;
                // Dropping to y=100 under the newest x, then returning to (0,100), closes the
                // outline so the path fills as an area.
                figure.Segments.Add(new LineSegment(new Point((history.Count - 1) * stepX, rightBottomY), true));
                
                // 闭合路径回到左边底部位置（Y=100）
                figure.Segments.Add(new LineSegment(new Point(0, startY), true));

                geometry.Figures.Add(figure);
                // A new geometry is built on every update and replaces the previous one instead of
                // editing it.
                path.Data = geometry;
            }
            else
            {
                // 数据点不足，不显示曲线
                path.Data = null;
                // A single sample cannot form a line, so the path stays hidden until the second
                // event.
                path.Opacity = 0;
            }
        }

        /// <summary>
        /// 节点选择按钮点击事件
        /// </summary>
        private void bd_node_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Node changes are refused while connected; the user gets the need-to-stop message
            // instead.
            if (Service.ifConnect)
            {
                WF_OKView nb = new WF_OKView()
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStop"),
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                nb.ShowDialog();
                return;
            }

            // Modal window. The handler is attached before showing, so a selection made in the
            // window reaches NodeWindow_NodeSelected.
            WF_NodeWindow vw = new WF_NodeWindow();
            vw.Owner = System.Windows.Window.GetWindow(this);
            vw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            vw.NodeSelected += new WF_NodeWindow.NodeSelectedHandler(NodeWindow_NodeSelected);
            vw.ShowDialog();
        }

        /// <summary>
        /// 节点选择事件
        /// </summary>
        private void NodeWindow_NodeSelected(VPNClass value)
        {
            // A null value changes nothing.
            if (value != null)
            {
                // Updates the in-memory selection, the remembered id and the labels, then writes
                // the id into the stored credential for Service.username.
                Service.SelectVPN = value;
                Service.lc_select_server_id = value.Id;
                tb_vpnname.Text = value.Name;
                tb_vpninfo.Text = value.Info ?? "";

                // 保存到凭据
                CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                // Load, modify, save: the whole credential item is written back with its other
                // fields as loaded.
                userCredential.Server = value.Id;
                CredentialStore.SaveUserCredential(userCredential);

                // 如果是企业版站点，清空SaaSRulePackageList并显示规则配置
                if (value.Of_type == "site")
                {
                    tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                    tb_click_to_config.Visibility = Visibility.Collapsed;

                    // 清空SaaSRulePackageList，因为企业版站点使用不同的规则机制
                    if (Service.SaaSRulePackageList != null)
                    {
                        // Emptied so the rule count and the rule dialog no longer reflect the
                        // previous node's packages.
                        Service.SaaSRulePackageList.Clear();
                    }
                }

                // 如果已连接，重新获取规则并刷新配置
                if (Service.ifConnect)
                {
                    // 重置检测状态（规则配置成功后重新检测）
                    ResetDetectionStatus();
                    
                    // 先获取并显示该节点的规则
                    if (Service.saas_rule_only == 1 && !string.IsNullOrEmpty(value.Saas_Id) && value.Of_type != "site")
                    {
                        // In SaaS mode with a Saas_Id, rules are fetched for the new node before
                        // the core config is rebuilt; LoadRuleListAndPost does both in that order.
                        LoadRuleListAndPost();
                    }
                    else
                    {
                        if (value.Of_type != "site")
                        {
                            // LoadRuleList returns after handing Service.GetRuleList a callback.
                            // Nothing here waits for that callback before ConfigCoreYaml runs.
                            LoadRuleList();
                        }
                        
                        // ConfigCoreYaml followed by PostCoreYaml applies the new node. Whatever
                        // either reports, detection restarts three seconds later, so the IP, DNS
                        // and web checks reflect the new route.
                        Service.ConfigCoreYaml(msg_Config =>
                        {
                            switch (msg_Config.State)
                            {
                                case MsgState.Susuccess:
                                {
                                    Service.PostCoreYaml(msg_Post =>
                                    {
                                        switch (msg_Post.State)
                                        {
                                            case MsgState.Susuccess:
                                            {
                                                // clearYaml runs after a post attempt, and then the
                                                // delayed detection follows. Task.Delay's
                                                // continuation runs on the thread pool with
                                                // TaskScheduler.Default, so Dispatcher.Invoke is
                                                // needed before UI fields are touched.
                                                Service.clearYaml();
                                                // 延后执行检测，避免用户登录时系统繁忙
                                                Task.Delay(3000).ContinueWith(_ =>
                                                {
                                                    Dispatcher.Invoke(() =>
                                                    {
                                                        StartConnectionInfoDetection();
                                                    });
                                                }, TaskScheduler.Default);
                                                break;
                                            }

                                            // A post failure takes the same path as a post
                                            // success.
                                            case MsgState.Error:
                                            {
                                                Service.clearYaml();
                                                // 延后执行检测，避免用户登录时系统繁忙
                                                Task.Delay(3000).ContinueWith(_ =>
                                                {
                                                    Dispatcher.Invoke(() =>
                                                    {
                                                        StartConnectionInfoDetection();
                                                    });
                                                }, TaskScheduler.Default);
                                                break;
                                            }
                                        }
                                    });
                                    break;
                                }

                                // A config failure skips posting and clearYaml but still reruns
                                // detection.
                                case MsgState.Error:
                                {
                                    // 延后执行检测，避免用户登录时系统繁忙
                                    Task.Delay(3000).ContinueWith(_ =>
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            StartConnectionInfoDetection();
                                        });
                                    }, TaskScheduler.Default);
                                    break;
                                }
                            }
                        });
                    }
                }
                else
                {
                    // 未连接，只重新加载规则列表
                    if (value.Of_type != "site")
                    {
                        // When disconnected, only the rule list is reloaded, and site nodes skip
                        // even that.
                        LoadRuleList();
                    }
                }
            }
        }

        /// <summary>
        /// 规则选择按钮点击事件
        /// </summary>
        private void bd_rule_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same rule as node selection: rules cannot be changed while connected.
            if (Service.ifConnect)
            {
                WF_OKView nb = new WF_OKView()
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStop"),
                    Owner = Window.GetWindow(this)
                };
                nb.ShowDialog();
                return;
            }

            // 如果是企业版站点，不允许配置规则
            if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site")
            {
                // Site nodes offer no rule dialog.
                return;
            }

            // saas_rule_only 1 opens the package dialog wired to SaaSRulePackageSelected; any
            // other value opens it wired to RuleSelected.
            if (Service.saas_rule_only == 1)
            {
                // 转换为列表以避免并发
                List<CyleNor.Config.SaaSRulePackage> rulePackages = null;
                try
                {
                    if (Service.SaaSRulePackageList != null)
                    {
                        // ToList copies the list, so the checks below work on a stable snapshot.
                        // InvalidOperationException means the list changed during the copy, and
                        // the click is dropped.
                        rulePackages = Service.SaaSRulePackageList.ToList();
                    }
                }
                catch (InvalidOperationException)
                {
                    // 列表正在被修改，静默处理
                    return;
                }
                
                // 如果正在加载规则或没有规则包，不打开窗口
                if (Service.isLoadingRule || rulePackages == null || rulePackages.Count == 0)
                {
                    // The dialog stays closed while Service.isLoadingRule is set or no package
                    // exists.
                    return;
                }
                
                // 打开规则选择窗口
                RuleSelectionWindow vw = new RuleSelectionWindow();
                vw.Owner = Window.GetWindow(this);
                vw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Only the package event is hooked in this mode, so RuleWindow_RuleSelected is not
                // called from this dialog.
                vw.SaaSRulePackageSelected += RuleWindow_SaaSRulePackageSelected;
                vw.ShowDialog();
            }
            else
            {
                // A null or empty RuleList makes the click do nothing.
                if (Service.RuleList != null && Service.RuleList.Count > 0)
                {
                    // 打开规则选择窗口
                    RuleSelectionWindow vw = new RuleSelectionWindow();
                    vw.Owner = Window.GetWindow(this);
                    vw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    vw.RuleSelected += RuleWindow_RuleSelected;
                    vw.ShowDialog();
                }
            }
        }

        /// <summary>
        /// 规则选择事件
        /// </summary>
        private void RuleWindow_RuleSelected(RuleClass rule)
        {
            if (rule != null)
            {
                // Mirrors node selection: the in-memory rule, the remembered id and the label
                // change, then the Rule_id field of the stored credential is updated.
                Service.SelectRule = rule;
                Service.lc_select_rule_id = rule.Id;
                tb_rulename.Text = rule.Name;

                // 保存到凭据
                CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                // The whole credential item is loaded, changed and saved back.
                userCredential.Rule_id = rule.Id;
                CredentialStore.SaveUserCredential(userCredential);
            }
        }

        /// <summary>
        /// SaaS规则包选择事件（SAAS版本策略批量类型）
        /// </summary>
        private void RuleWindow_SaaSRulePackageSelected(CyleNor.Config.SaaSRulePackage rulePackage)
        {
            // 更新显示（已选/总数）
            UpdateRuleSelectionDisplay();
            
            // 保存未选中的规则ID列表（本地）
            SaveUnselectedRules();

            // 如果已连接，重新生成Yaml并刷新
            if (Service.ifConnect)
            {
                // 重置检测状态（规则配置成功后重新检测）
                ResetDetectionStatus();
                
                // The count label and the unselected-rule list are refreshed first, before this
                // point. When connected, the core config is then regenerated with the new
                // selection, and detection restarts three seconds later whatever ConfigCoreYaml or
                // PostCoreYaml report.
                Service.ConfigCoreYaml(msg_Config =>
                {
                    switch (msg_Config.State)
                    {
                        case MsgState.Susuccess:
                        {
                            Service.PostCoreYaml(msg_Post =>
                            {
                                switch (msg_Post.State)
                                {
                                    case MsgState.Susuccess:
                                    {
                                        // Same sequence as in NodeWindow_NodeSelected: clearYaml
                                        // only after a post attempt, then a thread-pool delay
                                        // marshalled back to the UI thread.
                                        Service.clearYaml();
                                        // 延后执行检测，避免用户登录时系统繁忙
                                        Task.Delay(3000).ContinueWith(_ =>
                                        {
                                            Dispatcher.Invoke(() =>
                                            {
                                                StartConnectionInfoDetection();
                                            });
                                        }, TaskScheduler.Default);
                                        break;
                                    }
                                    case MsgState.Error:
                                    {
                                        Service.clearYaml();
                                        // 延后执行检测，避免用户登录时系统繁忙
                                        Task.Delay(3000).ContinueWith(_ =>
                                        {
                                            Dispatcher.Invoke(() =>
                                            {
                                                StartConnectionInfoDetection();
                                            });
                                        }, TaskScheduler.Default);
                                        break;
                                    }
                                }
                            });
                            break;
                        }
                        // A config failure still restarts detection but skips posting and
                        // clearYaml.
                        case MsgState.Error:
                        {
                            // 延后执行检测，避免用户登录时系统繁忙
                            Task.Delay(3000).ContinueWith(_ =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    StartConnectionInfoDetection();
                                });
                            }, TaskScheduler.Default);
                            break;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 更新规则选择显示（显示已选/总数）
        /// </summary>
        private void UpdateRuleSelectionDisplay()
        {
            // 转换为列表以避免并发
            List<CyleNor.Config.SaaSRulePackage> rulePackages = null;
            // Snapshot copy as in bd_rule_MouseDown; a concurrent change skips this refresh and
            // leaves the label as it was.
            try
            {
                if (Service.SaaSRulePackageList != null)
                {
                    rulePackages = Service.SaaSRulePackageList.ToList();
                }
            }
            catch (InvalidOperationException)
            {
                // 列表正在被修改，跳过本次更新
                return;
            }

            // 如果saas_rule_only为1，只在规则未加载完成时隐藏
            if (Service.saas_rule_only == 1)
            {
                // In SaaS mode, having no packages hides the config link and shows the plain rule
                // label.
                if (rulePackages == null || rulePackages.Count == 0)
                {
                    tb_click_to_config.Visibility = Visibility.Collapsed;
                    tb_rulename.Text = GetLocalizedString("wf_saas_rule");
                    return;
                }
                else
                {
                    tb_click_to_config.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // In the other mode the link is shown even when no packages exist.
                tb_click_to_config.Visibility = Visibility.Visible;
            }

            // 更新显示（已选/总数）
            if (rulePackages == null || rulePackages.Count == 0)
            {
                tb_rulename.Text = GetLocalizedString("wf_saas_rule");
                return;
            }

            // Example: five packages, three of them with ISSelected true, give the rule label
            // followed by " (3/5)".
            int totalCount = rulePackages.Count;
            int selectedCount = rulePackages.Count(r => r.ISSelected);
            tb_rulename.Text = GetLocalizedString("wf_saas_rule") + $" ({selectedCount}/{totalCount})";
        }

        /// <summary>
        /// 保存未选中的规则ID列表到本地
        /// </summary>
        private void SaveUnselectedRules()
        {
            // Stores the complement of the selection: each package that is not selected and whose
            // Rule_Black is not 1 is stored by Rule_ID. The list is written both to
            // Service.unselectedSaaSRules and to the user's credential. Exceptions are swallowed.
            try
            {
                // 转换为列表以避免并发
                List<CyleNor.Config.SaaSRulePackage> rulePackages = null;
                try
                {
                    if (Service.SaaSRulePackageList != null)
                    {
                        rulePackages = Service.SaaSRulePackageList.ToList();
                    }
                }
                catch (InvalidOperationException)
                {
                    // 列表正在被修改，跳过本次保存
                    return;
                }
                
                // With no packages nothing is written, so a previously saved list survives an
                // empty or unloaded package list.
                if (rulePackages == null || rulePackages.Count == 0)
                {
                    return;
                }

                // 收集未选中的规则ID列表
                var unselectedRuleIds = rulePackages
                    .Where(r => !r.ISSelected && r.Rule_Black != 1) // 排除黑名单规则
                    .Select(r => r.Rule_ID)
                    .ToList();

                // 用 | 拼接成字符串
                string unselectedRules = string.Join("|", unselectedRuleIds);

                // 同时更新当前页面的 Service.unselectedSaaSRules
                Service.unselectedSaaSRules = unselectedRules;

                // 保存到本地凭证
                CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                // Example: unselected IDs 3 and 7 plus a blacklisted 9 give "3|7". When every
                // package is selected, the empty string is written.
                userCredential.UnselectedSaaSRules = unselectedRules;
                CredentialStore.SaveUserCredential(userCredential);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 供外部调用更新节点显示的方法
        /// </summary>
        public void UpdateNodeDisplay(string nodeName)
        {
            // Callable from any thread. The label takes the given name, while the info line still
            // comes from Service.SelectVPN.
            Dispatcher.Invoke(() =>
            {
                tb_vpnname.Text = nodeName;
                tb_vpninfo.Text = Service.SelectVPN?.Info ?? "";
            });
        }

        /// <summary>
        /// 供外部调用更新规则显示为企业版站点规则
        /// </summary>
        public void UpdateRuleDisplayForSiteNode()
        {
            // Same display as a site node gets in RefreshNodeDisplay, plus emptying
            // SaaSRulePackageList on the UI thread.
            Dispatcher.Invoke(() =>
            {
                tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                tb_click_to_config.Visibility = Visibility.Collapsed;
                // 清空SaaSRulePackageList，因为企业版站点使用不同的规则机制
                Service.SaaSRulePackageList.Clear();
            });
        }

        /// <summary>
        /// 供外部调用刷新节点的方法
        /// </summary>
        public void RefreshNode()
        {
            // Public entry to RefreshNodeDisplay. It sets TextBlocks directly, so it must run on
            // the UI thread.
            RefreshNodeDisplay();
        }

        /// <summary>
        /// 供外部调用刷新规则显示的方法
        /// 支持重试机制，确保SelectedVPN被正确恢复
        /// </summary>
        public void RefreshRuleDisplay()
        {
            // Copies the stored credential token into Service before rules load, so GetRuleList
            // uses it as a Bearer token. A failed credential load leaves the current token.
            try
            {
                CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                if (!string.IsNullOrEmpty(userCredential.Token))
                {
                    Service.user_token = userCredential.Token;
                    Service.user_token_type = "Bearer";
                }
            }
            catch (Exception)
            {

            }

            // 如果saas_rule_only为1，必须确保SelectVPN已选择节点才能加载规则
            if (Service.saas_rule_only == 1)
            {
                // 验证当前选择的节点是否在节点列表中
                if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id))
                {
                    // A selected node that is no longer in VpnList is replaced by an empty
                    // VPNClass, so it is not used to fetch rules.
                    if (Service.VpnList != null && Service.VpnList.Count > 0)
                    {
                        var currentNode = Service.VpnList.FirstOrDefault(n => n.Id == Service.SelectVPN.Id);
                        if (currentNode == null)
                        {
                            // 节点不在列表中，清除选择
                            Service.SelectVPN = new VPNClass();
                            Service.lc_select_server_id = "";
                            tb_vpnname.Text = GetLocalizedString("wf_saas_select_node");
                            tb_vpninfo.Text = "";
                        }
                    }
                }

                // 检查是否有节点
                if (Service.SelectVPN == null || string.IsNullOrEmpty(Service.SelectVPN.Saas_Id))
                {
                    // 还没有选择节点，先重试检查
                    System.Windows.Threading.DispatcherTimer checkTimer = new System.Windows.Threading.DispatcherTimer();
                    // Polls every 500 ms, for at most 10 ticks (about five seconds), until a node
                    // with a Saas_Id is selected, then loads rules. The DispatcherTimer runs on
                    // the calling thread's dispatcher.
                    checkTimer.Interval = TimeSpan.FromMilliseconds(500);
                    // checkCount is captured by the lambda, so each call gets its own counter and
                    // its own timer.
                    int checkCount = 0;
                    
                    checkTimer.Tick += (s, e) =>
                    {
                        // The counter goes up before the check, so the tenth tick is the last one.
                        checkCount++;
                        
                        // 检查节点是否已设置
                        if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Saas_Id))
                        {
                            // 验证节点是否在列表中
                            if (Service.VpnList != null && Service.VpnList.Count > 0)
                            {
                                // A node that appears but is not in VpnList ends the wait: the
                                // selection is cleared and default labels are shown.
                                var currentNode = Service.VpnList.FirstOrDefault(n => n.Id == Service.SelectVPN.Id);
                                if (currentNode == null)
                                {
                                    // 节点不在列表中，清除选择并停止等待
                                    Service.SelectVPN = new VPNClass();
                                    Service.lc_select_server_id = "";
                                    checkTimer.Stop();
                                    tb_vpnname.Text = GetLocalizedString("wf_saas_select_node");
                                    tb_vpninfo.Text = "";
                                    tb_rulename.Text = GetLocalizedString("wf_saas_rule");
                                    return;
                                }
                            }
                            
                            // The timer stops before LoadRuleList, so rules load only once even if
                            // another tick was due.
                            checkTimer.Stop();
                            LoadRuleList();
                        }
                        else if (checkCount >= 10) // 最多5秒
                        {
                            // Ten ticks without a node: the wait gives up and shows the plain rule
                            // label.
                            checkTimer.Stop();
                            // 没有节点，显示默认状态
                            tb_rulename.Text = GetLocalizedString("wf_saas_rule");
                        }
                    };
                    checkTimer.Start();
                }
                else
                {
                    // 已有节点，直接加载
                    LoadRuleList();
                }
            }
            else
            {
                // saas_rule_only不为1，直接加载
                LoadRuleList();
            }
        }

        /// <summary>
        /// 加载规则列表
        /// </summary>
        private void LoadRuleList()
        {
            // 尝试从VpnList中刷新SelectVPN的完整信息
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id) && Service.VpnList != null && Service.VpnList.Count > 0)
            {
                // Same VpnList refresh as RefreshNodeDisplay, so the Of_type check below uses the
                // list's data.
                var fullVPN = Service.VpnList.FirstOrDefault(n => n.Id == Service.SelectVPN.Id);
                if (fullVPN != null)
                {
                    Service.SelectVPN = fullVPN;
                }
            }

            // 如果已选择企业版站点，隐藏规则配置链接
            if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site")
            {
                tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                tb_click_to_config.Visibility = Visibility.Collapsed;
                return;
            }

            // 确保使用最新的 token（可能在首次加载时还未设置）
            try
            {
                // The token is reloaded only when it is empty or not marked Bearer; an existing
                // Bearer token is kept.
                if (string.IsNullOrEmpty(Service.user_token) || Service.user_token_type != "Bearer")
                {
                    CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                    if (!string.IsNullOrEmpty(userCredential.Token))
                    {
                        Service.user_token = userCredential.Token;
                        Service.user_token_type = "Bearer";
                    }
                }
            }
            catch (Exception) { }

            // Dispatcher.Invoke runs the callback's work on the UI thread whichever thread Service
            // uses. The site check is repeated inside because the node can change while the
            // request is out.
            Service.GetRuleList(msgRule =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // 如果企业版站点，不显示普通节点规则
                    if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site")
                    {
                        return;
                    }

                    // On success, SaaS mode shows the package count instead of a rule name; the
                    // other mode picks one rule.
                    if (msgRule.State == MsgState.Susuccess)
                    {
                        // 对于SAAS版本策略批量类型（saas_rule_only == 1）
                        if (Service.saas_rule_only == 1)
                        {
                            // 显示已选/总数
                            UpdateRuleSelectionDisplay();
                            return;
                        }

                        // 显示配置链接（PC普通版本策略类型）
                        tb_click_to_config.Visibility = Visibility.Visible;

                        // 自动选择第一个规则
                        bool foundSelectedRule = false;

                        // 先尝试找到已选择的规则
                        if (!string.IsNullOrEmpty(Service.lc_select_rule_id))
                        {
                            // The remembered lc_select_rule_id is tried first. Example: with "5"
                            // remembered and rules 3, 5 and 8, rule 5 is shown and selected.
                            foreach (var rule in Service.RuleList)
                            {
                                if (rule.Id == Service.lc_select_rule_id)
                                {
                                    tb_rulename.Text = rule.Name;
                                    Service.SelectRule = rule;
                                    foundSelectedRule = true;
                                    break;
                                }
                            }
                        }

                        // 如果没找到已选择的规则，选择第一个
                        if (!foundSelectedRule && Service.RuleList.Count > 0)
                        {
                            // Fallback to the first rule, whose id becomes the remembered one; an
                            // empty RuleList selects nothing.
                            tb_rulename.Text = Service.RuleList[0].Name;
                            Service.SelectRule = Service.RuleList[0];
                            Service.lc_select_rule_id = Service.RuleList[0].Id;
                        }
                    }
                    else if (!Service.isLoadingRule)
                    {
                        // A non-success reply shows the error label only when
                        // Service.isLoadingRule is clear.
                        tb_rulename.Text = GetLocalizedString("wf_saas_rule_error");
                    }
                });
            });
        }

        /// <summary>
        /// 加载规则列表并重新配置（用于切换节点后）
        /// </summary>
        private void LoadRuleListAndPost()
        {
            // 如果当前SelectVPN没有更多信息，尝试从VpnList中查找
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id))
            {
                if (Service.VpnList != null && Service.VpnList.Count > 0)
                {
                    // Same VpnList refresh as in LoadRuleList.
                    var fullVPNInfo = Service.VpnList.FirstOrDefault(n => n.Id == Service.SelectVPN.Id);
                    if (fullVPNInfo != null)
                    {
                        Service.SelectVPN = fullVPNInfo;
                    }
                }
            }

            // 如果是企业版站点，直接处理，不加载规则列表
            if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site")
            {
                tb_rulename.Text = GetLocalizedString("wf_saas_enterprise_site_rule");
                tb_click_to_config.Visibility = Visibility.Collapsed;
                return;
            }

            // 确保使用最新的 token（可能在首次加载时还未设置）
            try
            {
                if (string.IsNullOrEmpty(Service.user_token) || Service.user_token_type != "Bearer")
                {
                    CredentialItem userCredential = CredentialStore.LoadUserCredential(Service.username);
                    if (!string.IsNullOrEmpty(userCredential.Token))
                    {
                        Service.user_token = userCredential.Token;
                        Service.user_token_type = "Bearer";
                    }
                }
            }
            catch (Exception) { }

            // Like LoadRuleList, but once rules arrive the core config is regenerated and posted,
            // and detection is restarted. MsgState.Next adds a wait for a background load.
            Service.GetRuleList(msgRule =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site")
                    {
                        return;
                    }

                    // Next means loading continues elsewhere. This branch polls on a thread-pool
                    // task until Service.isLoadingRule clears, then configures.
                    if (msgRule.State == MsgState.Next)
                    {
                        // 当前是后台加载，需要等待isLoadingRule变为false
                        Task.Run(async () =>
                        {
                            // 等待isLoadingRule变为false（最多等待60秒）
                            int elapsedMs = 0;
                            // Checks every 100 ms for at most 60000 ms, that is 600 checks. On
                            // timeout the config still runs with whatever rules are present.
                            while (Service.isLoadingRule && elapsedMs < 60000)
                            {
                                await Task.Delay(100);
                                elapsedMs += 100;
                            }

                            if (Service.isLoadingRule)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    // 超时但继续执行后续操作
                                });
                            }

                            // 规则已加载，重新配置和连接
                            Dispatcher.Invoke(() =>
                            {
                                // 重新配置和连接
                                Service.ConfigCoreYaml(msg_Config =>
                                {
                                    switch (msg_Config.State)
                                    {
                                        case MsgState.Susuccess:
                                        {
                                            Service.PostCoreYaml(msg_Post =>
                                            {
                                                switch (msg_Post.State)
                                                {
                                                    case MsgState.Susuccess:
                                                    {
                                                        Service.clearYaml();
                                                        // 延后执行检测，避免用户登录时系统繁忙
                                                        Task.Delay(3000).ContinueWith(_ =>
                                                        {
                                                            Dispatcher.Invoke(() =>
                                                            {
                                                                StartConnectionInfoDetection();
                                                            });
                                                        }, TaskScheduler.Default);
                                                        break;
                                                    }
                                                    case MsgState.Error:
                                                    {
                                                        Service.clearYaml();
                                                        // 延后执行检测，避免用户登录时系统繁忙
                                                        Task.Delay(3000).ContinueWith(_ =>
                                                        {
                                                            Dispatcher.Invoke(() =>
                                                            {
                                                                StartConnectionInfoDetection();
                                                            });
                                                        }, TaskScheduler.Default);
                                                        break;
                                                    }
                                                }
                                            });
                                            break;
                                        }
                                        case MsgState.Error:
                                        {
                                            // 延后执行检测，避免用户登录时系统繁忙
                                            Task.Delay(3000).ContinueWith(_ =>
                                            {
                                                Dispatcher.Invoke(() =>
                                                {
                                                    StartConnectionInfoDetection();
                                                });
                                            }, TaskScheduler.Default);
                                            break;
                                        }
                                    }
                                });
                            });
                        });
                    }
                    else if (msgRule.State == MsgState.Susuccess)
                    {
                        // In SaaS mode a success updates the count, then reconfigures only if no
                        // load is running.
                        if (Service.saas_rule_only == 1)
                        {
                            // SAAS 规则只生效的逻辑
                            // 即使加载出错也不显示错误消息（用户手动会重试）
                            try
                            {
                                // Display errors are swallowed, so they cannot stop the
                                // reconfiguration below.
                                UpdateRuleSelectionDisplay();
                            }
                            catch (Exception) { }

                            // 重新配置和连接
                            if (!Service.isLoadingRule)
                            {
                                // Unlike the Next branch, no wait happens here; while
                                // Service.isLoadingRule is set, no reconfiguration takes place.
                                Service.ConfigCoreYaml(msg_Config =>
                                {
                                    switch (msg_Config.State)
                                    {
                                        case MsgState.Susuccess:
                                        {
                                            Service.PostCoreYaml(msg_Post =>
                                            {
                                                switch (msg_Post.State)
                                                {
                                                    case MsgState.Susuccess:
                                                    {
                                                        Service.clearYaml();
                                                        // 延后执行检测，避免用户登录时系统繁忙
                                                        Task.Delay(3000).ContinueWith(_ =>
                                                        {
                                                            Dispatcher.Invoke(() =>
                                                            {
                                                                StartConnectionInfoDetection();
                                                            });
                                                        }, TaskScheduler.Default);
                                                        break;
                                                    }
                                                    case MsgState.Error:
                                                    {
                                                        Service.clearYaml();
                                                        // 延后执行检测，避免用户登录时系统繁忙
                                                        Task.Delay(3000).ContinueWith(_ =>
                                                        {
                                                            Dispatcher.Invoke(() =>
                                                            {
                                                                StartConnectionInfoDetection();
                                                            });
                                                        }, TaskScheduler.Default);
                                                        break;
                                                    }
                                                }
                                            });
                                            break;
                                        }
                                        case MsgState.Error:
                                        {
                                            // 延后执行检测，避免用户登录时系统繁忙
                                            Task.Delay(3000).ContinueWith(_ =>
                                            {
                                                Dispatcher.Invoke(() =>
                                                {
                                                    StartConnectionInfoDetection();
                                                });
                                            }, TaskScheduler.Default);
                                            break;
                                        }
                                    }
                                });
                            }
                        }
                        else
                        {
                            // 非 SAAS 规则逻辑
                            tb_click_to_config.Visibility = Visibility.Visible;

                            // Outside SaaS mode only the rule selection is restored, as in
                            // LoadRuleList, with no reconfiguration.
                            bool foundSelectedRule = false;
                            if (!string.IsNullOrEmpty(Service.lc_select_rule_id))
                            {
                                foreach (var rule in Service.RuleList)
                                {
                                    if (rule.Id == Service.lc_select_rule_id)
                                    {
                                        tb_rulename.Text = rule.Name;
                                        Service.SelectRule = rule;
                                        foundSelectedRule = true;
                                        break;
                                    }
                                }
                            }

                            if (!foundSelectedRule && Service.RuleList.Count > 0)
                            {
                                tb_rulename.Text = Service.RuleList[0].Name;
                                Service.SelectRule = Service.RuleList[0];
                                Service.lc_select_rule_id = Service.RuleList[0].Id;
                            }
                        }
                    }
                    else if (!Service.isLoadingRule)
                    {
                        // Same rule as LoadRuleList: the error label appears only when
                        // Service.isLoadingRule is clear.
                        tb_rulename.Text = GetLocalizedString("wf_saas_rule_error");
                    }
                });
            });
        }

        /// <summary>
        /// 检查Sock连接
        /// </summary>
        private bool CheckSockConnected()
        {
            // sing-box 模式 - 直接检查 sing-box 进程
            if (Service.UseSingBox)
            {
                // 直接检查 sing-box 进程是否存活（最可靠的方式）
                return SingBoxCore.IsRunning;
            }
            // Mihomo/Clash 的 TUN 模式 - 检查是否存在描述中包含 "Meta Tunnel" 的网卡
            else if (Service.TunMode)
            {
                // UseSingBox is checked first, so TunMode matters only when it is false. In TUN
                // mode up to 7 scans run, with a 2-second sleep after each miss, so the worst case
                // is about 14 seconds before false. These blocking sleeps are why DoConnect calls
                // this inside Task.Run.
                for (int i = 0; i < 7; i++)
                {
                    foreach (var netcard in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Substring match on the adapter description; the first matching interface
                        // returns true at once.
                        if (netcard.Description.Contains("Meta Tunnel"))
                        {
                            return true;
                        }
                    }
                    Thread.Sleep(2000);
                }
                return false;
            }
            // 代理模式，直接设置系统代理
            else
            {
                // Proxy mode has no adapter to wait for. After a fixed 2-second pause the system
                // proxy is switched on and true is returned without further checks.
                Thread.Sleep(2000);
                Service.EnableSystemProxy();
                return true;
            }
        }

        /// <summary>
        /// 速度/连接/断开按钮点击事件
        /// </summary>
        private void SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            // 如果未连接
            if (!Service.ifConnect)
            {
                // A null Id stops here with a prompt, and DoConnect is not started.
                if (Service.SelectVPN.Id == null)
                {
                    // 未选择节点
                    WF_OKView nb = new WF_OKView()
                    {
                        DialogContent = GetLocalizedString("wf_saas_select_node_first"),
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    nb.ShowDialog();
                    return;
                }

                // 人脸核验检查（连接前）- 如果未完成验证，弹窗提示
                if (!Service.FaceVerified)
                {
                    // When Service.FaceVerified is false, verification comes first. DoConnect runs
                    // from the success callback, and the cancel callback leaves the page idle.
                    FaceVerifyHelper.CheckBeforeConnect(Window.GetWindow(this), () =>
                    {
                        // 验证成功后继续连接
                        DoConnect();
                    }, () =>
                    {
                        // 用户取消验证，什么都不做
                    });
                    return;
                }

                // Verification already done, so the connection starts at once.
                DoConnect();
            }
            // 如果已连接
            else
            {
                // 询问是否断开
                WF_OKCancelView vw = new WF_OKCancelView()
                {
                    DialogContent = GetLocalizedString("wf_saas_confirm_disconnect"),
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                vw.ShowDialog();

                // Disconnect proceeds only when the dialog's isSelect is true after the modal
                // dialog returns.
                if (vw.isSelect)
                {
                    // The button is disabled with the stopping label until the UI block below
                    // re-enables it.
                    SpeedButton.Content = GetLocalizedString("wf_saas_stopping");
                    SpeedButton.IsEnabled = false;

                    // Teardown runs off the UI thread. Exceptions are swallowed, but the UI update
                    // after the try still runs, so the page returns to the disconnected display
                    // either way.
                    Task.Run(() =>
                    {
                        try
                        {
                            // 断开前打印当前节点信息（名称 + ID）
                            Service.AddManualLog("INFO", $"断开连接 - 节点: {Service.SelectVPN?.Name ?? "未知"} (ID: {Service.SelectVPN?.Id ?? "未知"})");
                            
                            // ifConnect is cleared after StopSockConnection returns and before the
                            // status update, so UpdateConnectionStatus takes its disconnected
                            // branch.
                            Service.StopSockConnection();
                            Service.ifConnect = false;

                            // 代理模式，需要关闭系统代理
                            if (!Service.TunMode)
                            {
                                // CheckSockConnected enables the system proxy only in its last
                                // branch; here the proxy is disabled whenever TunMode is false.
                                Service.DisableSystemProxy();
                            }

                            // checkDNS runs after the proxy change, both here and in DoConnect's
                            // failed-connection teardown.
                            Service.checkDNS();
                        }
                        catch (Exception)
                        {

                        }

                        // 更新UI
                        Dispatcher.Invoke(() =>
                        {
                            // The connecting timer is off at this point, so the disconnected
                            // branch stops the duration timer, resets its text and clears the
                            // charts.
                            UpdateConnectionStatus();
                            
                            // 重置检测状态（断开后重新检测）
                            ResetDetectionStatus();
                            
                            // The button is re-enabled before the delayed detection, which starts
                            // three seconds later on its own.
                            SpeedButton.IsEnabled = true;
                            
                            // OV_Status gets the same disconnected text that the page shows.
                            Service.OV_Status = GetLocalizedString("wf_saas_disconnected");
                            
                            // 延后执行检测，避免断开时系统繁忙
                            Task.Delay(3000).ContinueWith(_ =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    StartConnectionInfoDetection();
                                });
                            }, TaskScheduler.Default);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// 执行连接
        /// </summary>
        private void DoConnect()
        {
            // The button stays disabled for the whole attempt. Every outcome below, success or any
            // failure, re-enables it and stops the connecting timer.
            SpeedButton.Content = GetLocalizedString("wf_saas_connecting");
            SpeedButton.IsEnabled = false;
            
            // 启动连接中计时器
            StartConnectingTimer();

            // The chain starts on the thread pool. Each Service call reports through a callback,
            // and every UI change goes through Dispatcher.Invoke.
            Task.Run(() =>
            {
                // Order: device check, node info, a new session key with the socket connection,
                // then CheckSockConnected. A failure at any step shows that step's message and
                // ends the chain.
                Service.UserAppDeviceCheck(msgCheck =>
                {
                    if (msgCheck.State == MsgState.Susuccess)
                    {
                        // Node info is fetched only after the device check succeeds; the protocol
                        // label is refreshed from the returned node before connecting.
                        Service.GetNodeinfo(msgInfo =>
                        {
                            if (msgInfo.State == MsgState.Susuccess)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    UpdateProtocolDisplay();
                                });
                                // A fresh session key is stored on Service before each socket
                                // connection, and only after node info succeeded.
                                Service.app_session = Service.SessionKeyGenerator.GenerateSessionKey();
                                Service.DoSockConnection(msgVpn =>
                                {
                                    if (msgVpn.State == MsgState.Susuccess)
                                    {
                                        Task.Run(() =>
                                        {
                                            // CheckSockConnected can block for seconds, so it runs
                                            // on its own thread-pool task before the result is
                                            // marshalled back.
                                            bool isConnected = CheckSockConnected();
                                            Dispatcher.Invoke(() =>
                                            {
                                                // The connecting timer stops before ifConnect is
                                                // set. The duration timer is started in this branch,
                                                // because UpdateConnectionStatus is not called on
                                                // this path.
                                                if (isConnected)
                                                {
                                                    // 停止连接中计时器
                                                    StopConnectingTimer();
                                                    
                                                    // From here on, status events take the connected
                                                    // branch of UpdateConnectionStatus.
                                                    Service.ifConnect = true;
                                                    Service.StartTrafficCheck();
                                                    SpeedButton.Content = GetLocalizedString("wf_saas_disconnect");
                                                    SpeedButton.IsEnabled = true;
                                                    Service.OV_Status = GetLocalizedString("wf_saas_connected");

                                                    // 连接成功后立即打印当前节点信息
                                                    Service.AddManualLog("INFO", $"连接成功 - 节点: {Service.SelectVPN?.Name ?? "未知"} (ID: {Service.SelectVPN?.Id ?? "未知"})");

                                                    // 异步清除 Yaml
                                                    Task.Run(() => { try { Service.clearYaml(); } catch (Exception) { } });

                                                    // 重置并开始检测连接信息
                                                    ResetDetectionStatus();
                                                    
                                                    // 延迟3秒开始检测连接信息，避免启动时CPU高峰导致连接断开
                                                    Task.Delay(3000).ContinueWith(_ =>
                                                    {
                                                        Dispatcher.Invoke(() =>
                                                        {
                                                            StartConnectionInfoDetection();
                                                        });
                                                    }, TaskScheduler.Default);

                                                    // 启动实时调试监控
                                                    Task.Run(() => { Service.StartDebugRealTimeMonitoring(); });
                                                    
                                                    // 开始计时（在UI线程上）
                                                    if (!_durationTimer.IsEnabled)
                                                    {
                                                        // Guarded like UpdateConnectionStatus, so a status
                                                        // event that already started the timer keeps its
                                                        // start time.
                                                        _connectStartTime = DateTime.Now;
                                                        _durationTimer.Start();
                                                    }
                                                }
                                                else
                                                {
                                                    // 停止连接中计时器
                                                    StopConnectingTimer();
                                                    
                                                    // 连接失败，清除 Yaml
                                                    Service.clearYaml();

                                                    // 断开连接
                                                    SpeedButton.Content = GetLocalizedString("wf_saas_stopping");
                                                    SpeedButton.IsEnabled = false;

                                                    // The liveness check failed although the socket
                                                    // reported success. The connection is torn down on
                                                    // the UI thread in the same order as a user
                                                    // disconnect: stop, system proxy off outside TUN
                                                    // mode, then DNS check.
                                                    Service.StopSockConnection();

                                                    // 代理模式，需要关闭系统代理
                                                    if (!Service.TunMode)
                                                    {
                                                        Service.DisableSystemProxy();
                                                    }

                                                    Service.checkDNS();

                                                    SpeedButton.IsEnabled = true;
                                                    Service.OV_Status = GetLocalizedString("wf_saas_disconnected");

                                                    // Ends on the connect label; the dialog text comes
                                                    // from Service.sockConnectError.
                                                    SpeedButton.Content = GetLocalizedString("wf_saas_connect");

                                                    // 显示失败信息
                                                    WF_OKView vw = new WF_OKView()
                                                    {
                                                        DialogContent = Service.sockConnectError,
                                                        Owner = Window.GetWindow(this),
                                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                                    };
                                                    vw.ShowDialog();
                                                }
                                            });
                                        });
                                    }
                                    else
                                    {
                                        // Sock连接失败
                                        Dispatcher.Invoke(() =>
                                        {
                                            // 停止连接中计时器
                                            StopConnectingTimer();
                                            
                                            // Socket connection failure: no teardown, only the
                                            // timer and button are reset and the message from
                                            // msgVpn is shown.
                                            SpeedButton.Content = GetLocalizedString("wf_saas_connect");
                                            SpeedButton.IsEnabled = true;

                                            WF_OKView vw = new WF_OKView()
                                            {
                                                DialogContent = msgVpn.Message,
                                                Owner = Window.GetWindow(this),
                                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                                            };
                                            vw.ShowDialog();
                                        });
                                    }
                                });
                            }
                            else
                            {
                                // 获取节点信息失败
                                Dispatcher.Invoke(() =>
                                {
                                    // 停止连接中计时器
                                    StopConnectingTimer();
                                    
                                    // Node info failure: the same recovery, showing
                                    // msgInfo.Message.
                                    SpeedButton.Content = GetLocalizedString("wf_saas_connect");
                                    SpeedButton.IsEnabled = true;

                                    WF_OKView vw = new WF_OKView()
                                    {
                                        DialogContent = msgInfo.Message,
                                        Owner = Window.GetWindow(this),
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    };
                                    vw.ShowDialog();
                                });
                            }
                        });
                    }
                    else
                    {
                        // 设备检查失败
                        Dispatcher.Invoke(() =>
                        {
                            // 停止连接中计时器
                            StopConnectingTimer();
                            
                            // Device check failure: the same recovery, showing msgCheck.Message.
                            SpeedButton.Content = GetLocalizedString("wf_saas_connect");
                            SpeedButton.IsEnabled = true;

                            WF_OKView vw = new WF_OKView()
                            {
                                DialogContent = msgCheck.Message,
                                Owner = Window.GetWindow(this),
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };
                            vw.ShowDialog();
                        });
                    }
                });
            });
        }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        private string GetLocalizedString(string key)
        {
            // Each call builds a new ResourceDictionary and loads the language file for
            // Service.applang, using zh-CN when it is empty. Example: "en-US" loads
            // lang/Resources.en-US.xaml.
            string currentLang = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
            ResourceDictionary resourceDict = new ResourceDictionary();

            Uri resourceUri = new Uri($"lang/Resources.{currentLang}.xaml", UriKind.Relative);

            try
            {
                resourceDict.Source = resourceUri;
                // An absent key or a non-string value returns the key itself, so unknown keys
                // appear verbatim on screen.
                return resourceDict[key] as string ?? key;
            }
            catch (Exception)
            {
                // A language file that cannot be loaded also yields the key.
                return key;
            }
        }

        /// <summary>
        /// 语言切换时刷新所有本地化文本
        /// </summary>
        public void RefreshLocalizedText()
        {
            // Rebuilds every language-dependent text after a switch: status, node, rule, labels,
            // protocol and the three checks. Detection results are relabelled from the status
            // fields, not rerun.
            try
            {
                // 刷新静态文本
                Dispatcher.Invoke(() =>
                {
                    // 更新断开按钮文本（如果已连接状态）
                    UpdateConnectionStatus();
                    
                    // 更新节点名称
                    if (Service.SelectVPN == null || string.IsNullOrEmpty(Service.SelectVPN.Name))
                    {
                        // The node name is replaced only when no node is selected; a selected
                        // node's Name stays as shown.
                        tb_vpnname.Text = GetLocalizedString("wf_saas_select_node");
                        tb_vpninfo.Text = "";
                    }
                    else
                    {
                        // 更新节点信息
                        tb_vpninfo.Text = Service.SelectVPN.Info ?? "";
                    }
                    
                    // 更新规则名称
                    if (Service.saas_rule_only == 1)
                    {
                        // SAAS规则：显示已选/总数
                        UpdateRuleSelectionDisplay();
                    }
                    else if (Service.SelectRule != null && !string.IsNullOrEmpty(Service.SelectRule.Name))
                    {
                        // 普通规则：显示选中的规则名称
                        tb_rulename.Text = Service.SelectRule.Name;
                    }
                    else if (Service.RuleList != null && Service.RuleList.Count > 0)
                    {
                        // 尝试查找已选择的规则
                        if (!string.IsNullOrEmpty(Service.lc_select_rule_id))
                        {
                            // Shows the remembered rule, else the first one. This affects the
                            // display only; Service.SelectRule is not changed.
                            var selectedRule = Service.RuleList.FirstOrDefault(r => r.Id == Service.lc_select_rule_id);
                            if (selectedRule != null)
                            {
                                tb_rulename.Text = selectedRule.Name;
                            }
                            else
                            {
                                // 没有找到，显示第一个规则
                                tb_rulename.Text = Service.RuleList[0].Name;
                            }
                        }
                        else
                        {
                            // 没有选择规则，显示第一个规则
                            tb_rulename.Text = Service.RuleList[0].Name;
                        }
                    }
                    else
                    {
                        // 没有可用规则，显示默认文本
                        tb_rulename.Text = GetLocalizedString("wf_saas_rule_error");
                    }
                    
                    // 更新 TextBlock 文本
                    tb_duration_label.Text = GetLocalizedString("wf_saas_duration");
                    // Static labels are set here because they have no state of their own to derive
                    // from.
                    tb_protocol_label.Text = GetLocalizedString("wf_saas_protocol");
                    
                    // 更新协议文本
                    UpdateProtocolDisplay();
                    
                    // 更新IP地址检测状态文本
                    switch (_ipStatus)
                    {
                        // Labels come from the status fields, which is why each detector sets the
                        // field and the text together.
                        case DetectionStatus.Success:
                            if (!string.IsNullOrEmpty(_currentIPAddress))
                            {
                                tb_current_ip.Text = _currentIPAddress;
                            }
                            else
                            {
                                // 如果成功但IP为空，显示检测中
                                tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                            }
                            break;
                        case DetectionStatus.Detecting:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                            break;
                        case DetectionStatus.Failed:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_current_ip.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                        case DetectionStatus.NotStarted:
                        default:
                            // 如果IP地址已经是有效的IP格式，说明检测已经成功，不应该重置
                            if (System.Text.RegularExpressions.Regex.IsMatch(tb_current_ip.Text, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$"))
                            {
                                // IP地址已经有效，更新状态但不重置IP地址
                                _currentIPAddress = tb_current_ip.Text;
                                // Adopting the text keeps later language switches showing the same
                                // address through the Success branch.
                                _ipStatus = DetectionStatus.Success;
                            }
                            else
                            {
                                // NotStarted状态：重置为检测中状态
                                tb_current_ip.Text = GetLocalizedString("wf_saas_detecting");
                            }
                            break;
                    }
                    
                    // 更新DNS可用性检测状态文本
                    switch (_dnsStatus)
                    {
                        case DetectionStatus.Detecting:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                            break;
                        case DetectionStatus.Success:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_available");
                            break;
                        case DetectionStatus.Failed:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_dns_status.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                        // With no status yet, the current text is matched against Chinese and
                        // English result words, and the status is derived from it. The branches
                        // are tested in order and the first match wins.
                        case DetectionStatus.NotStarted:
                        default:
                            // 如果文本已经是检测结果（如"可用"、"失败"等），说明检测已经完成，应该更新状态
                            string currentDnsText = tb_dns_status.Text;
                            // Example: the text "Available" sets Success and is then redrawn in
                            // the current language.
                            if (currentDnsText == "可用" || currentDnsText == "Available" || currentDnsText.Contains("可用") || currentDnsText.Contains("Available"))
                            {
                                _dnsStatus = DetectionStatus.Success;
                                tb_dns_status.Text = GetLocalizedString("wf_saas_available");
                            }
                            else if (currentDnsText == "失败" || currentDnsText == "Failed" || currentDnsText.Contains("失败") || currentDnsText.Contains("Failed"))
                            {
                                _dnsStatus = DetectionStatus.Failed;
                                tb_dns_status.Text = GetLocalizedString("wf_saas_failed");
                            }
                            else if (currentDnsText == "不可用" || currentDnsText == "Unavailable" || currentDnsText.Contains("不可用") || currentDnsText.Contains("Unavailable"))
                            {
                                _dnsStatus = DetectionStatus.Unavailable;
                                tb_dns_status.Text = GetLocalizedString("wf_saas_unavailable");
                            }
                            else if (currentDnsText == "测试中" || currentDnsText == "Testing" || currentDnsText.Contains("测试") || currentDnsText.Contains("Testing"))
                            {
                                _dnsStatus = DetectionStatus.Detecting;
                                tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                            }
                            else
                            {
                                // 默认显示检测中
                                tb_dns_status.Text = GetLocalizedString("wf_saas_testing");
                            }
                            break;
                    }
                    
                    // 更新Web访问检测状态文本
                    switch (_webStatus)
                    {
                        case DetectionStatus.Detecting:
                            tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                            break;
                        case DetectionStatus.Success:
                            tb_web_status.Text = GetLocalizedString("wf_saas_available");
                            break;
                        case DetectionStatus.Failed:
                            tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                            break;
                        case DetectionStatus.Unavailable:
                            tb_web_status.Text = GetLocalizedString("wf_saas_unavailable");
                            break;
                        // Same text-based recovery as for DNS above.
                        case DetectionStatus.NotStarted:
                        default:
                            // 如果文本已经是检测结果（如"可用"、"失败"等），说明检测已经完成，应该更新状态
                            string currentWebText = tb_web_status.Text;
                            if (currentWebText == "可用" || currentWebText == "Available" || currentWebText.Contains("可用") || currentWebText.Contains("Available"))
                            {
                                _webStatus = DetectionStatus.Success;
                                tb_web_status.Text = GetLocalizedString("wf_saas_available");
                            }
                            else if (currentWebText == "失败" || currentWebText == "Failed" || currentWebText.Contains("失败") || currentWebText.Contains("Failed"))
                            {
                                _webStatus = DetectionStatus.Failed;
                                tb_web_status.Text = GetLocalizedString("wf_saas_failed");
                            }
                            else if (currentWebText == "不可用" || currentWebText == "Unavailable" || currentWebText.Contains("不可用") || currentWebText.Contains("Unavailable"))
                            {
                                _webStatus = DetectionStatus.Unavailable;
                                tb_web_status.Text = GetLocalizedString("wf_saas_unavailable");
                            }
                            else if (currentWebText == "测试中" || currentWebText == "Testing" || currentWebText.Contains("测试") || currentWebText.Contains("Testing"))
                            {
                                _webStatus = DetectionStatus.Detecting;
                                tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                            }
                            else
                            {
                                // 默认显示检测中
                                tb_web_status.Text = GetLocalizedString("wf_saas_testing");
                            }
                            break;
                    }
                });
            }
            catch (Exception)
            {

            }
        }

    }
}
