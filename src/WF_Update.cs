using System.Windows;

namespace CyleNor
{
    // 占位：由“Settings: version check”议题实现
    public class WF_Update : Window { }
}
