/*
 * Read-only window that copies the account and device fields from static Service members into its
 * text blocks once, at construction; pressing the mouse drags it.
 */
using System.Windows;
using System.Windows.Input;

namespace CyleNor
{
    /// <summary>
    /// UserInfoWindow.xaml 的交互逻辑：显示当前登录账号与本机设备标识
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        public UserInfoWindow()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
            tb_phone.Text = Service.phone;
            tb_email.Text = Service.email;
            tb_role.Text = Service.user_role;
            tb_uid.Text = Service.uid;
            tb_device.Text = Service.device_uuid;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, so that case is ignored.
            try { DragMove(); } catch { }
        }
    }
}
