using System.Windows.Controls;

namespace CyleNor.Controls
{
    // 占位：由“Dashboard and Devices pages”议题实现
    public class DashboardPage : UserControl
    {
        public void ResetInitialization() { }
        public void SaveImageSources() { }
        public void RestoreImageSources() { }
    }

    // 占位：由“Dashboard and Devices pages”议题实现
    public class DevicesPage : UserControl { }
}
