/*
 * A WPF settings page that mirrors the static Service settings into toggles, text boxes and a
 * language combo box, and writes each user change back to Service, saving it at once with
 * CredentialStore.SaveCurrentUserCredential. The Loaded handler runs one time only. It selects the
 * language item, fills every control through InitializeSettings, and starts a background scan that
 * fills Service's local gateway, IP and DNS fields. Only after that does it set the flags that
 * some change handlers check, so their guarded work is skipped while controls are set from code.
 * Clicking the version line asks Service for app info and offers an update. Dialog text comes from
 * GetLocalizedString, which loads a language resource file on each call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.NetworkInformation;
using CyleNor.Functions;
using Newtonsoft.Json;
using RestSharp;
using System.Windows.Threading;
using System.Management;
using QRCoder;

namespace CyleNor.Controls
{
    /// <summary>
    /// SettingsPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Stays false until loading finishes. Without it, the SelectedIndex assignment in
        /// SettingsPage_Loaded would raise LanguageChanged and save the settings again.
        /// </summary>
        private bool languageSelectionReady;
        /// <summary>
        /// Checked by the custom DNS and TUN mode handlers. Because it is false while
        /// InitializeSettings sets IsChecked from code, those handlers do not validate, show
        /// dialogs or save during load.
        /// </summary>
        private bool ifloaded;
        /// <summary>
        /// WPF raises Loaded each time the control enters the visual tree again, for example when
        /// the page is shown again. This flag keeps the setup and the network scan to the first
        /// time.
        /// </summary>
        private bool _isInitialized = false;

        // 添加语言变更委托
        public delegate void LanguageChangedHandler(string languageCode);
        /// <summary>
        /// Raised with the Tag string of the chosen combo box item, such as "en-US", before
        /// Service.applang is updated.
        /// </summary>
        public event LanguageChangedHandler LanguageChanged;

        public SettingsPage()
        {
            // Setup is left to the Loaded handler rather than done here, so it runs once the named
            // controls exist and are in a window.
            InitializeComponent();
            this.Loaded += SettingsPage_Loaded;
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // A later Loaded event returns here. The controls then keep whatever the user last
            // set, and they are not read again from Service.
            if (_isInitialized)
                return;

            // 根据当前语言设置选择对应的选项
            switch (Service.applang)
            {
                // The indices must match the position of each language item in the combo box. Any
                // value not listed, including null or "zh-CN", falls to index 0.
                case "en-US":
                    LanguageComboBox.SelectedIndex = 1;
                    break;
                case "ja-JP":
                    LanguageComboBox.SelectedIndex = 2;
                    break;
                case "ko-KR":
                    LanguageComboBox.SelectedIndex = 3;
                    break;
                case "fr-FR":
                    LanguageComboBox.SelectedIndex = 4;
                    break;
                case "de-DE":
                    LanguageComboBox.SelectedIndex = 5;
                    break;
                default:
                    LanguageComboBox.SelectedIndex = 0;  // 默认选择中文
                    break;
            }

            // The order matters. The three flags are set only after InitializeSettings, so the
            // Checked and Unchecked events it raises see them as false.
            InitializeSettings();
            checkDNS();
            ifloaded = true;
            languageSelectionReady = true;
            _isInitialized = true;

        }

        /// <summary>
        /// Copies Service values into the controls. Setting IsChecked raises Checked or Unchecked
        /// whenever the value actually changes. The exit, remote DNS, GeoIP and LAN handlers have
        /// no guard, so they may write and save during this call.
        /// </summary>
        private void InitializeSettings()
        {
            if (Service.TunMode)
            {
                TB_TunMode.IsChecked = true;
                tbEnableLan.IsEnabled = true;
            }
            else
            {
                TB_TunMode.IsChecked = false;
                tbEnableLan.IsEnabled = false;
                // With TUN mode off, proxy mode is forced on before the EnableProxy check below
                // runs. That check then ticks the LAN toggle and locks the port box. The same rule
                // is applied in TB_TunMode_Unchecked.
                Service.EnableProxy = true;
            }

            if (Service.RemoteDNS)
            {
                TB_Remote_DNS.IsChecked = true;
            }
            else
            {
                TB_Remote_DNS.IsChecked = false;
            }

            // The flag is a string, and only "1" counts as on. The address box is locked while
            // custom DNS is on, and editable while it is off so the user can enter an address
            // before enabling it.
            if (Service.EnableCustomDNS == "1")
            {
                TB_CustomDNS.IsChecked = true;
                tbDnsIP.Text = Service.CustomDNSIP;
                tbDnsIP.IsEnabled = false;
            }
            else
            {
                TB_CustomDNS.IsChecked = false;
                tbDnsIP.Text = Service.CustomDNSIP;
                tbDnsIP.IsEnabled = true;
            }

            // The port text is set before the LAN toggle. If tbEnableLan_Checked fires below, it
            // reads this text back into Service.ProxyPort and so keeps the stored value. Setting
            // the text also runs tbProxyPort_TextChanged.
            tbProxyPort.Text = Service.ProxyPort;

            if (Service.EnableProxy)
            {
                tbEnableLan.IsChecked = true;
                tbProxyPort.IsEnabled = false;
            }
            else
            {
                tbEnableLan.IsChecked = false;
                tbProxyPort.IsEnabled = true;
            }

            if (Service.GEOIP_CN_DIRECT)
            {
                TB_GEOIPCN.IsChecked = true;
            }
            else
            {
                TB_GEOIPCN.IsChecked = false;
            }

            if (Service.CloseOnExit)
            {
                tbExit.IsChecked = true;
            }
            else
            {
                tbExit.IsChecked = false;
            }


            // A UUID of 8 characters or fewer is not shown, and the box keeps the text it already
            // had.
            if (Service.device_uuid.Length > 8)
            {
                this.tbUUID.Text = Service.device_uuid;
            }
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            this.tbOS.Text = SettingsPage.GetOSVersion();
            // The same assembly version is compared against the remote version in
            // tbVersion_MouseDown.
            this.tbVersion.Text = asm.GetName().Version.ToString();
        }

        /// <summary>
        /// Runs on a background thread, so pings with a one-second timeout do not block the UI.
        /// IsBackground lets the process exit while the scan is still running. The scan waits half
        /// a second, then walks every adapter and every gateway address.
        /// </summary>
        private void checkDNS()
        {
            Thread thread = new Thread(new ThreadStart(() =>
            {
                Thread.Sleep(500);
                try
                {
                    NetworkInterface[] fNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                    foreach (NetworkInterface adapter in fNetworkInterfaces)
                    {
                        IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

                        GatewayIPAddressInformationCollection addresses = adapterProperties.GatewayAddresses;
                        if (addresses.Count > 0)
                        {
                            foreach (GatewayIPAddressInformation address in addresses)
                            {
                                bool isPingIP;
                                try
                                {
                                    // A gateway counts only if it answers a ping and is a valid
                                    // IPv4 address.
                                    isPingIP = IsPingIP(address.Address.ToString());
                                }
                                catch
                                {
                                    isPingIP = false;
                                }

                                // 检查是否为有效IPv4地址
                                if (isPingIP && Service.IsRightIPv4(address.Address.ToString()))
                                {
                                    // There is no break after a match. Each later gateway that
                                    // answers overwrites these fields, so the last reachable IPv4
                                    // gateway in enumeration order sets the final gateway, adapter
                                    // GUID, interface index and DNS values.
                                    Service.localGateway = address.Address.ToString();
                                    Service.localAdapterGUID = adapter.Id;
                                    Service.localAdapterID = adapter.GetIPProperties().GetIPv4Properties().Index.ToString();

                                    // 获取本地IPv4地址
                                    UnicastIPAddressInformationCollection localIPs = adapterProperties.UnicastAddresses;
                                    // Each IPv4 unicast address overwrites localIP, so the
                                    // adapter's last IPv4 address wins. IsDhcpEnabled is only ever
                                    // set to false here, never back to true.
                                    foreach (var ipInfo in localIPs)
                                    {
                                        if (ipInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                        {
                                            Service.localIP = ipInfo.Address.ToString();
                                            if (!adapterProperties.GetIPv4Properties().IsDhcpEnabled)
                                            {
                                                Service.IsDhcpEnabled = false;
                                            }
                                        }
                                    }

                                    // 检查DNS服务器是否为IPv4
                                    if (adapterProperties.DnsAddresses.Count > 0 && adapterProperties.DnsAddresses[0].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        // localDNS1 takes the first DNS server, and localDNS2 the
                                        // second or "" when there is only one. Both are cleared
                                        // when the first DNS entry is not IPv4.
                                        try
                                        {
                                            try
                                            {
                                                Service.localDNS1 = adapterProperties.DnsAddresses[0].ToString();
                                            }
                                            catch
                                            {
                                                Service.localDNS1 = Service.localGateway;
                                            }

                                            try
                                            {
                                                if (adapterProperties.DnsAddresses.Count > 1)
                                                {
                                                    Service.localDNS2 = adapterProperties.DnsAddresses[1].ToString();
                                                }
                                                else
                                                {
                                                    Service.localDNS2 = "";
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                Service.localDNS2 = "";
                                            }
                                        }
                                        catch
                                        {
                                            Service.localDNS1 = "";
                                            Service.localDNS2 = "";
                                        }
                                    }
                                    else
                                    {
                                        Service.localDNS1 = "";
                                        Service.localDNS2 = "";
                                    }
                                }
                                else if (Service.localGateway == "")
                                {
                                    // 尚未选定网关时才清空：已检测到的 DNS 不被后面不合用的网关覆盖
                                    Service.localDNS1 = "";
                                    Service.localDNS2 = "";
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }));
            // Any exception in the scan ends it quietly. Service fields keep whatever had been
            // written up to that point.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads the Name property of Win32_OperatingSystem through WMI and keeps the last result.
        /// Substring(10, 10) takes ten characters starting at index 10. For example, "Microsoft
        /// Windows 11 Home|C:\WINDOWS|..." gives "Windows 11". When there is no result, or the name
        /// is shorter than 20 characters, Substring throws and an empty string is returned.
        /// </summary>
        public static string GetOSVersion()
        {
            try
            {
                var name = string.Empty;
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                using var results = searcher.Get();
                foreach (ManagementObject os in results)
                {
                    name = os["Name"].ToString().Trim();
                }
                return name.Substring(10, 10);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool IsPingIP(string ipAddress)
        {
            // Sends one ICMP echo with a 1000 ms timeout. Any status other than Success, and any
            // exception, gives false, so an unreachable host costs up to a second of the scan.
            try
            {
                using Ping ping = new Ping();
                return ping.Send(ipAddress, 1000).Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        private bool IsValidIPv4Address(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return false;
            }

            try
            {
                System.Net.IPAddress parsedIPAddress;
                if (System.Net.IPAddress.TryParse(ipAddress, out parsedIPAddress))
                {
                    return parsedIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 语言选择变更事件处理
        /// </summary>
        private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The guard ignores the selection made from code during load. After load, a selection
            // of an item whose Tag is empty does nothing.
            if (languageSelectionReady)
            {
                // 获取所选语言的标记
                string languageCode = ((ComboBoxItem)LanguageComboBox.SelectedItem)?.Tag.ToString();
                // The event is raised before Service.applang changes. A subscriber that reads
                // Service.applang during the event still sees the old language, and the new value
                // is saved only after every subscriber returns.
                if (!string.IsNullOrEmpty(languageCode))
                {
                    // 触发语言变更事件
                    LanguageChanged?.Invoke(languageCode);
                    
                    // 保存到设置
                    Service.applang = languageCode;
                    CredentialStore.SaveCurrentUserCredential();
                }
            }
        }

        /// <summary>
        /// Like the remote DNS and GeoIP handlers, this writes and saves at once without checking
        /// ifloaded, so it also runs when InitializeSettings changes the toggle.
        /// </summary>
        private void tbExit_Checked(object sender, RoutedEventArgs e)
        {
            Service.CloseOnExit = true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void tbExit_Unchecked(object sender, RoutedEventArgs e)
        {
            Service.CloseOnExit = false;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void TB_Remote_DNS_Checked(object sender, RoutedEventArgs e)
        {
            Service.RemoteDNS = true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void TB_Remote_DNS_Unchecked(object sender, RoutedEventArgs e)
        {
            Service.RemoteDNS = false;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void TB_CustomDNS_Checked(object sender, RoutedEventArgs e)
        {
            if (ifloaded)
            {
                // The address is trimmed before it is checked, so surrounding spaces are neither
                // rejected nor stored.
                string dnsIP = tbDnsIP.Text.Trim();

                // 验证IPv4地址
                if (!IsValidIPv4Address(dnsIP))
                {
                    WF_OKView wF_OK = new WF_OKView();
                    wF_OK.DialogContent = "请输入有效的IPv4 DNS服务器地址";
                    wF_OK.Owner = Window.GetWindow(this);
                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wF_OK.ShowDialog();

                    // 防止开关状态被切换
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TB_CustomDNS.IsChecked = false;
                    }));

                    return;
                }

                if (dnsIP == "0.0.0.0")
                {
                    WF_OKView wF_OK = new WF_OKView();
                    wF_OK.DialogContent = "0.0.0.0不是有效的DNS服务器地址，请输入其他IPv4地址";
                    wF_OK.Owner = Window.GetWindow(this);
                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wF_OK.ShowDialog();

                    // 防止开关状态被切换
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TB_CustomDNS.IsChecked = false;
                    }));

                    return;
                }

                // Only a valid address reaches this point. It is stored, and the box is locked so
                // the address cannot change while custom DNS is on.
                Service.CustomDNSIP = dnsIP;
                Service.EnableCustomDNS = "1";
                tbDnsIP.IsEnabled = false;
                CredentialStore.SaveCurrentUserCredential();
            }
        }

        private void TB_CustomDNS_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ifloaded)
            {
                // Turning custom DNS off keeps the stored CustomDNSIP. Only the "1"/"0" flag
                // changes.
                Service.EnableCustomDNS = "0";
                tbDnsIP.IsEnabled = true;
                CredentialStore.SaveCurrentUserCredential();
            }
        }

        private void TB_TunMode_Checked(object sender, RoutedEventArgs e)
        {
            if (ifloaded)
            {
                // Turning TUN mode on only unlocks the LAN toggle. Its check state and the port
                // lock stay as they were.
                Service.TunMode = true;
                tbEnableLan.IsEnabled = true;
                CredentialStore.SaveCurrentUserCredential();
            }
        }

        private void TB_TunMode_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ifloaded)
            {
                // With TUN mode off, proxy mode is forced on. The current port text is committed,
                // and the LAN toggle is ticked and locked.
                Service.TunMode = false;
                tbProxyPort.IsEnabled = false;
                Service.ProxyPort = tbProxyPort.Text.Trim();

                // If the toggle was not already ticked, this raises tbEnableLan_Checked, which
                // writes the same values and saves once before the save below.
                tbEnableLan.IsChecked = true;
                tbEnableLan.IsEnabled = false;
                Service.EnableProxy = true;

                CredentialStore.SaveCurrentUserCredential();
            }
        }

        private void TB_GEOIPCN_Checked(object sender, RoutedEventArgs e)
        {
            Service.GEOIP_CN_DIRECT = true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void TB_GEOIPCN_Unchecked(object sender, RoutedEventArgs e)
        {
            Service.GEOIP_CN_DIRECT = false;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void tbEnableLan_Checked(object sender, RoutedEventArgs e)
        {
            // The port text is written to Service.ProxyPort only here and in TB_TunMode_Unchecked.
            // An edit made while the box is unlocked is stored only when the LAN toggle is ticked
            // again.
            Service.EnableProxy = true;
            tbProxyPort.IsEnabled = false;
            Service.ProxyPort = tbProxyPort.Text.Trim();
            CredentialStore.SaveCurrentUserCredential();
        }

        private void tbEnableLan_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unlocks the port for editing but does not store its text yet.
            Service.EnableProxy = false;
            tbProxyPort.IsEnabled = true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void tbProxyPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, and also when InitializeSettings sets the stored port. Text
            // that is not a number, or is outside 1 to 65535, shows a dialog and resets the box to
            // "8019". For example, typing 70000 passes until the fifth digit and is then reset.
            // The reset raises this handler again, and "8019" passes.
            var txt = sender as TextBox;
            // 删空端口是编辑中途，不提示也不重置
            if (txt != null && txt.Text != "")
            {
                int port;
                if (!int.TryParse(txt.Text, out port) ||
                    port < 1 || port > 65535)
                {
                    WF_OKView wF_OK = new WF_OKView();
                    wF_OK.DialogContent = "请输入正确的端口号 1000 - 65535";
                    wF_OK.Owner = Window.GetWindow(this);
                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wF_OK.ShowDialog();
                    txt.Text = "8019";
                }
            }
        }

        private void tbUUID_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The catch
            // below then shows a failure dialog instead of letting the exception escape.
            try
            {
                // 检查UUID是否有效
                if (!string.IsNullOrEmpty(tbUUID.Text))
                {
                    // 将UUID复制到剪贴板
                    Clipboard.SetText(tbUUID.Text);

                    // 显示复制成功消息
                    WF_OKView wF_OK = new WF_OKView();
                    wF_OK.DialogContent = "UUID已经成功复制到粘贴板";
                    wF_OK.Owner = Window.GetWindow(this);
                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wF_OK.ShowDialog();
                }
                else
                {
                    // 显示UUID为空的消息
                    WF_OKView wF_OK = new WF_OKView();
                    wF_OK.DialogContent = "UUID为空，无法复制";
                    wF_OK.Owner = Window.GetWindow(this);
                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wF_OK.ShowDialog();
                }
            }
            catch (Exception)
            {
                // 复制失败
                WF_OKView wF_OK = new WF_OKView();
                wF_OK.DialogContent = "复制失败，请稍后重试";
                wF_OK.Owner = Window.GetWindow(this);
                wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wF_OK.ShowDialog();
            }
        }

        public void RefreshLocalizedText()
        {

        }

        private void tbVersion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The callback hands its work to the UI thread through Dispatcher.Invoke, because WPF
            // windows must be created on that thread.
            Service.GetAppInfo((msg) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    switch (msg.State)
                    {
                        case MsgState.Susuccess:
                            try
                            {
                                Version localVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                                Version remoteVersion = new Version(Service.remote_version);
                                if (localVersion < remoteVersion)
                                {
                                    // While Service.ifConnect is true, the user only gets the
                                    // message text for the "Main_Speed_NeedStop" key, and no
                                    // update is offered.
                                    if (Service.ifConnect)
                                    {
                                        WF_OKView needStopDialog = new WF_OKView();
                                        needStopDialog.DialogContent = GetLocalizedString("Main_Speed_NeedStop");
                                        needStopDialog.Owner = Window.GetWindow(this);
                                        needStopDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                        needStopDialog.ShowDialog();
                                    }
                                    else
                                    {
                                        // 根据当前语言显示相应的提示信息
                                        string updateAdviceText = GetLocalizedString("Main_Update_Available");
                                        // GetLocalizedString returns the key itself when the entry
                                        // is missing. Comparing the result with the key detects
                                        // this and falls back to built-in Chinese text. A
                                        // "{version}" placeholder in a found entry is replaced
                                        // with the remote version.
                                        if (string.IsNullOrEmpty(updateAdviceText) || updateAdviceText == "Main_Update_Available")
                                        {
                                            updateAdviceText = "发现新版本 " + Service.remote_version + "，是否立即更新？";
                                        }
                                        else if (updateAdviceText.Contains("{version}"))
                                        {
                                            updateAdviceText = updateAdviceText.Replace("{version}", Service.remote_version);
                                        }

                                        // 根据当前语言显示标题
                                        string updateTitle = GetLocalizedString("Main_Update_Title");
                                        if (string.IsNullOrEmpty(updateTitle) || updateTitle == "Main_Update_Title")
                                        {
                                            updateTitle = "发现新版本";
                                        }

                                        WF_OKCancelView wF_OKCancel = new WF_OKCancelView();
                                        wF_OKCancel.DialogTitle = updateTitle;
                                        wF_OKCancel.DialogContent = updateAdviceText;
                                        wF_OKCancel.Owner = Window.GetWindow(this);
                                        wF_OKCancel.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                        wF_OKCancel.ShowDialog();
                                        // isSelect is read after ShowDialog returns, so it
                                        // reflects the button the user pressed.
                                        if (wF_OKCancel.isSelect)
                                        {
                                            WF_Update wF_Update = new WF_Update();
                                            wF_Update.Owner = Window.GetWindow(this);
                                            wF_Update.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                                            // 隐藏主窗口
                                            Window.GetWindow(this).Hide();

                                            // The page's window stays hidden for as long as the
                                            // modal update window is open. It is shown again only
                                            // while Application.Current still exists.
                                            wF_Update.ShowDialog();

                                            if (Application.Current != null)
                                            {
                                                Window.GetWindow(this).Show();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    WF_OKView wF_OK = new WF_OKView();
                                    wF_OK.DialogContent = GetLocalizedString("Main_Update_noneed");
                                    wF_OK.Owner = Window.GetWindow(this);
                                    wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                    wF_OK.ShowDialog();
                                }
                            }
                            catch (Exception)
                            {
                                WF_OKView wF_OK = new WF_OKView();
                                wF_OK.DialogContent = GetLocalizedString("Main_Update_error");
                                wF_OK.Owner = Window.GetWindow(this);
                                wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                wF_OK.ShowDialog();
                            }
                            break;
                        // An Error state and any other state show the same error message as a
                        // failed version compare.
                        case MsgState.Error:
                            {
                                WF_OKView wF_OK = new WF_OKView();
                                wF_OK.DialogContent = GetLocalizedString("Main_Update_error");
                                wF_OK.Owner = Window.GetWindow(this);
                                wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                wF_OK.ShowDialog();
                                break;
                            }
                        default:
                            {
                                WF_OKView wF_OK = new WF_OKView();
                                wF_OK.DialogContent = GetLocalizedString("Main_Update_error");
                                wF_OK.Owner = Window.GetWindow(this);
                                wF_OK.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                wF_OK.ShowDialog();
                                break;
                            }
                    }
                });
            });
        }

        /// <summary>
        /// 根据当前语言获取本地化字符串
        /// </summary>
        /// <param name="key">资源键</param>
        /// <returns>本地化字符串</returns>
        private string GetLocalizedString(string key)
        {
            // Builds a new ResourceDictionary on every call, with no caching. For example, "ja-JP"
            // loads "lang/Resources.ja-JP.xaml". A missing entry, or one that is not a string,
            // gives back the key itself. That is the signal that tbVersion_MouseDown checks for.
            try
            {
                // 获取当前语言设置
                string currentLanguage = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;

                // 尝试加载对应的语言资源
                ResourceDictionary langDict = new ResourceDictionary();
                // The URI is relative, so it resolves against the application's resources. It can
                // fail to load when no file exists for the current language.
                Uri resourceUri = new Uri($"lang/Resources.{currentLanguage}.xaml", UriKind.Relative);

                try
                {
                    langDict.Source = resourceUri;
                    return langDict[key] as string ?? key;
                }
                catch (Exception)
                {
                    // 如果找不到对应语言的资源，尝试使用默认的中文资源
                    try
                    {
                        // A failed load falls back to the Chinese file. If that file also fails,
                        // the key is returned instead, so no exception reaches the caller.
                        resourceUri = new Uri("lang/Resources.zh-CN.xaml", UriKind.Relative);
                        langDict = new ResourceDictionary();
                        langDict.Source = resourceUri;
                        return langDict[key] as string ?? key;
                    }
                    catch
                    {
                        // 如果仍然失败，返回原始键名
                        return key;
                    }
                }
            }
            catch (Exception)
            {
                // 如果发生异常，返回原始键名
                return key;
            }
        }
    }

}
