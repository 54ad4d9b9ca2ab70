using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace FlashTBT_100
{
    /// <summary>
    /// Interaction logic for App.xaml. Also holds the native calls MainWindow makes.
    /// </summary>
    public partial class App : Application
    {
        // The maker's native platform library; it ships beside the exe on Windows.
        internal const string PlatformLib = "PlatformLib.dll";

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        internal static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("user32")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32")]
        internal static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport(PlatformLib)]
        internal static extern void piGetKnownOsType_v2(ref int osType);

        [DllImport(PlatformLib)]
        internal static extern bool piFindTBTController();

        [DllImport(PlatformLib)]
        internal static extern int piFindTBTController_V2(int id);

        [DllImport(PlatformLib)]
        internal static extern void piScanForHardwareChanges();

        [DllImport(PlatformLib)]
        internal static extern bool piForcePow(bool bOn);
    }

    /// <summary>
    /// OS codes that piGetKnownOsType_v2 fills in; only the one MainWindow checks is named.
    /// </summary>
    public enum OSTYPE
    {
        WIN10_64 = 10
    }
}
