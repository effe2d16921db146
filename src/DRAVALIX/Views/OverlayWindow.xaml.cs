/*
 * Overlay window bound to the preview view model. As soon as its native handle exists, Win32
 * extended styles make it click-through, keep it off the taskbar and stop it from taking focus. It
 * is placed at 20,20 on load, and ForceTopmost can be called repeatedly to reassert topmost
 * z-order.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DRAVALIX.ViewModels;

namespace DRAVALIX.Views;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// GWL_EXSTYLE, the index for reading and writing a window's extended style bits.
    /// </summary>
    private const int GwlExStyle = -20;

    /// <summary>
    /// WS_EX_TRANSPARENT lets mouse input pass through to the windows beneath, WS_EX_TOOLWINDOW
    /// keeps the window out of the taskbar and Alt+Tab, and WS_EX_NOACTIVATE keeps it from taking
    /// focus.
    /// </summary>
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    private static readonly IntPtr HwndTopmost = new(-1);

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(
        IntPtr windowHandle,
        int index);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(
        IntPtr windowHandle,
        int index,
        int newStyle);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr windowHandle,
        IntPtr insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// This is IntPtr.Zero until the native window has been created.
    /// </summary>
    public IntPtr WindowHandle =>
        new WindowInteropHelper(this).Handle;

    public OverlayWindow(OverlayPreviewViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        SourceInitialized += OverlayWindow_SourceInitialized;

        Loaded += OverlayWindow_Loaded;
    }

    private void OverlayWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        Left = 20;
        Top = 20;
    }

    /// <summary>
    /// SourceInitialized is the first point at which the HWND exists. The new bits are ORed into
    /// the existing style so WPF's own flags are kept.
    /// </summary>
    private void OverlayWindow_SourceInitialized(
        object? sender,
        EventArgs e)
    {
        IntPtr handle = WindowHandle;

        int extendedStyle =
            GetWindowLong(handle, GwlExStyle);

        SetWindowLong(
            handle,
            GwlExStyle,
            extendedStyle
            | WsExTransparent
            | WsExToolWindow
            | WsExNoActivate);
    }

    public void ForceTopmost()
    {
        IntPtr handle = WindowHandle;

        // Before the window is shown there is no handle, and the call is skipped.
        if (handle == IntPtr.Zero)
            return;

        // SWP_NOMOVE and SWP_NOSIZE make the zero coordinates ignored, so only the z-order
        // changes, and SWP_NOACTIVATE keeps focus where it is.
        SetWindowPos(
            handle,
            HwndTopmost,
            0,
            0,
            0,
            0,
            SwpNoMove
            | SwpNoSize
            | SwpNoActivate);
    }
}
