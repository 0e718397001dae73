/*
 * A WPF user control that shows a fixed list of four sample nodes, lets the user pick one, and
 * shows simulated upload and download figures while a toggle is on. On load it binds and fills the
 * list, shows the selected node's details, and starts a one-second timer if the toggle is already
 * checked. Clicking a node row resets every node's IsSelected flag, refreshes the list, redraws
 * the details and raises NodeSelected. Checking the toggle writes random speeds and starts the
 * timer, unchecking stops it and writes zeros, and both raise ConnectionStateChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNor.Controls
{
    /// <summary>
    /// Interaction logic for SaasControl.xaml
    /// </summary>
    public partial class SaasControl : UserControl
    {
        /// <summary>
        /// Ticks on the UI dispatcher thread, so its handler can write TextBlocks directly.
        /// </summary>
        private DispatcherTimer trafficUpdateTimer;
        /// <summary>
        /// NodeItem raises no change notifications, so edits to its properties reach the list only
        /// through Items.Refresh.
        /// </summary>
        private ObservableCollection<NodeItem> nodeItems;
        
        // 定义连接状态变化事件
        public event EventHandler ConnectionStateChanged;
        
        // 定义节点选择事件
        public event EventHandler<NodeSelectedEventArgs> NodeSelected;
        
        public SaasControl()
        {
            InitializeComponent();
            nodeItems = new ObservableCollection<NodeItem>();
            trafficUpdateTimer = new DispatcherTimer();
            trafficUpdateTimer.Interval = TimeSpan.FromSeconds(1);
            trafficUpdateTimer.Tick += TrafficUpdateTimer_Tick;
            this.Loaded += SaasControl_Loaded;
            this.Unloaded += (s, e) => trafficUpdateTimer.Stop(); // 离开可视树时停表，重新加载时按开关恢复
        }
        
        private void SaasControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载控件
            NodeList.ItemsSource = nodeItems;
            // Loaded can fire again when the control re-enters the visual tree, and each time the
            // list is rebuilt with Singapore-01 selected, discarding an earlier user choice.
            LoadSampleNodes();
            UpdateSelectedNodeInfo();
            // IsChecked is a nullable bool, so both false and null leave the timer stopped.
            if (ConnectToggle.IsChecked == true) trafficUpdateTimer.Start();
        }
        
        // 加载示例节点
        private void LoadSampleNodes()
        {
            // 清空节点列表
            nodeItems.Clear();
            
            // 添加示例节点
            nodeItems.Add(new NodeItem 
            { 
                Id = 1, 
                Name = "Singapore-01", 
                Region = "Asia Pacific", 
                Initial = "S",
                RegionColor = new SolidColorBrush(Color.FromRgb(66, 133, 244)),
                Latency = "72 ms",
                OnlineUsers = "125",
                IsSelected = true
            });
            
            nodeItems.Add(new NodeItem 
            { 
                Id = 2, 
                Name = "Tokyo-02", 
                Region = "Asia Pacific", 
                Initial = "T",
                RegionColor = new SolidColorBrush(Color.FromRgb(219, 68, 55)),
                Latency = "85 ms",
                OnlineUsers = "98",
                IsSelected = false
            });
            
            nodeItems.Add(new NodeItem 
            { 
                Id = 3, 
                Name = "California-01", 
                Region = "North America", 
                Initial = "C",
                RegionColor = new SolidColorBrush(Color.FromRgb(15, 157, 88)),
                Latency = "120 ms",
                OnlineUsers = "213",
                IsSelected = false
            });
            
            nodeItems.Add(new NodeItem 
            { 
                Id = 4, 
                Name = "London-01", 
                Region = "Europe", 
                Initial = "L",
                RegionColor = new SolidColorBrush(Color.FromRgb(244, 160, 0)),
                Latency = "146 ms", 
                OnlineUsers = "176",
                IsSelected = false
            });
        }
        
        // 更新选中节点信息
        private void UpdateSelectedNodeInfo()
        {
            // 查找选中的节点
            NodeItem selectedNode = null;
            // The first selected node wins; if none is selected, the detail fields keep their
            // previous text.
            foreach (var node in nodeItems)
            {
                if (node.IsSelected)
                {
                    selectedNode = node;
                    break;
                }
            }
            
            // 如果找到选中节点，更新信息显示
            if (selectedNode != null)
            {
                NodeName.Text = selectedNode.Name;
                NodeRegion.Text = selectedNode.Region;
                NodeLatency.Text = selectedNode.Latency;
                NodeExpiry.Text = "2023-12-31"; // 示例数据
            }
        }
        
        // 节点选择事件处理
        private void NodeSelectButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            // Tag must convert to an int, and a non-numeric string throws FormatException. An id
            // matching no node leaves every node unselected and the details unchanged, yet
            // NodeSelected is still raised.
            if (border != null && border.Tag != null)
            {
                // 获取节点ID
                int nodeId = Convert.ToInt32(border.Tag);
                
                // 更新所有节点的选中状态
                foreach (var node in nodeItems)
                {
                    // Assigning every node, not just the clicked one, keeps at most one selected
                    // as long as ids are unique.
                    node.IsSelected = (node.Id == nodeId);
                }
                
                // 刷新列表
                NodeList.Items.Refresh();
                
                // 更新选中节点信息
                UpdateSelectedNodeInfo();
                
                // 触发节点选择事件
                NodeSelected?.Invoke(this, new NodeSelectedEventArgs { NodeId = nodeId });
            }
        }
        
        // 连接按钮点击事件处理
        private void ConnectToggle_Checked(object sender, RoutedEventArgs e)
        {
            Random random = new Random();
            // Next(1, 5) returns 1 to 4 and NextDouble adds [0, 1), so upload lies in [1, 5) and
            // download in [10, 20); for example, 3 plus 0.46 gives 3.46, shown as "3.5".
            double upload = random.Next(1, 5) + random.NextDouble();
            double download = random.Next(10, 20) + random.NextDouble();
            
            UpdateTrafficData(upload, download);
            
            // 启动流量刷新定时器
            trafficUpdateTimer.Start();
            
            // 触发连接状态变更事件
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// The timer is stopped before zeros are written, so no later tick replaces them.
        /// </summary>
        private void ConnectToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // 停止流量刷新定时器
            trafficUpdateTimer.Stop();
            
            // 断开连接
            UpdateTrafficData(0, 0);
            
            // 触发连接状态变更事件
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        
        // 定时刷新流量数据
        private void TrafficUpdateTimer_Tick(object sender, EventArgs e)
        {
            // A new Random is created on each tick, with the same ranges as the Checked handler.
            Random random = new Random();
            double upload = random.Next(1, 5) + random.NextDouble();
            double download = random.Next(10, 20) + random.NextDouble();
            
            UpdateTrafficData(upload, download);
        }
        
        // 更新流量数据显示
        private void UpdateTrafficData(double upload, double download)
        {
            // F1 rounds to one decimal using the current culture, so 0 shows as "0.0" and 12.97 as
            // "13.0".
            UploadSpeed.Text = upload.ToString("F1");
            DownloadSpeed.Text = download.ToString("F1");
        }
        
        // 检查是否已连接
        public bool IsConnected()
        {
            // An indeterminate (null) toggle counts as not connected.
            return ConnectToggle.IsChecked.GetValueOrDefault();
        }
        
        // 设置控件连接状态
        public void SetConnectionState(bool isConnected)
        {
            // Changing IsChecked runs the Checked or Unchecked handler, so the timer, the figures
            // and ConnectionStateChanged follow; setting the current value raises nothing.
            ConnectToggle.IsChecked = isConnected;
        }
    }
    
    // 节点选择事件参数类
    public class NodeSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the clicked row's Tag value, which is not checked against the list.
        /// </summary>
        public int NodeId { get; set; }
    }
    
    // 节点项数据类
    public class NodeItem
    {
        /// <summary>
        /// Latency and OnlineUsers are display strings, and RegionColor is the brush for the row's
        /// initial badge.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; }
        public string Initial { get; set; }
        public Brush RegionColor { get; set; }
        public string Latency { get; set; }
        public string OnlineUsers { get; set; }
        public bool IsSelected { get; set; }
    }
} 
