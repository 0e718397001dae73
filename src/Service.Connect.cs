using System;

namespace CyleNor
{
    public static partial class Service
    {
        // 占位：由“SaaS Service page”议题实现
        public static void UserAppDeviceCheck(Action<MsgBase> action) { action(new MsgBase { State = MsgState.Error, Message = "" }); }
        public static void EnableSystemProxy() { }
        public static void DisableSystemProxy() { }
        public static class SessionKeyGenerator
        {
            public static string GenerateSessionKey() { return ""; }
        }
    }
}
