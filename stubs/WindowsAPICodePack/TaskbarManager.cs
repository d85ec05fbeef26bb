// Stand-in for the Windows API Code Pack's taskbar: keeps a copy of each window's overlay icon and logs it.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public class TaskbarManager
    {
        public static bool IsPlatformSupported { get { return true; } }
        public static TaskbarManager Instance { get; } = new TaskbarManager();
        public Dictionary<IntPtr, Icon> Overlays = new Dictionary<IntPtr, Icon>();

        public void SetOverlayIcon(IntPtr windowHandle, Icon icon, string accessibilityText)
        {
            Overlays[windowHandle] = icon == null ? null : (Icon)icon.Clone();
            Console.WriteLine(icon == null ? "Taskbar overlay cleared" : "Taskbar overlay set");
        }
    }
}
