/*
 * Confirmation box: the caller sets the title and content, shows it, then reads isSelect. The
 * properties read and write the text blocks directly. Only the OK button sets the flag to true;
 * cancel or any other way of closing leaves it false.
 */
using System.Windows;
using System.Windows.Input;

namespace CyleNor
{
    /// <summary>
    /// WF_OKCancelView.xaml 的交互逻辑：确定/取消确认框，isSelect 仅在点“确定”后为 true
    /// </summary>
    public partial class WF_OKCancelView : Window
    {
        /// <summary>
        /// Read by the caller once the window has closed.
        /// </summary>
        public bool isSelect = false;

        public WF_OKCancelView()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
        }

        /// <summary>标题，不设置时为默认的“提示”</summary>
        public string DialogTitle
        {
            get { return tb_title.Text; }
            set { tb_title.Text = value; }
        }

        /// <summary>提示内容</summary>
        public string DialogContent
        {
            get { return tb_content.Text; }
            set { tb_content.Text = value; }
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            isSelect = true;
            Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            isSelect = false;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, so that case is ignored.
            try { DragMove(); } catch { }
        }
    }
}
