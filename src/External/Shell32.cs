using System.Runtime.InteropServices;

namespace PrisaTo.External
{
    /// <summary>
    ///  (Windows Shell)
    ///  Windows 탐색기 관련
    /// </summary>
    public static class Shell32
    {
        /// <summary>
        /// shell32.dll API
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <summary>
        /// AppUserModelID 설정
        /// </summary>
        public static void SetAppUserModelID(string appID)
        {
            // Sets this process's taskbar and notification identity. It should run before any
            // window is shown. The returned HRESULT is ignored.
            SetCurrentProcessExplicitAppUserModelID(appID);
        }
    }
}
