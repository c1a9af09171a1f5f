using System;
using System.Runtime.InteropServices;

/// <summary>
/// Window theming calls of dwmapi and uxtheme, shared by every form of the app.
/// </summary>
internal static class NativeMethods
{
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetWindowTheme(IntPtr window, string theme, string part);
}
