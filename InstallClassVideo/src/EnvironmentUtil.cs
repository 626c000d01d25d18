using System;
using System.Runtime.InteropServices;

namespace InstallClassVideo
{
    /// <summary>
    /// Native calls that announce a changed environment to running programs.
    /// </summary>
    public class EnvironmentUtil
    {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, UIntPtr wParam, string lParam, int fuFlags, int uTimeout, out int lpdwResult);
    }
}
