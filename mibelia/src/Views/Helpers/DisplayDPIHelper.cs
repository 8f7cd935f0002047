using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace mibelia.Views.Helpers
{
    public class DisplayDPIHelper
    {
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint NativeGetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// The window's DPI, x then y (Windows reports one value for both).
        /// </summary>
        public List<uint> GetDpiForWindow(IntPtr hwnd)
        {
            uint dpi = NativeGetDpiForWindow(hwnd);
            return new List<uint> { dpi, dpi };
        }
    }
}
