using System.Windows;

namespace CyleNor
{
    // 占位：由“SaaS Service page”议题实现
    public class WF_NodeWindow : Window
    {
        public delegate void mydelegate(VPNClass value);
        public event mydelegate myevent;
    }
}
