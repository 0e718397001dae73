using System;
using System.Windows;

namespace CyleNor.Functions
{
    // 占位：由“SaaS Service page”议题实现
    public static class FaceVerifyHelper
    {
        public static void CheckBeforeConnect(Window owner, Action onVerified, Action onCancelled) { onCancelled?.Invoke(); }
    }
}
