/*
 * As soon as the window loads, a background task downloads the installer into a temp folder and
 * passes percent progress to the bar through the dispatcher. On success it starts the installer
 * through the shell and kills this process. If the download fails or the installer will not start,
 * it shows the failure text and shows the close button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyleNor
{
    /// <summary>
    /// WF_Update.xaml 的交互逻辑：下载新版本安装程序，启动后退出本程序
    /// </summary>
    public partial class WF_Update : Window
    {
        public WF_Update()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 安装程序下载到临时目录，文件名取自下载地址
            string file = Path.Combine(Path.GetTempPath(), "CyleNor", Path.GetFileName(Service.remote_download_url.Split('?')[0]));
            Task.Factory.StartNew(() =>
            {
                MsgBase msg = Service.DownloadFile(Service.remote_download_url, file, (percent) =>
                {
                    // Progress arrives on the worker thread, so the controls are updated through
                    // the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        pb_download.Value = percent;
                        tb_percent.Text = percent + "%";
                    });
                });
                Dispatcher.Invoke(() =>
                {
                    if (msg.State == MsgState.Susuccess)
                    {
                        try
                        {
                            // UseShellExecute opens the file through its shell association; Kill
                            // then ends this process at once, without the normal application
                            // shutdown.
                            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                            Process.GetCurrentProcess().Kill();
                            return;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // A resource reference keeps the text tied to the resource, so it follows a
                    // change of language.
                    tb_status.SetResourceReference(TextBlock.TextProperty, "wf_update_failed");
                    btn_close.Visibility = Visibility.Visible;
                });
            });
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
    }
}
