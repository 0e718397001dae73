using System.Windows;

namespace CyleNor
{
    // 占位：由“Start”议题实现
    public class UserInfoWindow : Window { }
}
