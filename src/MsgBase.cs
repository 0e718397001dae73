/*
 * Defines the status codes and the status-plus-text message used for callbacks between threads.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleNor.Config;
namespace CyleNor
{
    /// <summary>业务状态码(跨线程传信)。</summary>
    public enum MsgState
    {
        Susuccess = 100,
        Error = 101,
        Wait = 102,
        Step = 103,
        Next = 104,
        /// <summary>
        /// Ban is 401, outside the 100 to 105 range shared by the other states.
        /// </summary>
        Ban = 401,
        Overtime = 105
    }

    /// <summary>业务回调消息：状态 + 文本。</summary>
    public class MsgBase
    {
        public MsgState State { get; set; }
        public string Message { get; set; }
    }
}
