using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ElveRix
{
    /// <summary>
    /// The Windows calls that Module1 makes: the native registry, for the 64-bit view that the
    /// managed one doesn't reach, and the foreground window.
    /// </summary>
    internal static class TOOLS
    {
        private const int KEY_WOW64_64KEY = 0x0100;

        [DllImport("advapi32.dll")]
        public static extern int RegEnumValue(IntPtr hKey, int dwIndex, ref string lpValueName, ref int lpcchValueName, IntPtr lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);

        [DllImport("advapi32.dll")]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out int lpType, byte[] lpData, ref int lpcbData);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, ref IntPtr lpdwProcessId);

        // The key's handle, zero when it can't be opened. view64 asks for the 64-bit view.
        public static IntPtr Get_Reg_Handle(int hive, string subKey, int access, bool view64)
        {
            IntPtr handle;
            if (RegOpenKeyEx(new IntPtr(hive), subKey, 0, access | (view64 ? KEY_WOW64_64KEY : 0), out handle) != 0)
                return IntPtr.Zero;
            return handle;
        }

        // The value as text, "" when it can't be read.
        public static string Get_Reg_Val(IntPtr handle, string valueName)
        {
            int type;
            int size = 1024;
            byte[] data = new byte[size];
            if (RegQueryValueEx(handle, valueName, IntPtr.Zero, out type, data, ref size) != 0)
                return "";
            return Encoding.Default.GetString(data, 0, size).TrimEnd('\0');
        }
    }
}
