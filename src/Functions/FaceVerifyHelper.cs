/*
 * Runs the face-verification check before connecting, via Service.UserFaceStart, and handles the
 * result on the UI thread. On success it calls onVerified at once. On Wait it shows
 * WF_FaceVerifyWindow modally and then calls onVerified or onCancelled according to the window's
 * Verified flag. Any other result shows the message in WF_OKView and calls onCancelled. Each
 * result leads to exactly one of the two callbacks, and either callback may be null.
 */
using System;
using System.Windows;

namespace CyleNor.Functions
{
    /// <summary>
    /// 连接前的人脸核验：每次都向门户查询账号状态，未核验时弹出二维码窗口等待核验
    /// </summary>
    public static class FaceVerifyHelper
    {
        public static void CheckBeforeConnect(Window owner, Action onVerified, Action onCancelled)
        {
            Service.UserFaceStart(msg =>
            {
                // The result may arrive on a worker thread, and windows must be created on the UI
                // thread, so the handling goes through the application dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (msg.State == MsgState.Susuccess)
                    {
                        onVerified?.Invoke();
                        return;
                    }
                    if (msg.State == MsgState.Wait)
                    {
                        WF_FaceVerifyWindow vw = new WF_FaceVerifyWindow(msg.Message)
                        {
                            Owner = owner,
                            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                        };
                        // ShowDialog blocks until the window closes, so Verified is read only
                        // after the user has finished.
                        vw.ShowDialog();
                        if (vw.Verified)
                        {
                            onVerified?.Invoke();
                        }
                        else
                        {
                            onCancelled?.Invoke();
                        }
                        return;
                    }
                    // 门户查询失败：提示后按取消处理
                    WF_OKView nb = new WF_OKView
                    {
                        DialogContent = msg.Message,
                        Owner = owner,
                        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                    };
                    nb.ShowDialog();
                    onCancelled?.Invoke();
                }));
            });
        }
    }
}
