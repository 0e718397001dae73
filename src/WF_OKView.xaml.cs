/*
 * Message box with a single OK button that closes it; the caller sets the text through
 * DialogContent, which writes straight into the text block.
 */
using System.Windows;
using System.Windows.Input;

namespace CyleNor
{
    /// <summary>
    /// WF_OKView.xaml 的交互逻辑：只有“确定”的提示框
    /// </summary>
    public partial class WF_OKView : Window
    {
        public WF_OKView()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
        }

        /// <summary>提示内容</summary>
        public string DialogContent
        {
            get { return tb_content.Text; }
            set { tb_content.Text = value; }
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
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
