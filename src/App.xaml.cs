using System;
using System.Windows;

namespace CyleNor
{
    /// <summary>
    /// App.xaml 的交互逻辑：程序入口
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Service.ReadConfig();
        }

        /// <summary>
        /// 把当前语言资源并入窗口资源，供 {DynamicResource …} 取文本（与 WF_MainWindow 相同的字典）
        /// </summary>
        public static void LoadLanguageResource(FrameworkElement target)
        {
            try
            {
                string currentLang = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
                target.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri($"/lang/Resources.{currentLang}.xaml", UriKind.Relative)
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
