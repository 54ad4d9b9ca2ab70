// Stand-in for the maker's power library dmLib.PowerFunc: only the call MainWindow makes.
using System.Diagnostics;

namespace dmLib.PowerFunc
{
    public static class PwrFunc
    {
        /// <summary>
        /// 1 restarts Windows at once.
        /// </summary>
        public static void PwrFun(int iMode)
        {
            if (iMode == 1)
                Process.Start("shutdown.exe", "/r /t 0");
        }
    }
}
