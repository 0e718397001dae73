using System;

namespace CyleNor
{
    public static partial class Service
    {
        // 占位：由“Start”议题实现
        public static void UserLogout(Action<MsgBase> action) { action(new MsgBase { State = MsgState.Error, Message = "" }); }
        public static void UserAppDeviceLogout(Action<MsgBase> action, string uuid) { action(new MsgBase { State = MsgState.Error, Message = "" }); }
    }
}
