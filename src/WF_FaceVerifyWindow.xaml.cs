/*
 * Shows a verification link as a QR code and polls a status service every two seconds until it
 * reports success. The timer starts in the constructor and stops only when the window closes. Each
 * tick starts one asynchronous query and skips while one is outstanding; the callback returns to
 * the UI thread to clear that flag and act on the result. Success sets Verified and closes, an
 * error state shows its message while polling goes on, and other states change nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace CyleNor
{
    /// <summary>
    /// WF_FaceVerifyWindow.xaml 的交互逻辑：以二维码显示门户的人脸核验链接，
    /// 每 2 秒向门户查询一次状态，核验通过后 Verified 为 true 并关闭；点“取消”关闭
    /// </summary>
    public partial class WF_FaceVerifyWindow : Window
    {
        /// <summary>
        /// Stays false when the window is cancelled or closed any other way; callers read it after
        /// close.
        /// </summary>
        public bool Verified = false;

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so _polling is only touched on that thread.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Stops queries from piling up when a reply takes longer than the interval.
        /// </summary>
        private bool _polling = false;

        public WF_FaceVerifyWindow(string url)
        {
            App.LoadLanguageResource(this);
            InitializeComponent();

            img_qr.Source = CreateQrImage(url);
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        // 核验链接 → 二维码图片
        private static BitmapImage CreateQrImage(string url)
        {
            // Level Q error correction recovers about a quarter of damaged codewords; each module
            // is drawn 10 pixels wide.
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            {
                byte[] png = new PngByteQRCode(data).GetGraphic(10);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, and Freeze makes the image
                // immutable and usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (_polling)
            {
                return;
            }
            _polling = true;
            Service.UserFaceStatus(msg =>
            {
                Dispatcher.Invoke(() =>
                {
                    _polling = false;
                    // A reply that arrives after the window has unloaded is dropped.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    if (msg.State == MsgState.Susuccess)
                    {
                        Verified = true;
                        Close();
                    }
                    else if (msg.State == MsgState.Error)
                    {
                        tb_state.Text = msg.Message;
                    }
                });
            });
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Without this the timer would keep querying after close.
            _pollTimer.Stop();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
    }
}
