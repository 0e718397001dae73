/*
 * Device list view. Each Loaded calls Service.GetDeviceList and, from its callback, passes the
 * result state, the message and a copy of Service.DeviceList to the UI thread. ShowDevices then
 * shows either a state box or one card per device. The state box covers a failed load, with the
 * message as detail, and an empty list. Cards are built by CreateDeviceItem, and the card whose
 * Device_Uuid equals Service.device_uuid gets a highlighted border and a "this device" badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyleNor.Controls
{
    public partial class DevicesPage : UserControl
    {
        public DevicesPage()
        {
            InitializeComponent();
            // 每次显示时刷新设备列表
            this.Loaded += DevicesPage_Loaded;
        }

        private void DevicesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The callback can run off the UI thread, so it touches no controls itself.
            Service.GetDeviceList((msg) =>
            {
                // message 为共享对象，先取出结果再切回界面线程
                MsgState state = msg.State;
                string text = msg.Message;
                // The list is copied inside the callback, so ShowDevices works on the values as
                // they were when the result arrived.
                List<DeviceClass> devices = Service.DeviceList.ToList();
                this.Dispatcher.BeginInvoke(new Action(() => ShowDevices(state, text, devices)));
            });
        }

        private void ShowDevices(MsgState state, string text, List<DeviceClass> devices)
        {
            // Old cards are removed first, so they do not stay visible when the state box is
            // shown.
            devicesList.Children.Clear();

            // A failure takes precedence over an empty list. The server message appears as detail
            // only on failure and is cleared for an empty list.
            if (state != MsgState.Susuccess || devices.Count == 0)
            {
                bool failed = state != MsgState.Susuccess;
                tb_state.SetResourceReference(TextBlock.TextProperty, failed ? "wf_devices_load_failed" : "wf_devices_empty");
                tb_state_detail.Text = failed ? text : "";
                bd_state.Visibility = Visibility.Visible;
                return;
            }

            bd_state.Visibility = Visibility.Collapsed;
            foreach (var device in devices)
            {
                devicesList.Children.Add(CreateDeviceItem(device, device.Device_Uuid == Service.device_uuid));
            }
        }

        private FrameworkElement CreateDeviceItem(DeviceClass device, bool isThisDevice)
        {
            var primary = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));  // #2563EB
            var lightBlue = new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF)); // #EFF6FF

            var grid = new Grid();
            // Three columns: the icon (auto), the texts (filling the space) and the badge (auto).
            // The badge column stays empty for other devices.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 设备图标
            var icon = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(8),
                Background = lightBlue,
                Child = new Path
                {
                    Width = 20,
                    Height = 20,
                    Stretch = Stretch.Uniform,
                    StrokeThickness = 2,
                    Stroke = primary,
                    Data = Geometry.Parse("M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20")
                }
            };
            grid.Children.Add(icon);

            // 名称、平台与最近在线时间
            var lastSeen = new Run();
            // The label follows language changes through a resource reference, while the platform
            // and time around it are plain text.
            lastSeen.SetResourceReference(Run.TextProperty, "wf_devices_last_seen");
            var info = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)), // #64748B
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            info.Inlines.Add(new Run(device.Platform + " · "));
            info.Inlines.Add(lastSeen);
            info.Inlines.Add(new Run(" " + device.Last_Seen));

            var texts = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(device.Device_Name) ? device.Device_Uuid : device.Device_Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), // #1E293B
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = device.Device_Uuid
            });
            texts.Children.Add(info);
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            // 本机标记
            if (isThisDevice)
            {
                var badgeText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = primary };
                badgeText.SetResourceReference(TextBlock.TextProperty, "wf_devices_this_device");
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = lightBlue,
                    Padding = new Thickness(10, 4, 10, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = badgeText
                };
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = isThisDevice ? primary : new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)), // #E2E8F0
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12),
                Child = grid
            };
        }
    }
}
