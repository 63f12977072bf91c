using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AVCue.Core.Video;
using AVCue.Media.Video;

namespace AVCue.App.Video;

/// <summary>
/// Hosts one child HWND filled with a D3D11 swap chain that covers the host's client area.
/// </summary>
/// <remarks>
/// The child window is created before its swap chain because the swap chain needs a real HWND;
/// the swap chain is created in BuildWindowCore, resized on WM_SIZE, and disposed before the HWND is destroyed.
/// </remarks>
internal sealed class VideoSurfaceHost : HwndHost
{
    // Win32 window styles for the child (WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN).
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipSiblings = 0x04000000;
    private const int WsClipChildren = 0x02000000;
    private const int WmSize = 0x0005;
    private const int WmSetCursor = 0x0020;
    private const int WmEraseBackground = 0x0014;

    private readonly D3D11VideoDevice _device;
    private readonly bool _hideCursor;
    private IntPtr _window;
    private D3D11SwapChain? _swapChain;

    public VideoSurfaceHost(D3D11VideoDevice device, bool hideCursor)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _hideCursor = hideCursor;
    }

    public int AcquireLayer() => _swapChain?.AcquireLayer() ?? -1;
    public void ReleaseLayer(int layer) => _swapChain?.ReleaseLayer(layer);
    public void Present(int layer, VideoFrame frame) => _swapChain?.Present(layer, frame);
    public void Refresh(int layer) => _swapChain?.Refresh(layer);
    public void SetScalingMode(int layer, VideoScalingMode mode) => _swapChain?.SetScalingMode(layer, mode);
    public void SetLayerOpacity(int layer, float opacity) => _swapChain?.SetLayerOpacity(layer, opacity);
    public void BeginCrossFade(int outgoingLayer, int incomingLayer, bool outgoingIsSnapshot)
        => _swapChain?.BeginCrossFade(outgoingLayer, incomingLayer, outgoingIsSnapshot);
    public void SetMix(float mix) => _swapChain?.SetMix(mix);
    public void RefreshComposite() => _swapChain?.RefreshComposite();
    public void Snapshot(int fallbackLayer) => _swapChain?.Snapshot(fallbackLayer);
    public void EndCrossFade() => _swapChain?.EndCrossFade();
    public void Clear() => _swapChain?.Clear();

    /// <summary>Builds the child window and swap chain if the HwndHost has not already done it.</summary>
    public void EnsureReady()
    {
        // The HwndHost builds its child once its window has a source, so make sure that window has one.
        if (_swapChain is null && Window.GetWindow(this) is { } window) new WindowInteropHelper(window).EnsureHandle();
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _window = CreateWindowEx(0, "static", string.Empty,
            WsChild | WsVisible | WsClipSiblings | WsClipChildren,
            0, 0, 1, 1,
            hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (_window == IntPtr.Zero)
        {
            throw new InvalidOperationException($"Could not create the video surface window (error {Marshal.GetLastWin32Error()}).");
        }

        // The swap chain targets the child's own HWND; it starts at 1x1 and is resized to the client area.
        _swapChain = _device.CreateSwapChain(_window, 1, 1);
        _swapChain.Clear();
        ResizeToClient();
        return new HandleRef(this, _window);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        _swapChain?.Dispose();
        _swapChain = null;
        if (_window != IntPtr.Zero)
        {
            DestroyWindow(_window);
            _window = IntPtr.Zero;
        }
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WmSize:
                ResizeToClient();
                break;
            case WmSetCursor when _hideCursor:
                // Dedicated output only: hide the pointer while it is over the output.
                SetCursor(IntPtr.Zero);
                handled = true;
                return new IntPtr(1);
            case WmEraseBackground:
                // The swap chain paints the whole client area, so the background erase is skipped.
                handled = true;
                return new IntPtr(1);
        }
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(
        int extendedStyle,
        string className,
        string windowName,
        int style,
        int x,
        int y,
        int width,
        int height,
        IntPtr parent,
        IntPtr menu,
        IntPtr instance,
        IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr cursor);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

    private void ResizeToClient()
    {
        if (_swapChain is null || _window == IntPtr.Zero) return;
        if (!GetClientRect(_window, out NativeRect rect)) return;
        if (rect.Right > 0 && rect.Bottom > 0)
        {
            _swapChain.Resize(rect.Right, rect.Bottom);
        }
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
