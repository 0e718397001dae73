using System;
using System.Windows;

namespace CyleNor
{
    // 占位：由“SaaS Service page”议题实现
    public class RuleSelectionWindow : Window
    {
        public event Action<RuleClass> RuleSelected;
        public event Action<CyleNor.Config.SaaSRulePackage> SaaSRulePackageSelected;
    }
}
