/*
 * Wraps a native core library loaded in-process through P/Invoke and exposes its exports as
 * managed calls that do not throw. Start runs on a thread-pool task, sends the JSON config as
 * null-terminated UTF-8 and maps the integer return code onto StartResult. Exceptions from loading
 * or calling the library are caught: start and stop keep the message in one shared static field,
 * and LastError reports it ahead of the core's own error text. IsRunning reads as false when its
 * call fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CyleNor
{
    /// <summary>
    /// 进程内 sing-box 内核库（flowcore.dll，产品自有构建，不随源码发布）的静态封装。
    /// 导出函数：StartFromJson(utf8 json) → 返回码，Stop()，IsRunning()，LastError() → utf8 文本。
    /// 库或入口缺失时不抛出：返回 StartResult.Exception，异常文本作为 LastError()。
    /// </summary>
    public static class SingBoxCore
    {
        /// <summary>
        /// Given without an extension, so the runtime resolves the platform file name; a missing
        /// library only shows up as an exception at the first call.
        /// </summary>
        private const string CoreLibrary = "flowcore";

        /// <summary>StartFromJson 的返回码</summary>
        public enum StartResult
        {
            Success = 0,
            AlreadyRunning = 1,
            Failed = 2,
            Panic = 3,
            /// <summary>
            /// A native return of -1 is also a defined value, so it reads as Exception too.
            /// </summary>
            Exception = -1
        }

        /// <summary>
        /// The byte array is passed as a pointer to its first byte, which is why the caller appends
        /// a terminator.
        /// </summary>
        [DllImport(CoreLibrary, EntryPoint = "StartFromJson", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeStartFromJson(byte[] utf8Json);

        [DllImport(CoreLibrary, EntryPoint = "Stop", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeStop();

        [DllImport(CoreLibrary, EntryPoint = "IsRunning", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeIsRunning();

        [DllImport(CoreLibrary, EntryPoint = "LastError", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeLastError();

        /// <summary>
        /// An empty string means no managed failure is recorded, and LastError then asks the core.
        /// </summary>
        private static string _managedError = "";

        /// <summary>在后台线程启动内核，不阻塞调用方线程。</summary>
        public static Task<StartResult> StartFromJsonAsync(string json)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Cleared at each start so that an older failure does not hide the core's new
                    // error text.
                    _managedError = "";
                    // A null config becomes empty; for example "{}" becomes three bytes, the last
                    // being the zero terminator.
                    byte[] buf = System.Text.Encoding.UTF8.GetBytes((json ?? "") + "\0");
                    int rc = NativeStartFromJson(buf);
                    // Unknown codes such as 7 are folded into Failed.
                    return Enum.IsDefined(typeof(StartResult), rc) ? (StartResult)rc : StartResult.Failed;
                }
                catch (Exception ex)
                {
                    // DLL 加载失败、入口点缺失等
                    _managedError = ex.Message;
                    return StartResult.Exception;
                }
            });
        }

        public static void Stop()
        {
            // A failed stop only records its message.
            try { NativeStop(); }
            catch (Exception ex) { _managedError = ex.Message; }
        }

        public static bool IsRunning
        {
            get
            {
                // Any nonzero value counts as running.
                try { return NativeIsRunning() != 0; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>最近一次错误：托管异常优先，其次内核自己的错误文本。</summary>
        public static string LastError()
        {
            if (!string.IsNullOrEmpty(_managedError)) return _managedError;
            try
            {
                IntPtr p = NativeLastError();
                // PtrToStringUTF8 reads up to the first zero byte; a null pointer gives an empty
                // string.
                return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
