/*
 * A WPF page that shows connection statistics taken from Service: counts per category, a TCP/UDP
 * donut ring, and the top ten targets ranked by connection count or by bytes. Every redraw goes
 * through UpdateStatisticsDisplay, which is reached from three paths: a one-second
 * DispatcherTimer, the Service.LogStatisticsUpdated event passed to the dispatcher, and user
 * actions such as sort changes or clearing. Loaded and Unloaded pair the event subscription with
 * starting and stopping the timer, so a page taken out of the visual tree stops refreshing, and a
 * second Loaded only resumes without repeating setup. The on/off switch for statistics is stored
 * per user through CredentialStore and sent to Service. Most handlers swallow exceptions, so a
 * failed refresh leaves the previous values on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNor.Functions;

namespace CyleNor.Controls
{
    public partial class LogsPage : UserControl
    {
        /// <summary>
        /// Runs on the UI thread once a second. Loaded starts it and Unloaded stops it, so the
        /// display can be up to one second stale even when no update event arrives.
        /// </summary>
        private DispatcherTimer refreshTimer;
        /// <summary>
        /// Becomes true only after the first Loaded pass finishes without an exception. Later
        /// Loaded events take the short resume path instead.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Mirrors both the toggle and the stored value. It is written to Service and to the
        /// credential store, and UpdateToggleSwitchUI reads it to choose the status text.
        /// </summary>
        private bool _isStatisticsEnabled = true; // 默认启用
        /// <summary>
        /// Chooses which Service ranking fills the target list and whether values are shown as byte
        /// sizes. Only the two sort click handlers change it.
        /// </summary>
        private bool _targetSortByBytes = false; // 目标列表排序: false=按连接数，true=按流量

        /// <summary>
        /// Subscribes before the page is loaded, so events can arrive while the named controls are
        /// still null. UpdateStatisticsDisplay handles that by returning early.
        /// </summary>
        public LogsPage()
        {
            InitializeComponent();
            // 使用预约方式，以便能够取消注册
            Service.LogStatisticsUpdated += OnLogStatisticsUpdated;

            // 创建刷新定时器
            refreshTimer = new DispatcherTimer();
            // One second sets the refresh rate that applies when no update event is raised.
            refreshTimer.Interval = TimeSpan.FromSeconds(1);
            refreshTimer.Tick += RefreshTimer_Tick;

            // Loaded can fire again for the same instance when the page is added back to a tree,
            // which is why the handler checks _isInitialized.
            this.Loaded += LogsPage_Loaded;
            this.Unloaded += LogsPage_Unloaded;
        }

        private void LogsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // 防止重复初始化
            if (_isInitialized)
            {
                // 重新初始化时避免重复注册并刷新状态
                Service.LogStatisticsUpdated -= OnLogStatisticsUpdated;
                // Unloaded has already removed the handler, so -= does nothing in that case, but
                // it ensures the following += leaves exactly one subscription. Without it, a
                // duplicate would queue two redraws per event.
                Service.LogStatisticsUpdated += OnLogStatisticsUpdated;
                UpdateStatisticsDisplay();
                refreshTimer.Start(); // 卸载时停了定时器，重新加载时恢复
                return;
            }
            
            // If anything throws, _isInitialized stays false and the next Loaded retries the full
            // setup.
            try
            {
                // 确保控件已经初始化
                if (txtTcpCount == null)
                {
                    // 延迟执行，等待XAML完全加载
                    this.Dispatcher.BeginInvoke(new Action(() => LogsPage_Loaded(sender, e)), 
                        System.Windows.Threading.DispatcherPriority.Loaded);
                    // The same handler runs again with the same arguments once the dispatcher has
                    // processed the queued Loaded-priority work.
                    return;
                }

                // 加载保存的统计开关状态
                _isStatisticsEnabled = LoadStatisticsEnabledState();
                // Service learns the stored state before the first statistics are drawn.
                Service.SetLogStatisticsEnabled(_isStatisticsEnabled);
                
                // 设置ToggleSwitch的初始状态
                if (tbLogStatistics != null)
                {
                    // If this changes the value, WPF raises Checked or Unchecked, which saves the
                    // same state again and sends it to Service again.
                    tbLogStatistics.IsChecked = _isStatisticsEnabled;
                }
                
                // 更新ToggleSwitch的显示状态
                UpdateToggleSwitchUI();

                // 初始化排序切换UI
                UpdateSortToggleUI();

                // 订阅日志统计更新事件（使用预约方式，确保可经反注册）
                Service.LogStatisticsUpdated -= OnLogStatisticsUpdated;
                // The constructor already subscribed. Removing and then adding keeps a single
                // handler instead of two.
                Service.LogStatisticsUpdated += OnLogStatisticsUpdated;

                // 初始化统计显示
                UpdateStatisticsDisplay();

                // 初始化日志状态
                UpdateLogStatus();

                // The timer is started before the flag is set, so an exception on this path still
                // leaves the page uninitialized.
                refreshTimer.Start();
                _isInitialized = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removing the handler stops Service from holding a reference to this page through the
        /// event and stops redraws from being queued while the page is off screen.
        /// </summary>
        private void LogsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 取消订阅事件
            Service.LogStatisticsUpdated -= OnLogStatisticsUpdated;
            refreshTimer?.Stop();
        }

        /// <summary>
        /// Swallows any exception so one failed redraw leaves the timer ticking.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                UpdateStatisticsDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The event may be raised on a thread other than the UI thread. BeginInvoke queues the
        /// redraw without blocking the caller, and each event in a burst queues its own redraw.
        /// </summary>
        private void OnLogStatisticsUpdated(object sender, EventArgs e)
        {
            // 在主线程执行更新，使用安全写法避免空/并发问题
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    UpdateStatisticsDisplay();
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Redraws the counters, percentages, donut and target list from one snapshot, so all of
        /// them on screen come from the same call to GetLogStatistics.
        /// </summary>
        private void UpdateStatisticsDisplay()
        {
            try
            {
                // The snapshot is fetched before the control check, so Service is queried even on
                // an early return.
                var stats = Service.GetLogStatistics();

                // 控件未就绪时直接返回
                if (txtTcpCount == null || txtUdpCount == null || txtSaasCount == null || txtPopCount == null ||
                    txtDirectCount == null || txtRejectCount == null || txtErrorCount == null ||
                    txtTotalInCircle == null || txtTcpPercent == null || txtUdpPercent == null || targetList == null)
                {
                    // Returning here means the same call that feeds the counters would otherwise
                    // touch null controls.
                    return;
                }

                // 更新统计文本
                txtTcpCount.Text = stats.TcpCount.ToString("N0");
                txtUdpCount.Text = stats.UdpCount.ToString("N0");
                txtSaasCount.Text = stats.SaasCount.ToString("N0");
                txtPopCount.Text = stats.PopCount.ToString("N0");
                txtDirectCount.Text = stats.DirectCount.ToString("N0");
                txtRejectCount.Text = stats.RejectCount.ToString("N0");
                txtErrorCount.Text = stats.ErrorCount.ToString("N0");

                // 更新总数显示
                var totalCount = stats.TotalCount;
                txtTotalInCircle.Text = totalCount.ToString("N0");

                // 只统计TCP和UDP的百分比
                if (totalCount > 0)
                {
                    // These are computed only when totalCount is positive, so the percentage
                    // methods are never called with an empty total.
                    double tcpPercent = stats.GetTcpPercent();
                    double udpPercent = stats.GetUdpPercent();
                    
                    // F1 rounds to one decimal, for example 66.666 becomes "66.7%".
                    txtTcpPercent.Text = $"{tcpPercent:F1}%";
                    txtUdpPercent.Text = $"{udpPercent:F1}%";
                    
                    // 更新环形统计扇区
                    UpdateDonutChart(tcpPercent, udpPercent);
                }
                else
                {
                    txtTcpPercent.Text = "0%";
                    txtUdpPercent.Text = "0%";
                    
                    // A sweep of zero is not above the 0.1 degree threshold, so both arcs are
                    // collapsed.
                    UpdateDonutChart(0, 0);
                }

                // 更新流量分布
                UpdateTargetDistribution(stats);

                // 更新日志状态显示
                UpdateLogStatus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Draws the TCP arc clockwise from the top, then starts the UDP arc where TCP ends, so the
        /// two arcs sit end to end. For example, 60% and 40% give a TCP sweep of 216 degrees and a
        /// UDP arc from 216 degrees sweeping 144 degrees, which closes the ring.
        /// </summary>
        private void UpdateDonutChart(double tcpPercent, double udpPercent)
        {
            try
            {
                var pathTcp = this.FindName("pathTcp") as Path;
                var pathUdp = this.FindName("pathUdp") as Path;
                if (pathTcp == null || pathUdp == null) return;

                // Calculate TCP path (starting from -90 degrees)
                double tcpSweep = (tcpPercent / 100.0) * 360.0;
                // Sweeps of 0.1 degree or less are hidden instead of drawn as slivers. tcpSweep is
                // still used as the UDP start angle even when the TCP arc is hidden.
                if (tcpSweep > 0.1)
                {
                    // The centre (100,100) and radius 80 are in the path's own coordinates, so the
                    // ring spans 20 to 180 on both axes.
                    var geometry = CreateSectorPath(100, 100, 80, 0, tcpSweep);
                    pathTcp.Data = geometry;
                    pathTcp.Visibility = Visibility.Visible;
                }
                else
                {
                    pathTcp.Visibility = Visibility.Collapsed;
                }

                // Calculate UDP path
                double udpSweep = (udpPercent / 100.0) * 360.0;
                if (udpSweep > 0.1)
                {
                    var geometry = CreateSectorPath(100, 100, 80, tcpSweep, udpSweep);
                    pathUdp.Data = geometry;
                    pathUdp.Visibility = Visibility.Visible;
                }
                else
                {
                    pathUdp.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a ring segment between the outer radius and 72% of it. Angles are in degrees
        /// measured clockwise from twelve o'clock.
        /// </summary>
        private System.Windows.Media.Geometry CreateSectorPath(double centerX, double centerY, double radius, double startAngle, double sweepAngle)
        {
            // A zero or negative sweep gives an empty geometry, so callers can pass zero without a
            // special case.
            if (sweepAngle <= 0) return System.Windows.Media.Geometry.Empty;

            // With radius 80, the inner radius is 57.6, so the ring is 22.4 units thick.
            double innerRadiusRatio = 0.72;
            double innerRadius = radius * innerRadiusRatio;

            // Special case: 360 degree full circle
            if (sweepAngle >= 359.9)
            {
                // A single arc cannot draw a full circle because its start and end points
                // coincide. From 359.9 degrees upward, the inner ellipse is cut out of the outer
                // one instead.
                var outerEllipse = new EllipseGeometry(new Rect(centerX - radius, centerY - radius, radius * 2, radius * 2));
                var innerEllipse = new EllipseGeometry(new Rect(centerX - innerRadius, centerY - innerRadius, innerRadius * 2, innerRadius * 2));
                return new CombinedGeometry(GeometryCombineMode.Exclude, outerEllipse, innerEllipse);
            }

            // Convert angles to radians
            // Note: WPF coordinate system, Y axis is downward.
            // 0 degree is right. We want start at top (-90 degrees).
            double startRad = (startAngle - 90) * Math.PI / 180.0;
            double endRad = (startAngle + sweepAngle - 90) * Math.PI / 180.0;

            // Calculate point coordinates
            double startX = centerX + radius * Math.Cos(startRad);
            double startY = centerY + radius * Math.Sin(startRad);
            
            double endX = centerX + radius * Math.Cos(endRad);
            double endY = centerY + radius * Math.Sin(endRad);

            double innerStartX = centerX + innerRadius * Math.Cos(startRad);
            double innerStartY = centerY + innerRadius * Math.Sin(startRad);
            
            double innerEndX = centerX + innerRadius * Math.Cos(endRad);
            double innerEndY = centerY + innerRadius * Math.Sin(endRad);

            var figure = new PathFigure();
            figure.StartPoint = new Point(startX, startY);

            // The large-arc flag picks the longer of the two possible arcs between the points.
            // Without it, a 216 degree sweep would draw the short 144 degree way.
            bool isLargeArc = sweepAngle > 180;

            // Outer arc
            figure.Segments.Add(new ArcSegment(new Point(endX, endY), new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, false));
            
            // Line to inner end point
            figure.Segments.Add(new LineSegment(new Point(innerEndX, innerEndY), false));
            
            // Inner arc (counter clockwise back to start)
            figure.Segments.Add(new ArcSegment(
                new Point(innerStartX, innerStartY), 
                new Size(innerRadius, innerRadius), 
                0, isLargeArc, SweepDirection.Counterclockwise, false));
            
            // Line back to start point (implied by IsClosed)
            figure.IsClosed = true;

            var group = new PathGeometry();
            group.Figures.Add(figure);
            return group;
        }

        /// <summary>
        /// Rebuilds the whole target list on every redraw, up to ten rows from the current ranking.
        /// </summary>
        private void UpdateTargetDistribution(CyleNor.Config.LogStatistics stats)
        {
            try
            {
                if (targetList == null) return;

                // Clearing first means rows never pile up across the one-second refreshes.
                targetList.Children.Clear();

                // 按当前排序方式获取目标列表
                var topTargets = new List<KeyValuePair<string, long>>();
                if (_targetSortByBytes)
                {
                    topTargets = stats.GetTopTargetsByBytes(10);
                }
                else
                {
                    // The count ranking is copied into KeyValuePair<string, long> so that both
                    // branches fill the same list type.
                    foreach (var kv in stats.GetTopTargets(10))
                    {
                        topTargets.Add(new KeyValuePair<string, long>(kv.Key, kv.Value));
                    }
                }

                // An empty ranking shows one localized placeholder line instead of bars.
                if (topTargets.Count == 0)
                {
                    var noDataText = new TextBlock
                    {
                        Text = GetLocalizedString("wf_log_stat_no_data"),
                        Foreground = new SolidColorBrush(System.Windows.Media.Colors.Gray),
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 20, 0, 0)
                    };
                    targetList.Children.Add(noDataText);
                    return;
                }

                // 找到最大值用于计算进度条宽度
                long maxValue = topTargets.Max(x => x.Value);

                // 为每个目标添加项目
                foreach (var target in topTargets)
                {
                    var targetItem = CreateTargetBarItem(target.Key, target.Value, maxValue, _targetSortByBytes);
                    targetList.Children.Add(targetItem);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 点击「连接数」排序按钮
        /// </summary>
        private void SortByConn_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The early return skips a redraw when this mode is already active.
            if (_targetSortByBytes == false) return; // 已是连接数排序
            _targetSortByBytes = false;
            UpdateSortToggleUI();
            // Redraws at once so the new ranking shows without waiting for the next tick.
            UpdateStatisticsDisplay();
        }

        /// <summary>
        /// 点击「流量」排序按钮
        /// </summary>
        private void SortByBytes_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same as the connection-count handler, but switches the list to byte totals formatted
            // by FormatBytes.
            if (_targetSortByBytes == true) return; // 已是流量排序
            _targetSortByBytes = true;
            UpdateSortToggleUI();
            UpdateStatisticsDisplay();
        }

        /// <summary>
        /// 更新排序切换按钮UI
        /// </summary>
        private void UpdateSortToggleUI()
        {
            try
            {
                // The brushes below are only applied once the XAML sort elements exist.
                if (txtSortConn == null || txtSortBytes == null) return;

                txtSortConn.Text = GetLocalizedString("wf_log_stat_sort_conn");
                txtSortBytes.Text = GetLocalizedString("wf_log_stat_sort_traffic");

                // New brushes are built on each call. The active button gets a blue fill with
                // white text, and the other is cleared to transparent with gray text.
                var activeBlue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
                var activeWhite = Brushes.White;
                var inactiveGray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));

                if (_targetSortByBytes)
                {
                    // 按流量排序激活
                    btnSortBytes.Background = activeBlue;
                    txtSortBytes.Foreground = activeWhite;
                    btnSortConn.Background = Brushes.Transparent;
                    txtSortConn.Foreground = inactiveGray;
                }
                else
                {
                    // 按连接数排序激活
                    btnSortConn.Background = activeBlue;
                    txtSortConn.Foreground = activeWhite;
                    btnSortBytes.Background = Brushes.Transparent;
                    txtSortBytes.Foreground = inactiveGray;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Steps up in units of 1024. For example, 1023 gives "1023 B", 1536 gives "1.5 KB", and
        /// 5368709120 gives "5.00 GB". Anything larger stays in GB, and the decimals follow the
        /// current culture.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("F1") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("F1") + " MB";
            double gb = mb / 1024.0;
            return gb.ToString("F2") + " GB";
        }

        /// <summary>
        /// Builds one card with the target name and value on top and a bar whose filled share is
        /// value divided by maxValue.
        /// </summary>
        private FrameworkElement CreateTargetBarItem(string target, long value, long maxValue, bool isBytes)
        {
            var container = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var itemPanel = new StackPanel();

            // 目标标签行
            var labelGrid = new Grid();
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The value column is fixed at 76 units. The name takes the rest, is cut off with an
            // ellipsis and shows its full text in a tooltip.
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

            var targetLabel = new TextBlock
            {
                Text = target,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E293B")),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = target
            };
            Grid.SetColumn(targetLabel, 0);
            labelGrid.Children.Add(targetLabel);

            var valueLabel = new TextBlock
            {
                Text = isBytes ? FormatBytes(value) : value.ToString("N0"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B")),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(valueLabel, 1);
            labelGrid.Children.Add(valueLabel);

            itemPanel.Children.Add(labelGrid);

            // 进度条背景
            double barWidth = maxValue > 0 ? value * 100.0 / maxValue : 0;
            // Clamped so the second column's star width cannot go negative.
            if (barWidth > 100) barWidth = 100;

            var progressBarBackground = new Border
            {
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB")),
                CornerRadius = new CornerRadius(4),
                Height = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var progressGrid = new Grid();
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barWidth, GridUnitType.Star) });
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - barWidth, 0), GridUnitType.Star) });

            var progressBar = new Border
            {
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")),
                CornerRadius = new CornerRadius(4),
                Height = 8,
                MinWidth = barWidth > 0 ? 4 : 0
            };
            Grid.SetColumn(progressBar, 0);
            progressGrid.Children.Add(progressBar);

            progressBarBackground.Child = progressGrid;
            itemPanel.Children.Add(progressBarBackground);

            container.Child = itemPanel;
            return container;
        }

        private void UpdateLogStatus()
        {
        }

        /// <summary>
        /// Resets the counters in Service and redraws at once instead of waiting for the timer.
        /// </summary>
        private void btnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 禁用确认对话框，直接清空
                Service.ResetLogStatistics();
                UpdateStatisticsDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        private string GetLocalizedString(string key)
        {
            try
            {
                // GetWindow returns null when the page is not yet in a window, and the window
                // lookups are then skipped.
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    // Lookup order is the window's merged dictionaries, then the window's own
                    // resources, then this control's resources, then the application. The first
                    // non-empty string found wins.
                    foreach (ResourceDictionary dict in window.Resources.MergedDictionaries)
                    {
                        if (dict.Contains(key))
                        {
                            var value = dict[key] as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
                        }
                    }
                    
                    if (window.Resources.Contains(key))
                    {
                        var value = window.Resources[key] as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
                
                if (this.Resources.Contains(key))
                {
                    var value = this.Resources[key] as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                
                try
                {
                    // FindResource throws when the key is missing. The inner catch lets the method
                    // still fall back to the key.
                    var appValue = System.Windows.Application.Current.FindResource(key) as string;
                    if (!string.IsNullOrEmpty(appValue))
                    {
                        return appValue;
                    }
                }
                catch { }
                
                // Returning the key means a missing translation shows the key text instead of an
                // empty label.
                return key;
            }
            catch (Exception)
            {
                return key;
            }
        }

        /// <summary>
        /// Stores the new state, saves it, sends it to Service and then updates the status text.
        /// The Unchecked handler does the same with false.
        /// </summary>
        private void tbLogStatistics_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                _isStatisticsEnabled = true;
                
                // 保存状态到凭据文件
                SaveStatisticsEnabledState();
                
                // 使用Service中的方法设置状态
                Service.SetLogStatisticsEnabled(_isStatisticsEnabled);
                
                // 更新UI显示
                UpdateToggleSwitchUI();
            }
            catch (Exception)
            {
            }
        }

        private void tbLogStatistics_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                _isStatisticsEnabled = false;
                
                // 保存状态到凭据文件
                SaveStatisticsEnabledState();
                
                // 使用Service中的方法设置状态
                Service.SetLogStatisticsEnabled(_isStatisticsEnabled);
                
                // 更新UI显示
                UpdateToggleSwitchUI();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the enabled label in green or the disabled label in gray, based on
        /// _isStatisticsEnabled.
        /// </summary>
        private void UpdateToggleSwitchUI()
        {
            try
            {
                if (txtStatisticsStatus == null || tbLogStatistics == null) return;

                if (_isStatisticsEnabled)
                {
                    txtStatisticsStatus.Text = GetLocalizedString("wf_log_stat_enabled");
                    txtStatisticsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(16, 185, 129)); // Green color
                }
                else
                {
                    txtStatisticsStatus.Text = GetLocalizedString("wf_log_stat_disabled");
                    txtStatisticsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(100, 116, 139)); // Gray color
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing or empty stored value, or any exception, means enabled. Otherwise only the
        /// exact lowercase "true" enables statistics, so "True" would read as disabled.
        /// </summary>
        private bool LoadStatisticsEnabledState()
        {
            try
            {
                var credential = CredentialStore.LoadUserCredential(Service.username);
                // 如果没有保存过状态，默认返回 true（启用）
                if (string.IsNullOrEmpty(credential.LogStatisticsEnabled))
                {
                    return true;
                }
                return credential.LogStatisticsEnabled == "true";
            }
            catch (Exception)
            {
                return true; // 出错时默认启用
            }
        }
        
        /// <summary>
        /// Loads the full credential, changes one field and saves it back, so other stored fields
        /// keep the values just loaded. Service is also given the state here.
        /// </summary>
        private void SaveStatisticsEnabledState()
        {
            try
            {
                // 使用Service中的方法设置状态
                Service.SetLogStatisticsEnabled(_isStatisticsEnabled);
                
                // 保存到凭据文件
                var credential = CredentialStore.LoadUserCredential(Service.username);
                credential.LogStatisticsEnabled = _isStatisticsEnabled ? "true" : "false";
                CredentialStore.SaveUserCredential(credential);
            }
            catch (Exception)
            {
            }
        }
    }
}
