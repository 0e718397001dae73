/*
 * Picker window whose mode is chosen once in the constructor from Service.saas_rule_only. In
 * package mode it binds ic_packages to a snapshot of Service.SaaSRulePackageList wrapped in
 * display items. Each checkbox change writes ISSelected back to the package and raises
 * SaaSRulePackageSelected, and the OK button only closes. In template mode it binds ic_rules to
 * Service.RuleList and marks the current rule, and a click raises RuleSelected and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CyleNor.Config;

namespace CyleNor
{
    /// <summary>
    /// RuleSelectionWindow.xaml 的交互逻辑：
    /// saas_rule_only == 1 时勾选 SaaS 规则包（黑名单规则包不可取消），否则点选一个规则模板
    /// </summary>
    public partial class RuleSelectionWindow : Window
    {
        public event Action<RuleClass> RuleSelected;
        public event Action<SaaSRulePackage> SaaSRulePackageSelected;

        public RuleSelectionWindow()
        {
            App.LoadLanguageResource(this);
            InitializeComponent();

            if (Service.saas_rule_only == 1)
            {
                List<SaaSRulePackage> packages;
                // Only the list is copied. The items still point to the shared package objects, so
                // the ISSelected changes in Package_Click affect Service's list.
                lock (Service._saasRulePackageListLock)
                {
                    packages = Service.SaaSRulePackageList.ToList();
                }
                ic_packages.ItemsSource = packages.Select(p => new
                {
                    Pkg = p,
                    Icon = LoadIcon(p.Rule_Image),
                    Checked = p.ISSelected || p.Rule_Black == 1,
                    Editable = p.Rule_Black != 1,
                    BlackMark = p.Rule_Black == 1 ? Visibility.Visible : Visibility.Collapsed
                }).ToList();
                ic_packages.Visibility = Visibility.Visible;
                btn_ok.Visibility = Visibility.Visible;
                tb_title.SetResourceReference(TextBlock.TextProperty, "wf_saas_rule");
            }
            else
            {
                string currentId = Service.SelectRule?.Id;
                ic_rules.ItemsSource = Service.RuleList.ToList().Select(r => new
                {
                    Rule = r,
                    Current = r.Id == currentId ? Visibility.Visible : Visibility.Collapsed
                }).ToList();
                ic_rules.Visibility = Visibility.Visible;
            }
        }

        // 规则包图标来自 Rule_Image 地址
        private static BitmapImage LoadIcon(string url)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(url);
                // OnLoad reads the image completely during EndInit. A malformed or null URL
                // returns null, which leaves the package without an icon.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Package_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            SaaSRulePackage pkg = cb.Tag as SaaSRulePackage;
            // A missing Tag or a blacklist package is ignored, so no event is raised for them.
            if (pkg == null || pkg.Rule_Black == 1)
            {
                return;
            }
            pkg.ISSelected = cb.IsChecked == true;
            SaaSRulePackageSelected?.Invoke(pkg);
        }

        private void Rule_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // If the Tag is not a RuleClass, RuleSelected receives null.
            RuleSelected?.Invoke(((FrameworkElement)sender).Tag as RuleClass);
            Close();
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btn_close_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, and that exception is swallowed
            // here.
            try { DragMove(); } catch { }
        }
    }
}
