using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using CyleNor.Config;

namespace CyleNor
{
    /// <summary>多语言变更委托。</summary>
    public delegate void LanguageChangedHandler(string languageCode);
}
