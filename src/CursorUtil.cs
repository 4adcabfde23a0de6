/*
 * Reads the screen cursor position through user32 GetCursorPos and converts it into the given
 * element's coordinates, returning (0, 0) when the call fails.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace home_file_manager {

    public static class CursorUtil {

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetCursorPos(out POINT point);
        [StructLayout(LayoutKind.Sequential)]
        struct POINT {
            public int X;
            public int Y;
        }

        public static Point GetPosition(UIElement element) {
            if (GetCursorPos(out POINT point)) {
                return element.PointFromScreen(new Point(point.X, point.Y));
            }
            return new Point(0, 0);
        }
    }
}
