/*
 * Checks that account and password are not empty, then passes both to an asynchronous login call.
 * Its callback returns to the UI thread, re-enables the button and either sets DialogResult to
 * true or shows the returned message. The account box starts with the last stored username;
 * closing through the close grid leaves DialogResult unset, which ShowDialog reports as false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CyleNor.Functions;

namespace CyleNor
{
    /// <summary>
    /// WF_LoginWindow.xaml 的交互逻辑：账号密码登录，成功时 DialogResult 为 true
    /// </summary>
    public partial class WF_LoginWindow : Window
    {
        public WF_LoginWindow()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
            // 预填最后登录的用户
            tb_account.Text = CredentialStore.LastUsername;
        }

        private void btn_login_Click(object sender, RoutedEventArgs e)
        {
            // The account is trimmed but the password is not, so spaces in it count.
            string account = tb_account.Text.Trim();
            string password = pb_password.Password;
            if (account == "" || password == "")
            {
                // The as-cast gives null when the resource is missing or is not a string.
                tb_error.Text = TryFindResource("wf_login_empty") as string;
                return;
            }

            tb_error.Text = "";
            // Disabled until the callback runs, so a second request cannot start meanwhile.
            btn_login.IsEnabled = false;
            Service.UserLogin((msg) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    btn_login.IsEnabled = true;
                    if (msg.State == MsgState.Susuccess)
                    {
                        // Setting DialogResult also closes the window; this is only valid when it
                        // was opened with ShowDialog.
                        DialogResult = true;
                        return;
                    }
                    tb_error.Text = msg.Message;
                }));
            }, account, password);
        }

        private void gd_close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
    }
}
