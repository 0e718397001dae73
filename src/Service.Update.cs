using System;

namespace CyleNor
{
    public static partial class Service
    {
        // 占位：由“Settings: version check”议题实现
        public static void GetAppInfo(Action<MsgBase> action) { action(new MsgBase { State = MsgState.Error, Message = "" }); }
    }
}
