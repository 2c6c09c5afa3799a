// Stand-in for Mono.Android's Android.Views: the activity's Window and its flags.
using System;

namespace Android.Views
{
    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        /// <summary>
        /// Only records the flag. On Android, KeepScreenOn also keeps the display awake.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }
}
