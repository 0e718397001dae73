/*
 * Hosts a sidebar shell that swaps cached page controls into ContentArea, keeps the selected node
 * in sync with Service and the per-user credential store, and runs a system tray icon. On load it
 * applies the language dictionary, creates the tray icon, resolves the selected node, fetches site
 * rules and shows the SaaS page. Asynchronous Service callbacks are passed back through the
 * Dispatcher before they touch UI or shared state. Pages and the tray icon sit in static fields,
 * so they outlive one window instance and are reused after a user switch. Closing is routed by
 * isSwitchOrLogout, Service.ifConnect and Service.CloseOnExit into allow, refuse, kill the process
 * or hide to tray, and switch-user and logout clear the session fields in Service, raise
 * SessionEnded and then close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics;
using CyleNor.Functions;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using MessageBox = System.Windows.MessageBox;
using CyleNor;
using CyleNor.Config;
using QRCoder;

namespace CyleNor
{
    /// <summary>
    /// WF_MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WF_MainWindow : Window
    {
        /// <summary>
        /// The page now shown in ContentArea. ResetMenuHighlight and SettingsPage_LanguageChanged
        /// test its runtime type to decide which menu item to highlight and which page to reload.
        /// </summary>
        private UserControl _currentPage;
        /// <summary>
        /// Set to true just before a switch-user or logout closes the window, so Window_Closing
        /// lets the close go through instead of blocking it while connected or hiding to the tray.
        /// </summary>
        private bool isSwitchOrLogout = false;
        
        // 页面单例缓存
        private static Controls.DashboardPage _dashboardPage;
        /// <summary>
        /// Being static, these cached pages survive across WF_MainWindow instances, so a window
        /// opened after a user switch reuses the same page objects and their state.
        /// </summary>
        private static Controls.SaaSServicePage _saasServicePage;
        private static Controls.SettingsPage _settingsPage;
        private static Controls.LogsPage _logsPage;
        private static Controls.DevicesPage _devicesPage;

        public WF_MainWindow()
        {
            InitializeComponent();
        }

        // 托盘图标
        public static System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// Raised with "Switch" or "Logout" after the session fields in Service are cleared and
        /// just before this window closes, so the subscriber can tell the two flows apart.
        /// </summary>
        public delegate void SessionEndedHandler(string value);
        public event SessionEndedHandler SessionEnded;

        /// <summary>
        /// The order matters: the language dictionary is loaded first so that the
        /// GetLocalizedString calls made while building the tray menu and the page title resolve to
        /// text rather than to raw keys.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置用户信息
            tb_username.Text = Service.phone;
            
            // 设置头像首字母
            if (!string.IsNullOrEmpty(Service.phone) && Service.phone.Length > 0)
            {
                // Shows the last character of the phone string as the avatar letter, for example
                // "5551234" gives "4".
                tb_avatar_initial.Text = Service.phone.Substring(Service.phone.Length - 1);
            }
            
            // 设置角色
            if (!string.IsNullOrEmpty(Service.user_role))
            {
                // Falls back to the literal "user" when no role is set.
                tb_user_role.Text = Service.user_role.ToLower();
            }
            else
            {
                tb_user_role.Text = "user";
            }
            
            // 加载语言资源
            LoadLanguageResource();

            // 初始化托盘图标
            InitializeTrayIcon();

            // 初始化节点列表（优先于规则，以确保 Service.SelectVPN 可用于规则匹配）
            InitializeNodeList();

            // 获取WAN规则
            Service.GetSiteRule((msgRule) =>
            {
                // The Service callback may run off the UI thread; Dispatcher.Invoke runs the body
                // on the window's thread, where it can safely write shared config.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    switch (msgRule.State)
                    {
                        // On success nothing is changed here. Error and every other state clear
                        // the remote site rule content to an empty string, so no stale rules from
                        // an earlier session stay in use.
                        case MsgState.Susuccess:
                            break;

                        case MsgState.Error:
                            SockConfig.sock_content_site_remote = "";
                            break;

                        default:
                            SockConfig.sock_content_site_remote = "";
                            break;
                    }
                }));
            });

            // 默认导航到 SaaS Service 页面
            if (_saasServicePage == null)
            {
                _saasServicePage = new Controls.SaaSServicePage();
            }
            else
            {
                // A non-null page here was created by an earlier window instance, because the
                // field is static, so its rule display is refreshed for the current user and node
                // instead of being rebuilt.
                _saasServicePage.RefreshRuleDisplay();
            }
            NavigateToPage(_saasServicePage, GetLocalizedString("wf_page_title_saas"), GetLocalizedString("wf_page_subtitle_saas"));
        }

        /// <summary>
        /// 加载当前语言资源
        /// </summary>
        private void LoadLanguageResource()
        {
            // Any failure while swapping dictionaries is swallowed. The window then keeps whatever
            // dictionary was merged before, and GetLocalizedString falls back to the other sources
            // or to the key itself.
            try
            {
                // An empty or null Service.applang defaults to "zh-CN".
                string currentLang = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;

                // 移除旧语言资源
                System.Windows.ResourceDictionary oldLangDict = null;
                foreach (var dict in this.Resources.MergedDictionaries)
                {
                    // Only the first merged dictionary whose source path contains "Resources." is
                    // treated as the language dictionary and removed. Any other merged
                    // dictionaries stay in place.
                    if (dict.Source != null && dict.Source.OriginalString.Contains("Resources."))
                    {
                        oldLangDict = dict;
                        break;
                    }
                }
                if (oldLangDict != null)
                {
                    this.Resources.MergedDictionaries.Remove(oldLangDict);
                }

                // 添加新语言资源
                string langFilePath = $"/lang/Resources.{currentLang}.xaml";
                var langDict = new System.Windows.ResourceDictionary
                {
                    Source = new Uri(langFilePath, UriKind.Relative)
                };
                // The new dictionary is appended at the end. GetLocalizedString scans
                // MergedDictionaries in order, so any earlier dictionary holding the same key
                // would win over it.
                this.Resources.MergedDictionaries.Add(langDict);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 初始化节点列表
        /// 获取节点列表后，优先使用 lc_select_server_id 对应的节点，否则采用第一个节点来初始化节点信息
        /// </summary>
        private void InitializeNodeList()
        {
            // If a node is already selected and a list is loaded, the method only checks that the
            // node still belongs to that list. It returns without a network call when the node is
            // found, and clears the selection and falls through to a fresh fetch when it is not.
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Name) 
                && Service.VpnList != null && Service.VpnList.Count > 0)
            {
                // 确认 SelectVPN 仍在列表中（可能 Service.username 切换后不一致）
                if (!Service.VpnList.Any(n => n.Id == Service.SelectVPN.Id))
                {
                    Service.SelectVPN = new VPNClass();
                    Service.lc_select_server_id = "";
                }
                else
                {
                    return;
                }
            }

            // The callback ignores msg itself and reads Service.VpnList, so it does nothing unless
            // the list is non-empty by the time the callback runs.
            Service.GetNodeList((msg) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // 检查全局变量是否有节点信息
                    if (Service.VpnList != null && Service.VpnList.Count > 0)
                    {
                        // 尝试从 lc_select_server_id 中查找
                        VPNClass selectedNode = null;
                        if (!string.IsNullOrEmpty(Service.lc_select_server_id))
                        {
                            // The saved id is matched against node Id. A saved id that no longer
                            // exists yields null and falls back to the first node, for example
                            // saved "42" with a list of ids "7" and "9" selects "7".
                            selectedNode = Service.VpnList.FirstOrDefault(n => n.Id == Service.lc_select_server_id);
                        }

                        // 如果没有找到，使用第一个节点
                        if (selectedNode == null && Service.VpnList.Count > 0)
                        {
                            selectedNode = Service.VpnList[0];
                        }

                        if (selectedNode != null)
                        {
                            Service.SelectVPN = selectedNode;
                            // Keeps lc_select_server_id equal to the chosen node's Id, so the next
                            // lookup by saved id finds this same node.
                            Service.lc_select_server_id = selectedNode.Id;

                            // 保存用户的选择（按用户名保存）                      
                            try
                            {
                                // Stores the node id under the current Service.username. Store
                                // failures are ignored, so the choice then lasts only in memory
                                // for this session.
                                CredentialItem credential = CredentialStore.LoadUserCredential(Service.username);
                                credential.Server = selectedNode.Id;
                                CredentialStore.SaveUserCredential(credential);
                            }
                            catch (Exception ex)
                            {
                            }

                            // 更新 SaaSServicePage 中的节点显示
                            if (_currentPage is Controls.SaaSServicePage saasPage)
                            {
                                // Site nodes switch the rule display to the WAN rule view.
                                // Otherwise the rule display is refreshed only when saas_rule_only
                                // is 1 and the node carries a non-empty Saas_Id.
                                saasPage.UpdateNodeDisplay(selectedNode.Name);
                                
                                // 如果当前节点是SITE类型，规则显示为WAN Rule
                                if (selectedNode.Of_type == "site")
                                {
                                    saasPage.UpdateRuleDisplayForSiteNode();
                                }
                                // 如果saas_rule_only=1，立即更新规则显示
                                else if (Service.saas_rule_only == 1 && !string.IsNullOrEmpty(selectedNode.Saas_Id))
                                {
                                    saasPage.RefreshRuleDisplay();
                                }
                            }
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// 导航到指定页面 - 核心页面切换方法
        /// </summary>
        private void NavigateToPage(UserControl page, string title, string subtitle)
        {
            try
            {
                // _currentPage must be assigned before ResetMenuHighlight runs, because the
                // highlight is chosen from its type.
                _currentPage = page;
                ContentArea.Content = page;
                tb_page_title.Text = title;
                tb_page_subtitle.Text = subtitle;

                // 更新菜单高亮
                ResetMenuHighlight();
            }
            catch (Exception ex)
            {
                // If assigning the content or the header text throws, the content area shows the
                // exception message instead of the page, and the menu highlight is not updated.
                ContentArea.Content = new TextBlock
                {
                    Text = "页面加载失败: " + ex.Message,
                    Margin = new Thickness(20),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }

        /// <summary>
        /// 重置所有菜单项的高亮状态
        /// </summary>
        private void ResetMenuHighlight()
        {
            // New brushes are built on every call. All five menu items are first reset to gray on
            // a transparent background, then at most one is recolored, so a page of any other type
            // leaves every item gray.
            var primaryBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));    // #2563EB
            var gray500Brush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));    // #64748B
            var selectedBgBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF));  // #EFF6FF

            // 重置所有菜单项样式（恢复灰色和透明背景）
            btn_home.Background = Brushes.Transparent;
            path_home.Stroke = gray500Brush;
            tb_home.Foreground = gray500Brush;

            btn_saas.Background = Brushes.Transparent;
            path_saas.Stroke = gray500Brush;
            tb_saas.Foreground = gray500Brush;

            btn_logs.Background = Brushes.Transparent;
            path_logs.Stroke = gray500Brush;
            tb_logs.Foreground = gray500Brush;

            btn_devices.Background = Brushes.Transparent;
            path_devices.Stroke = gray500Brush;
            tb_devices.Foreground = gray500Brush;

            btn_settings.Background = Brushes.Transparent;
            path_settings.Stroke = gray500Brush;
            tb_settings.Foreground = gray500Brush;

            // 根据当前页面高亮对应的菜单项
            if (_currentPage is Controls.DashboardPage)
            {
                btn_home.Background = selectedBgBrush;
                path_home.Stroke = primaryBrush;
                tb_home.Foreground = primaryBrush;
            }
            else if (_currentPage is Controls.SaaSServicePage)
            {
                btn_saas.Background = selectedBgBrush;
                path_saas.Stroke = primaryBrush;
                tb_saas.Foreground = primaryBrush;
            }
            else if (_currentPage is Controls.LogsPage)
            {
                btn_logs.Background = selectedBgBrush;
                path_logs.Stroke = primaryBrush;
                tb_logs.Foreground = primaryBrush;
            }
            else if (_currentPage is Controls.DevicesPage)
            {
                btn_devices.Background = selectedBgBrush;
                path_devices.Stroke = primaryBrush;
                tb_devices.Foreground = primaryBrush;
            }
            else if (_currentPage is Controls.SettingsPage)
            {
                btn_settings.Background = selectedBgBrush;
                path_settings.Stroke = primaryBrush;
                tb_settings.Foreground = primaryBrush;
            }
        }

        /// <summary>
        /// Handles every close request that reaches the window, such as a system close. The custom
        /// close button goes through closeWanFlowWindows instead and never calls Close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Switch-user and logout have already cleared the session, so the close is allowed and
            // the tray icon is disposed so that no second icon is left behind once a new window
            // creates its own.
            if (isSwitchOrLogout)
            {
                // 注销或切换时，正常关闭，清理托盘图标
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
                e.Cancel = false;
                return;
            }

            // While Service.ifConnect is true the close is cancelled and the user is told to stop
            // the service first; nothing else happens.
            if (Service.ifConnect == true)
            {
                e.Cancel = true;
                WF_OKView okmsg1 = new WF_OKView
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStopSaaS"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg1.ShowDialog();
                return;
            }

            if (Service.CloseOnExit)
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
                // With CloseOnExit set, the process is killed outright after disposing the tray
                // icon, with no confirmation, unlike the custom close button.
                Process currentProcess = Process.GetCurrentProcess();
                currentProcess.Kill();
                e.Cancel = false;
            }
            else
            {
                // Otherwise the window is only hidden and taken off the taskbar. RestoreFromTray
                // relies on ShowInTaskbar being false to know it must make the window visible
                // again, and the balloon is asked to show for 1000 ms.
                e.Cancel = true;
                this.Hide();
                this.ShowInTaskbar = false;
                if (notifyIcon != null)
                {
                    notifyIcon.BalloonTipTitle = GetLocalizedString("AppName");
                    notifyIcon.BalloonTipText = GetLocalizedString("AppRunBack");
                    notifyIcon.ShowBalloonTip(1000);
                }
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the primary mouse button is not down, for example on a
                // right click, so the exception is swallowed and the click is simply ignored.
                DragMove();
            }
            catch
            {
            }
        }

        private void gd_close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Routes the custom close button through the shared exit logic rather than Close, so
            // Window_Closing is not involved.
            closeWanFlowWindows();
        }

        private void gd_min_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void closeWanFlowWindows()
        {
            // The same connection guard as Window_Closing: while connected the window neither
            // exits nor hides.
            if (Service.ifConnect == true)
            {
                WF_OKView okmsg1 = new WF_OKView
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStopSaaS"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg1.ShowDialog();
                return;
            }

            if (Service.CloseOnExit)
            {
                // With CloseOnExit set, the user must confirm, and only a positive isSelect kills
                // the process. Cancelling leaves the window open and visible.
                WF_OKCancelView okmsg = new WF_OKCancelView
                {
                    DialogContent = GetLocalizedString("Main_Close_Confirm"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg.ShowDialog();
                if (okmsg.isSelect == true)
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    currentProcess.Kill();
                }
            }
            else
            {
                // Hides to the tray without the balloon tip that Window_Closing shows.
                this.Hide();
                this.ShowInTaskbar = false;
            }
        }

        // ==================== 用户中心菜单 ====================

        private void UserAvatar_Click(object sender, MouseButtonEventArgs e)
        {
            UserInfoWindow userInfoWindow = new UserInfoWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            userInfoWindow.ShowDialog();
        }

        private void tb_switchUser_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Switching users is refused while connected, with the same message as closing.
            if (Service.ifConnect == true)
            {
                WF_OKView okmsg1 = new WF_OKView
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStopSaaS"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg1.ShowDialog();
                return;
            }

            WF_OKCancelView okmsg = new WF_OKCancelView
            {
                DialogContent = GetLocalizedString("Main_Menu_Change") + "?",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            okmsg.ShowDialog();

            if (okmsg.isSelect == true)
            {
                // Set before the asynchronous logout so that the this.Close() in the callback
                // passes straight through Window_Closing.
                isSwitchOrLogout = true;
                try
                {
                    // AutoLogin is turned off for the outgoing user before Service.username is
                    // cleared below, since the credential is looked up by that name. Store errors
                    // are ignored.
                    CredentialItem credential = CredentialStore.LoadUserCredential(Service.username);
                    credential.AutoLogin = false;
                    CredentialStore.SaveUserCredential(credential);
                }
                catch { }

                // Whatever the logout result, the session is torn down: the node selection, node
                // list, username and token fields are cleared, SessionEnded("Switch") is raised,
                // the tray icon is disposed and the window closes. Error and any other state first
                // show msgLogout.Message in a modal dialog.
                Service.UserAppDeviceLogout((msgLogout) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        switch (msgLogout.State)
                        {
                            case MsgState.Susuccess:
                                Service.SelectVPN = new VPNClass { };
                                Service.lc_select_server_id = "";
                                Service.VpnList.Clear();
                                Service.username = "";
                                Service.user_token = "";
                                Service.user_token_type = "";
                                SessionEnded?.Invoke("Switch");
                                if (notifyIcon != null) { notifyIcon.Dispose(); notifyIcon = null; }
                                this.Close();
                                break;
                            case MsgState.Error:
                                Service.SelectVPN = new VPNClass { };
                                Service.lc_select_server_id = "";
                                Service.VpnList.Clear();
                                Service.username = "";
                                Service.user_token = "";
                                Service.user_token_type = "";
                                // The modal dialog blocks here, so SessionEnded and Close run only
                                // after the user dismisses it.
                                WF_OKView okmsg1 = new WF_OKView
                                {
                                    DialogContent = msgLogout.Message,
                                    Owner = this,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };
                                okmsg1.ShowDialog();
                                SessionEnded?.Invoke("Switch");
                                if (notifyIcon != null) { notifyIcon.Dispose(); notifyIcon = null; }
                                this.Close();
                                break;
                            default:
                                Service.SelectVPN = new VPNClass { };
                                Service.lc_select_server_id = "";
                                Service.VpnList.Clear();
                                Service.username = "";
                                Service.user_token = "";
                                Service.user_token_type = "";
                                WF_OKView okmsg2 = new WF_OKView
                                {
                                    DialogContent = msgLogout.Message,
                                    Owner = this,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };
                                okmsg2.ShowDialog();
                                SessionEnded?.Invoke("Switch");
                                if (notifyIcon != null) { notifyIcon.Dispose(); notifyIcon = null; }
                                this.Close();
                                break;
                        }
                    }));
                }, Service.device_uuid);
            }
        }

        private void tb_logout_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Logout is refused while connected, with the same message as closing.
            if (Service.ifConnect == true)
            {
                WF_OKView okmsg1 = new WF_OKView
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStopSaaS"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg1.ShowDialog();
                return;
            }

            WF_OKCancelView okmsg = new WF_OKCancelView
            {
                DialogContent = GetLocalizedString("Main_Signout_Confirm"),
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            okmsg.ShowDialog();

            if (okmsg.isSelect == true)
            {
                // Set before the asynchronous chain so that the final Close is not blocked or
                // turned into a hide-to-tray.
                isSwitchOrLogout = true;

                try
                {
                    // AutoLogin is cleared for the current username before the username field is
                    // wiped further down.
                    CredentialItem credential = CredentialStore.LoadUserCredential(Service.username);
                    credential.AutoLogin = false;
                    CredentialStore.SaveUserCredential(credential);
                }
                catch { }

                // Two calls run in sequence: device logout, then user logout, each result passed
                // back to the UI thread. The device logout result is not checked, and a user
                // logout error is only shown; the session is cleared and SessionEnded("Logout")
                // raised either way.
                Service.UserAppDeviceLogout((msgLogout) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Service.UserLogout((msgUserLogout) =>
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (msgUserLogout.State == MsgState.Error)
                                {
                                    WF_OKView okmsg1 = new WF_OKView
                                    {
                                        DialogContent = "退出登录失败: " + msgUserLogout.Message,
                                        Owner = this,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    };
                                    okmsg1.ShowDialog();
                                }

                                Service.SelectVPN = new VPNClass { };
                                Service.lc_select_server_id = "";
                                Service.VpnList.Clear();
                                Service.username = "";
                                Service.user_token = "";
                                Service.user_token_type = "";
                                SessionEnded?.Invoke("Logout");
                                if (notifyIcon != null)
                                {
                                    notifyIcon.Dispose();
                                    notifyIcon = null;
                                }
                                this.Close();
                            }));
                        });
                    }));
                }, Service.device_uuid);
            }
        }

        // ==================== 菜单导航 ====================

        private void btn_home_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The dashboard is created once. When reused it is told to reset its initialization
            // before being shown again, unlike the other cached pages.
            if (_dashboardPage == null)
            {
                _dashboardPage = new Controls.DashboardPage();
            }
            else
            {
                _dashboardPage.ResetInitialization();
            }
            NavigateToPage(_dashboardPage, GetLocalizedString("wf_page_title_dashboard"),
                GetLocalizedString("wf_page_subtitle_dashboard"));
        }

        private void btn_saas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_saasServicePage == null)
            {
                // A reused SaaS page is shown as is, without the RefreshRuleDisplay call that
                // Window_Loaded makes.
                _saasServicePage = new Controls.SaaSServicePage();
            }
            NavigateToPage(_saasServicePage, GetLocalizedString("wf_page_title_saas"),
                GetLocalizedString("wf_page_subtitle_saas"));
        }

        private void btn_nodes_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Changing node is blocked while connected, and this guard uses the
            // "Main_Speed_NeedStop" key rather than the SaaS one used by closing and logout.
            if (Service.ifConnect == true)
            {
                WF_OKView okmsg1 = new WF_OKView
                {
                    DialogContent = GetLocalizedString("Main_Speed_NeedStop"),
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                okmsg1.ShowDialog();
                return;
            }

            WF_NodeWindow nodeWindow = new WF_NodeWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // A new node window is built for each click, so the handler is attached once per
            // dialog. NodeWindow_NodeSelected runs only if that window raises the event before
            // ShowDialog returns.
            nodeWindow.NodeSelected += new WF_NodeWindow.NodeSelectedHandler(NodeWindow_NodeSelected);
            nodeWindow.ShowDialog();
        }

        /// <summary>
        /// 节点选择完成回调
        /// </summary>
        private void NodeWindow_NodeSelected(VPNClass value)
        {
            // A null selection changes nothing.
            if (value != null)
            {
                // 更新当前选择的节点
                Service.SelectVPN = value;
                // The in-memory selection and the saved id are updated first, then the id is
                // stored under the current username so the next InitializeNodeList can restore it.
                Service.lc_select_server_id = value.Id;

                // 保存用户的选择（按用户名保存）                
                CredentialItem credential = CredentialStore.LoadUserCredential(Service.username);
                credential.Server = value.Id;
                CredentialStore.SaveUserCredential(credential);   

                // 更新当前页面的节点显示
                if (_currentPage is Controls.SaaSServicePage saasPage)
                {
                    // Only the SaaS page is updated, and only when it is on display; the rule
                    // display is refreshed only when saas_rule_only is 1 and the node has a
                    // Saas_Id.
                    saasPage.UpdateNodeDisplay(value.Name);
                    
                    // 如果saas_rule_only=1，立即更新规则显示
                    if (Service.saas_rule_only == 1 && !string.IsNullOrEmpty(value.Saas_Id))
                    {
                        saasPage.RefreshRuleDisplay();
                    }
                }
            }
        }

        private void btn_logs_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_logsPage == null)
            {
                _logsPage = new Controls.LogsPage();
            }
            NavigateToPage(_logsPage, GetLocalizedString("wf_page_title_activity_log"),
                GetLocalizedString("wf_page_subtitle_activity_log"));
        }

        private void btn_devices_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_devicesPage == null)
            {
                _devicesPage = new Controls.DevicesPage();
            }
            NavigateToPage(_devicesPage, GetLocalizedString("wf_page_title_devices"),
                GetLocalizedString("wf_page_subtitle_devices"));
        }

        private void btn_settings_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_settingsPage == null)
            {
                // The language event is subscribed only once, at the moment the cached settings
                // page is created.
                _settingsPage = new Controls.SettingsPage();
                _settingsPage.LanguageChanged += SettingsPage_LanguageChanged;
            }
            NavigateToPage(_settingsPage, GetLocalizedString("wf_page_title_settings"),
                GetLocalizedString("wf_page_subtitle_settings"));
        }

        /// <summary>
        /// 设置页面语言变更回调
        /// </summary>
        private void SettingsPage_LanguageChanged(string languageCode)
        {
            // Setting Service.applang first is required, because LoadLanguageResource reads it to
            // build the dictionary path.
            Service.applang = languageCode;

            // 重新加载语言资源
            LoadLanguageResource();

            // 刷新菜单文本
            RefreshMenuText();

            // 刷新当前页面的语言
            if (_currentPage is Controls.DashboardPage && _dashboardPage != null)
            {
                // Image sources are saved before re-navigating and restored afterwards, around the
                // NavigateToPage call that re-applies the page and its header text from the new
                // dictionary.
                _dashboardPage.SaveImageSources();  // 保存图片资源
                // 重新加载Dashboard页面以刷新文本
                NavigateToPage(_dashboardPage, GetLocalizedString("wf_page_title_dashboard"),
                GetLocalizedString("wf_page_subtitle_dashboard"));

                _dashboardPage.RestoreImageSources(); // 恢复图片资源
            }
            else if (_currentPage is Controls.SaaSServicePage && _saasServicePage != null)
            {
                // 重新加载SaaS Service页面以刷新文本
                NavigateToPage(_saasServicePage, GetLocalizedString("wf_page_title_saas"),
                GetLocalizedString("wf_page_subtitle_saas"));

                // Re-navigating only rewrites the header title and subtitle. The SaaS and Settings
                // pages are also asked to refresh their own text, while Logs and Devices get only
                // the new header.
                _saasServicePage.RefreshLocalizedText();
            }
            else if (_currentPage is Controls.LogsPage && _logsPage != null)
            {
                // 重新加载Logs页面以刷新文本
                NavigateToPage(_logsPage, GetLocalizedString("wf_page_title_activity_log"),
                GetLocalizedString("wf_page_subtitle_activity_log"));
            }
            else if (_currentPage is Controls.DevicesPage && _devicesPage != null)
            {
                // 重新加载Devices页面以刷新文本
                NavigateToPage(_devicesPage, GetLocalizedString("wf_page_title_devices"),
                GetLocalizedString("wf_page_subtitle_devices"));
            }
            else if (_currentPage is Controls.SettingsPage && _settingsPage != null)
            {
                // 重新加载Settings页面以刷新文本
                NavigateToPage(_settingsPage, GetLocalizedString("wf_page_title_settings"),
                GetLocalizedString("wf_page_subtitle_settings"));
                _settingsPage.RefreshLocalizedText();
            }
        }

        /// <summary>
        /// 刷新菜单文本
        /// </summary>
        private void RefreshMenuText()
        {
            try
            {
                // Only three of the five menu labels are rewritten here.
                tb_home.Text = GetLocalizedString("wf_main_dashboard");
                tb_saas.Text = GetLocalizedString("wf_main_saas_service");
                tb_settings.Text = GetLocalizedString("wf_main_settings");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        private string GetLocalizedString(string key)
        {
            // Lookup order is merged dictionaries in list order, then the window's own Resources,
            // then application-wide resources. A value that is missing, not a string or empty
            // moves on to the next source.
            try
            {
                // 先尝试从语言资源获取
                foreach (var dict in this.Resources.MergedDictionaries)
                {
                    if (dict.Contains(key))
                    {
                        string value = dict[key] as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }

                // 如果没有找到，尝试从主Resources直接获取
                if (this.Resources.Contains(key))
                {
                    string value = this.Resources[key] as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }

                // 如果还没找到，尝试从Application资源获取
                try
                {
                    // FindResource throws when the key is not found anywhere, so the inner catch
                    // turns that into a fall-through to the last step.
                    string appValue = System.Windows.Application.Current.FindResource(key) as string;
                    if (!string.IsNullOrEmpty(appValue))
                    {
                        return appValue;
                    }
                }
                catch
                {
                }

                // 如果都没找到，返回key本身
                return key;
            }
            catch (Exception ex)
            {
                // When every source fails the key itself is returned, for example a missing
                // "wf_page_title_saas" shows that exact text as the title.
                return key;
            }
        }

        /// <summary>
        /// 从托盘恢复显示并前置窗口
        /// </summary>
        public void RestoreFromTray()
        {
            // ShowInTaskbar false marks a window hidden to the tray by either hide path, so it is
            // made visible again. A merely minimized window is restored to normal, and Activate
            // brings it to the front.
            if (!ShowInTaskbar)
            {
                ShowInTaskbar = true;
                Visibility = System.Windows.Visibility.Visible;
            }
            if (WindowState == System.Windows.WindowState.Minimized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// 初始化托盘图标
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                // The icon is static and shared. A second window does not create a duplicate while
                // one exists, and switch-user and logout dispose it and set it to null so the next
                // window builds a fresh one.
                if (notifyIcon != null)
                {
                    return;
                }

                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Text = Service.appname;

                // Icon files are probed in order: "logo.ico" and "Res/logo.ico" relative to the
                // current working directory, then the same two names under the application base
                // directory, and finally the embedded manifest resource "CyleNor.logo.ico".
                string iconPath = "logo.ico";

                if (!System.IO.File.Exists(iconPath))
                {
                    iconPath = "Res/logo.ico";
                }

                if (!System.IO.File.Exists(iconPath))
                {
                    iconPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
                }

                if (!System.IO.File.Exists(iconPath))
                {
                    iconPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Res", "logo.ico");
                }

                if (System.IO.File.Exists(iconPath))
                {
                    notifyIcon.Icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    try
                    {
                        using System.IO.Stream resStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CyleNor.logo.ico");
                        // If no file or resource is found, the icon is left unset and the tray
                        // icon is still made visible.
                        if (resStream != null)
                        {
                            notifyIcon.Icon = new System.Drawing.Icon(resStream);
                        }
                    }
                    catch (Exception resEx)
                    {
                    }
                }

                notifyIcon.Visible = true;
                notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
                // Menu labels are resolved once, here, so a later language change does not rename
                // them.
                notifyIcon.ContextMenuStrip.Items.Add(GetLocalizedString("Show_App"), null, ShowWindow);
                notifyIcon.ContextMenuStrip.Items.Add(GetLocalizedString("Clode_App"), null, CloseWindow);
                notifyIcon.MouseDoubleClick += OnNotifyIconDoubleClick;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 显示应用
        /// </summary>
        private void ShowWindow(object sender, EventArgs e)
        {
            RestoreFromTray();
        }

        /// <summary>
        /// 关闭应用
        /// </summary>
        private void CloseWindow(object sender, EventArgs e)
        {
            // 托盘“退出”按退出处理，结束后还原用户的退出设置
            bool closeOnExit = Service.CloseOnExit;
            // Forces the confirm-and-kill branch of closeWanFlowWindows, so the tray exit item
            // quits even when the user's setting is hide-to-tray. The original value is put back
            // afterwards, which matters when the user cancels or when the guard refuses because
            // the service is connected.
            Service.CloseOnExit = true;
            closeWanFlowWindows();
            Service.CloseOnExit = closeOnExit;
        }

        /// <summary>
        /// 右下角通知图标鼠标双击回调
        /// </summary>
        private void OnNotifyIconDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Double-clicking the tray icon does the same as the show menu item.
            RestoreFromTray();
        }
    }
}
