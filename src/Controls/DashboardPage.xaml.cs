/*
 * Dashboard view of the connection status, the selected node, traffic, and the selected SaaS rule
 * packages. Each Loaded subscribes to Service.NameChanged, refreshes status and traffic, and
 * starts a one-second timer that keeps the traffic figures current. Unloaded unsubscribes and
 * stops the timer. The node details and the rule package list are rebuilt only on the first Loaded
 * after construction or after ResetInitialization. The package icons are tracked in _ruleImages so
 * that SaveImageSources and RestoreImageSources can carry their images across a language reload,
 * matched by Rule_ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNor.Config;

namespace CyleNor.Controls
{
    public partial class DashboardPage : UserControl
    {
        private DispatcherTimer refreshTimer;
        /// <summary>
        /// False until the first Loaded. ResetInitialization sets it back so that the next Loaded
        /// rebuilds the node details and rule packages.
        /// </summary>
        private bool _isInitialized = false;
        // 规则包图标（Tag 为 Rule_ID），语言重载前后保存/恢复其图片
        private readonly List<Image> _ruleImages = new List<Image>();
        /// <summary>
        /// Keyed by the image's Tag (the Rule_ID). Packages sharing a Rule_ID, or with none, share
        /// a key, so the last image saved under it wins.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _savedImageSources = new Dictionary<string, ImageSource>();

        public DashboardPage()
        {
            InitializeComponent();

            // 显示期间每秒刷新流量
            refreshTimer = new DispatcherTimer();
            refreshTimer.Interval = TimeSpan.FromSeconds(1);
            refreshTimer.Tick += RefreshTimer_Tick;

            this.Loaded += DashboardPage_Loaded;
            this.Unloaded += DashboardPage_Unloaded;
        }

        private void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            // 避免重复注册
            Service.NameChanged -= Service_NameChanged;
            Service.NameChanged += Service_NameChanged;

            if (!_isInitialized)
            {
                UpdateNodeDisplay();
                UpdateRulePackages();
                _isInitialized = true;
            }

            // Status and traffic are refreshed on every Loaded, unlike the node details and rule
            // packages.
            UpdateStatus(Service.OV_Status);
            UpdateTraffic();
            refreshTimer.Start();
        }

        private void DashboardPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Service.NameChanged -= Service_NameChanged;
            refreshTimer.Stop();
        }

        /// <summary>
        /// 下次显示时重新加载页面数据
        /// </summary>
        public void ResetInitialization()
        {
            _isInitialized = false;
        }

        public void SaveImageSources()
        {
            _savedImageSources.Clear();
            foreach (var image in _ruleImages)
            {
                if (image.Source != null)
                {
                    // Images without a source, for example when the icon failed to load, are not
                    // saved.
                    _savedImageSources[(string)image.Tag] = image.Source;
                }
            }
        }

        public void RestoreImageSources()
        {
            foreach (var image in _ruleImages)
            {
                // Only images whose Tag has a saved source are changed; the others keep their
                // current source.
                if (_savedImageSources.TryGetValue((string)image.Tag, out ImageSource source))
                {
                    image.Source = source;
                }
            }
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateTraffic();
        }

        private void Service_NameChanged(object sender, NameChangedEventArgs e)
        {
            // UpdateStatus sets control properties, so the handler hands the work to the page's
            // dispatcher instead of running it on the raising thread.
            this.Dispatcher.BeginInvoke(new Action(() => UpdateStatus(e.NewName)));
        }

        private void UpdateNodeDisplay()
        {
            if (string.IsNullOrEmpty(Service.SelectVPN?.Name))
            {
                // A resource reference keeps the prompt following later language changes, which a
                // plain Text assignment would not do.
                tb_node_name.SetResourceReference(TextBlock.TextProperty, "wf_saas_select_node");
                tb_node_info.Text = "";
                return;
            }
            tb_node_name.Text = Service.SelectVPN.Name;
            tb_node_info.Text = Service.SelectVPN.Info;
        }

        private void UpdateStatus(string status)
        {
            // The dot colour follows Service.ifConnect only, whatever status text is shown.
            status_dot.Fill = Service.ifConnect
                ? new SolidColorBrush(Colors.Green)
                : new SolidColorBrush(Color.FromRgb(209, 213, 219)); // Gray-300

            if (string.IsNullOrEmpty(status))
            {
                // With no status text, the localized connected or disconnected text is shown.
                // Otherwise the given text is shown as it is.
                tb_status.SetResourceReference(TextBlock.TextProperty, Service.ifConnect ? "wf_saas_connected" : "wf_saas_disconnected");
            }
            else
            {
                tb_status.Text = status;
            }
        }

        private void UpdateTraffic()
        {
            // The speed values are cast to long before formatting, which drops their fractional
            // part.
            tb_upload_speed.Text = LogsPage.FormatBytes((long)Service.GetTotalUploadSpeed()) + "/s";
            tb_download_speed.Text = LogsPage.FormatBytes((long)Service.GetTotalDownloadSpeed()) + "/s";
            tb_upload_total.Text = LogsPage.FormatBytes(Service.GetTotalUploadBytes());
            tb_download_total.Text = LogsPage.FormatBytes(Service.GetTotalDownloadBytes());
        }

        /// <summary>
        /// 显示已选中的 SaaS 规则包及其图标
        /// </summary>
        private void UpdateRulePackages()
        {
            List<SaaSRulePackage> selected;
            // The list is copied under its lock so that the UI loop below does not enumerate the
            // shared list.
            lock (Service._saasRulePackageListLock)
            {
                selected = Service.SaaSRulePackageList.Where(p => p.ISSelected).ToList();
            }

            // Both the panel and _ruleImages are cleared, so Save/RestoreImageSources only see the
            // icons that are currently shown.
            rulesPanel.Children.Clear();
            _ruleImages.Clear();
            tb_no_rules.Visibility = selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var package in selected)
            {
                // The Tag is "" when Rule_ID is null, so the (string) casts in
                // Save/RestoreImageSources always get a usable key.
                var image = new Image { Width = 24, Height = 24, Tag = package.Rule_ID ?? "", Margin = new Thickness(0, 0, 8, 0) };
                try
                {
                    // A null or malformed Rule_Image makes the Uri constructor throw. The
                    // exception is swallowed and the icon stays empty.
                    image.Source = new BitmapImage(new Uri(package.Rule_Image));
                }
                catch (Exception)
                {
                }
                _ruleImages.Add(image);

                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(image);
                panel.Children.Add(new TextBlock
                {
                    Text = package.Rule_Name,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), // #1E293B
                    VerticalAlignment = VerticalAlignment.Center
                });

                rulesPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)), // #F8FAFC
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)), // #E2E8F0
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    ToolTip = package.Category_Name,
                    Child = panel
                });
            }
        }
    }
}
