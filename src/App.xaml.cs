/*
 * Starts the program: it reads the INI settings and the device uuid, then restores the last user's
 * stored credential into Service. With AutoLogin on and a saved token it opens the main window
 * directly; otherwise it first shows a modal login window. When the main window ends its session
 * with "Switch" or "Logout", the app starts its own executable again and shuts this process down.
 * LoadLanguageResource is the shared helper that windows call from their constructors to merge the
 * current language dictionary.
 */
using System;
using System.Diagnostics;
using System.Windows;
using CyleNor.Functions;

namespace CyleNor
{
    /// <summary>
    /// App.xaml 的交互逻辑：程序入口
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Service.ReadConfig();
            Service.device_uuid = CredentialStore.GetDeviceUuid();

            // 恢复最后登录用户的凭据（token、线路、规则、设置）
            CredentialItem credential = null;
            if (CredentialStore.LastUsername != "")
            {
                credential = CredentialStore.LoadUserCredential(CredentialStore.LastUsername);
                CredentialStore.ApplyUserCredential(credential);
            }

            // Both checks matter: a credential with AutoLogin off, as after a logout, or with an
            // empty token falls through to the login window.
            if (credential != null && credential.AutoLogin && credential.Token != "")
            {
                ShowMainWindow();
            }
            else
            {
                ShowLoginWindow();
            }
        }

        // 登录窗口：登录成功打开主窗口，未登录就关闭则退出程序
        private void ShowLoginWindow()
        {
            WF_LoginWindow login = new WF_LoginWindow();
            // ShowDialog blocks until the login window closes. Only a true DialogResult counts as
            // success, so false or null (for example closing with the X) ends the app.
            if (login.ShowDialog() == true)
            {
                ShowMainWindow();
            }
            else
            {
                Current.Shutdown();
            }
        }

        // 主窗口：切换用户或退出登录后重新启动程序（AutoLogin 已存为 false，新进程显示登录窗口），
        // 上一用户的页面与 Service 状态不会留到下一次登录
        private void ShowMainWindow()
        {
            WF_MainWindow main = new WF_MainWindow();
            main.SessionEnded += (value) =>
            {
                if (value == "Switch" || value == "Logout")
                {
                    // BeginInvoke queues the restart on the application dispatcher, so it runs on
                    // the UI thread after the SessionEnded handler has returned.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Process.Start(Environment.ProcessPath);
                        Current.Shutdown();
                    }));
                }
            };
            main.Show();
        }

        /// <summary>
        /// 把当前语言资源并入窗口资源，供 {DynamicResource …} 取文本（与 WF_MainWindow 相同的字典）
        /// </summary>
        public static void LoadLanguageResource(FrameworkElement target)
        {
            try
            {
                // A null or empty applang falls back to zh-CN; for example, applang "en-US" loads
                // /lang/Resources.en-US.xaml. If the dictionary can't be loaded, the exception is
                // swallowed and the element keeps only its own resources.
                string currentLang = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
                target.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri($"/lang/Resources.{currentLang}.xaml", UriKind.Relative)
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
