/*
 * Defines the delegate and event-argument types that carry language changes, log lines, status
 * text and traffic speeds to event subscribers. Log and status arguments are fixed at
 * construction, while traffic arguments are filled through settable properties after creation.
 */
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

    /// <summary>日志更新事件参数：新增的一行与全部日志。</summary>
    public class LogUpdatedEventArgs : System.EventArgs
    {
        public string NewLogLine { get; }
        public string AllLogs { get; }

        /// <summary>
        /// Stores both values as given, so a subscriber can append the single new line or redraw
        /// everything from the full text.
        /// </summary>
        public LogUpdatedEventArgs(string newLogLine, string allLogs)
        {
            NewLogLine = newLogLine;
            AllLogs = allLogs;
        }
    }

    /// <summary>状态文本变更事件参数。</summary>
    public class NameChangedEventArgs : System.EventArgs
    {
        public string NewName { get; }

        public NameChangedEventArgs(string newName)
        {
            NewName = newName;
        }
    }

    /// <summary>流量速度更新事件参数（数值与单位分开）。</summary>
    public class TrafficUpdatedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Speeds and units are separate strings so the display can format the number and its unit
        /// independently.
        /// </summary>
        public string UploadSpeed { get; set; }
        public string UploadUnit { get; set; }
        public string DownloadSpeed { get; set; }
        public string DownloadUnit { get; set; }
    }
}
