/*
 * Shows the line list in a draggable window and raises NodeSelected with the clicked VPNClass
 * before closing. On load it uses Service.VpnList when that list already has entries; otherwise it
 * fetches the list through Service.GetNodeList. It then shows either the list or the error text in
 * tb_state.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CyleNor
{
    /// <summary>
    /// WF_NodeWindow.xaml 的交互逻辑：线路（节点）选择，点击一项即选中并关闭
    /// </summary>
    public partial class WF_NodeWindow : Window
    {
        public delegate void NodeSelectedHandler(VPNClass value);
        public event NodeSelectedHandler NodeSelected;

        public WF_NodeWindow()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Service.VpnList.Count > 0)
            {
                ShowNodes();
                return;
            }
            // 列表为空时先向门户获取
            Service.GetNodeList(msg =>
            {
                MsgState state = msg.State;
                string text = msg.Message;
                // The callback runs on a worker task, so the update is moved onto the window's
                // thread with Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    if (state == MsgState.Susuccess)
                    {
                        ShowNodes();
                    }
                    else
                    {
                        tb_state.Text = text;
                    }
                });
            });
        }

        // 显示节点列表，当前线路加标记
        private void ShowNodes()
        {
            string currentId = Service.SelectVPN?.Id;
            // The projection works on a copy of VpnList. Example: Location "HK" with an empty Info
            // gives Place "HK", and Plan_Name "Pro" with Plan_Bandwidth "100" gives Plan "Pro ·
            // 100 Mbps"; an empty bandwidth drops the Mbps part.
            ic_nodes.ItemsSource = Service.VpnList.ToList().Select(v => new
            {
                Node = v,
                Place = string.Join(" · ", new[] { v.Location, v.Info }.Where(s => !string.IsNullOrEmpty(s))),
                Plan = string.Join(" · ", new[] { v.Plan_Name, string.IsNullOrEmpty(v.Plan_Bandwidth) ? "" : v.Plan_Bandwidth + " Mbps" }.Where(s => !string.IsNullOrEmpty(s))),
                Current = v.Id == currentId ? Visibility.Visible : Visibility.Collapsed
            }).ToList();
            if (Service.VpnList.Count > 0)
            {
                tb_state.Visibility = Visibility.Collapsed;
            }
            else
            {
                // SetResourceReference ties the empty-list text to the wf_node_empty resource, so
                // the text follows the merged language dictionary.
                tb_state.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "wf_node_empty");
            }
        }

        private void Node_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // If the clicked element's Tag is not a VPNClass, subscribers receive null. The event
            // is raised before Close, so handlers run while the window is still open.
            NodeSelected?.Invoke(((FrameworkElement)sender).Tag as VPNClass);
            Close();
        }

        private void btn_close_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, for
            // example on a right click, so that exception is ignored.
            try { DragMove(); } catch { }
        }
    }
}
