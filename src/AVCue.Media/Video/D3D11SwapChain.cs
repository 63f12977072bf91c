using AVCue.Core.Video;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using DxgiFormat = Vortice.DXGI.Format;

namespace AVCue.Media.Video;

/// <summary>
/// A window's DXGI swap chain owned by the shared <see cref="D3D11VideoDevice"/>:
/// the back buffer plus the per-picture textures and draw state of every cue
/// layer shown on it.
///
/// Besides drawing single layers, the swap chain can cross-fade between an
/// outgoing picture (an on-air layer or a captured snapshot) and an incoming
/// layer, and can present the last uploaded picture again on request.
///
/// Public methods are serialized on the device's gate; the drawing methods do
/// nothing once disposed.
/// </summary>
public sealed class D3D11SwapChain : IDisposable
{
    private readonly D3D11VideoDevice _device;
    private readonly IDXGISwapChain1 _swapChain;
    private readonly Dictionary<int, Layer> _layers = new();
    private ID3D11Texture2D? _backBuffer;
    private ID3D11RenderTargetView? _renderTarget;
    private int _width;
    private int _height;
    private int _nextLayerId;
    private readonly SnapshotTarget[] _snapshots = [new SnapshotTarget(), new SnapshotTarget()];
    private int _outgoingLayer = -1;
    private int _incomingLayer = -1;
    private bool _outgoingIsSnapshot;
    private bool _crossFadeActive;
    private float _mix;
    private int _snapshotViewIndex = -1;
    private int _snapshotWriteIndex;
    private bool _disposed;

    public D3D11SwapChain(D3D11VideoDevice device, IDXGISwapChain1 swapChain, int width, int height)
    {
        _device = device;
        _swapChain = swapChain;
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        CreateBackBuffer();
    }

    /// <summary>Reserves a picture layer for one cue session on this output.</summary>
    public int AcquireLayer()
    {
        lock (_device.Gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            int id = _nextLayerId++;
            _layers[id] = new Layer();
            return id;
        }
    }

    /// <summary>Frees a layer's textures once its cue session ends.</summary>
    public void ReleaseLayer(int layerId)
    {
        if (layerId < 0)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_layers.Remove(layerId, out Layer? layer))
            {
                layer.Dispose();
            }
        }
    }

    /// <summary>Sets the picture layer's fit/fill policy.</summary>
    public void SetScalingMode(int layerId, VideoScalingMode mode)
    {
        lock (_device.Gate)
        {
            if (_layers.TryGetValue(layerId, out Layer? layer))
            {
                layer.ScalingMode = mode;
                layer.TargetRendered = false;
            }
        }
    }

    /// <summary>Changes a layer's opacity (0..1).</summary>
    public void SetLayerOpacity(int layerId, float opacity)
    {
        lock (_device.Gate)
        {
            if (_layers.TryGetValue(layerId, out Layer? layer))
            {
                layer.Opacity = Math.Clamp(opacity, 0f, 1f);
            }
        }
    }

    /// <summary>
    /// Starts a GPU cross-fade: overlaps the outgoing picture (an on-air layer,
    /// or a rendered snapshot when <paramref name="outgoingIsSnapshot"/>) with
    /// the incoming cue layer until <see cref="EndCrossFade"/>.
    /// </summary>
    public void BeginCrossFade(int outgoingLayer, int incomingLayer, bool outgoingIsSnapshot)
    {
        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            _crossFadeActive = true;
            _outgoingLayer = outgoingLayer;
            _incomingLayer = incomingLayer;
            _outgoingIsSnapshot = outgoingIsSnapshot;
            _mix = 0f;
        }
    }

    /// <summary>Sets the cross-fade position: 0 = outgoing, 1 = incoming.</summary>
    public void SetMix(float mix)
    {
        lock (_device.Gate)
        {
            _mix = Math.Clamp(mix, 0f, 1f);
        }
    }

    /// <summary>
    /// Ends the cross-fade and frees the snapshots when the outgoing picture
    /// was one.
    /// </summary>
    public void EndCrossFade()
    {
        lock (_device.Gate)
        {
            bool wasSnapshot = _outgoingIsSnapshot;
            _crossFadeActive = false;
            _outgoingLayer = -1;
            _incomingLayer = -1;
            _outgoingIsSnapshot = false;
            _mix = 0f;
            if (wasSnapshot)
            {
                ReleaseSnapshots();
            }
        }
    }

    /// <summary>
    /// Uploads one layer's frame. Outside a cross-fade the picture is drawn on
    /// the back buffer and presented; during one, only the layer's target is
    /// rendered.
    /// </summary>
    public void Present(int layerId, VideoFrame frame)
    {
        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            if (!_layers.TryGetValue(layerId, out Layer? layer))
            {
                return;
            }

            if (_crossFadeActive && layerId != _incomingLayer && layerId != _outgoingLayer)
            {
                // A frame from the session being displaced: don't let it
                // open a visible hole in the composited cross-fade.
                return;
            }

            Upload(layer, frame);
            if (_crossFadeActive)
            {
                RenderLayerTarget(layer);
            }
            else
            {
                DrawPicture(_renderTarget!, layer.FrameView!, layer.FrameWidth, layer.FrameHeight,
                    layer.Rotation, layer.ScalingMode, layer.Opacity);
                PresentBackBuffer();
            }
        }
    }

    /// <summary>
    /// Draws and presents a layer's last uploaded frame again (or the
    /// composite during a cross-fade) without uploading a new one.
    /// </summary>
    public void Refresh(int layerId)
    {
        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            if (!_layers.TryGetValue(layerId, out Layer? layer))
            {
                return;
            }

            if (_crossFadeActive && layerId != _incomingLayer && layerId != _outgoingLayer)
            {
                return;
            }

            if (_crossFadeActive)
            {
                if (!layer.TargetRendered)
                {
                    RenderLayerTarget(layer);
                }

                CompositeTo(_renderTarget!);
            }
            else
            {
                DrawPicture(_renderTarget!, layer.FrameView!, layer.FrameWidth, layer.FrameHeight,
                    layer.Rotation, layer.ScalingMode, layer.Opacity);
            }

            PresentBackBuffer();
        }
    }

    /// <summary>
    /// Re-presents the composite mid-cross-fade without uploading a new frame.
    /// </summary>
    public void RefreshComposite()
    {
        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed || !_crossFadeActive)
            {
                return;
            }

            CompositeTo(_renderTarget!);
            PresentBackBuffer();
        }
    }

    /// <summary>
    /// Captures what this output is presenting right now into the snapshot
    /// target (the outgoing explicit-fade visual). <paramref name="fallbackLayer"/>
    /// names the layer to capture when no cross-fade is running.
    /// </summary>
    public void Snapshot(int fallbackLayer)
    {
        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            // Two buffers alternate: one displays while the other records,
            // so a snapshot that is still being read can never be overwritten.
            int target = _snapshotWriteIndex;
            if (_snapshotViewIndex == target)
            {
                target ^= 1;
            }

            SnapshotTarget snapshot = _snapshots[target];
            EnsureSnapshot(snapshot);
            if (_crossFadeActive)
            {
                CompositeTo(snapshot.View!);
            }
            else if (_outgoingIsSnapshot && _snapshotViewIndex >= 0)
            {
                // Overlapping refades inherit their origin unchanged.
                ID3D11ShaderResourceView origin = _snapshots[_snapshotViewIndex].ShaderView!;
                DrawFullTexture(snapshot.View!, origin);
            }
            else if (fallbackLayer >= 0 && _layers.TryGetValue(fallbackLayer, out Layer? layer))
            {
                DrawPicture(snapshot.View!, layer.FrameView!, layer.FrameWidth, layer.FrameHeight,
                    layer.Rotation, layer.ScalingMode, layer.Opacity);
            }
            else
            {
                _device.Context.ClearRenderTargetView(snapshot.View!, new Color4(0, 0, 0, 1));
            }

            _snapshotViewIndex = target;
            _snapshotWriteIndex = target ^ 1;
        }
    }

    /// <summary>Clears to black without touching the layers.</summary>
    public void Clear()
    {
        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            _device.Context.ClearRenderTargetView(_renderTarget!, new Color4(0, 0, 0, 1));
            PresentBackBuffer();
        }
    }

    /// <summary>Resizes the back buffer to the window's current client size.</summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == _width && height == _height)
        {
            return;
        }

        if (_disposed)
        {
            return;
        }

        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            ReleaseBackBuffer();
            _swapChain.ResizeBuffers(0, (uint)width, (uint)height, DxgiFormat.Unknown, SwapChainFlags.None)
                .CheckError();
            _width = width;
            _height = height;
            CreateBackBuffer();

            // Layer targets are sized to the back buffer: rebuild lazily.
            foreach (Layer layer in _layers.Values)
            {
                layer.TargetView?.Dispose();
                layer.TargetShaderView?.Dispose();
                layer.Target?.Dispose();
                layer.Target = null;
                layer.TargetView = null;
                layer.TargetShaderView = null;
                layer.TargetRendered = false;
            }
        }
    }

    private void Upload(Layer layer, VideoFrame frame)
    {
        if (layer.FrameTexture is null || layer.FrameTexture.Description.Width != (uint)frame.Width
            || layer.FrameTexture.Description.Height != (uint)frame.Height)
        {
            layer.FrameView?.Dispose();
            layer.FrameTexture?.Dispose();
            var description = new Texture2DDescription(
                DxgiFormat.B8G8R8A8_UNorm,
                (uint)frame.Width,
                (uint)frame.Height,
                mipLevels: 1,
                arraySize: 1,
                bindFlags: BindFlags.ShaderResource);
            layer.FrameTexture = _device.Device.CreateTexture2D(description);
            layer.FrameView = _device.Device.CreateShaderResourceView(layer.FrameTexture);
        }

        _device.Context.UpdateSubresource<byte>(
            frame.Pixels,
            layer.FrameTexture!,
            subresource: 0,
            rowPitch: (uint)(frame.Width * 4));
        layer.FrameWidth = frame.Width;
        layer.FrameHeight = frame.Height;
        layer.Rotation = frame.Rotation;
        layer.TargetRendered = false;
    }

    /// <summary>
    /// Renders a layer's own frame (rotation + fit) to its cached target
    /// texture, so cross-fade compositing can sample it.
    /// </summary>
    private void RenderLayerTarget(Layer layer)
    {
        EnsureLayerTarget(layer);
        DrawPicture(layer.TargetView!, layer.FrameView!, layer.FrameWidth, layer.FrameHeight,
            layer.Rotation, layer.ScalingMode, opacity: 1f);
        layer.TargetRendered = true;
    }

    /// <summary>Blends the outgoing picture with the incoming layer at the current mix.</summary>
    private void CompositeTo(ID3D11RenderTargetView target)
    {
        if (!TryGetOutgoingView(out ID3D11ShaderResourceView? outgoing) || outgoing is null)
        {
            _device.Context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
            return;
        }

        if (!_layers.TryGetValue(_incomingLayer, out Layer? incoming))
        {
            _device.Context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
            return;
        }

        EnsureLayerTarget(incoming);
        if (!incoming.TargetRendered)
        {
            RenderLayerTarget(incoming);
        }

        if (incoming.TargetShaderView is null)
        {
            _device.Context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
            return;
        }

        ID3D11DeviceContext context = _device.Context;
        context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
        context.OMSetRenderTargets(target, null);
        context.RSSetViewport(new Viewport(0, 0, Math.Max(1, _width), Math.Max(1, _height)));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_device.VertexShader);
        context.PSSetShader(_device.CompositePixelShader);
        context.PSSetShaderResource(0, outgoing);
        context.PSSetShaderResource(1, incoming.TargetShaderView);
        context.PSSetSampler(0, _device.Sampler);
        _device.SetMix(_mix);
        context.Draw(3, 0);
    }

    /// <summary>
    /// Resolves the outgoing picture's shader view: a snapshot or a (rendered)
    /// on-air layer. False when there is nothing left to show.
    /// </summary>
    private bool TryGetOutgoingView(out ID3D11ShaderResourceView? view)
    {
        view = null;
        if (_outgoingIsSnapshot)
        {
            if (_snapshotViewIndex < 0)
            {
                return false;
            }

            view = _snapshots[_snapshotViewIndex].ShaderView;
            return view is not null;
        }

        if (!_layers.TryGetValue(_outgoingLayer, out Layer? layer))
        {
            return false;
        }

        EnsureLayerTarget(layer);
        if (!layer.TargetRendered)
        {
            RenderLayerTarget(layer);
        }

        view = layer.TargetShaderView;
        return view is not null;
    }

    /// <summary>Draws a full back-buffer-sized texture (a snapshot) onto the target.</summary>
    private void DrawFullTexture(ID3D11RenderTargetView target, ID3D11ShaderResourceView view)
    {
        DrawPicture(target, view, Math.Max(1, _width), Math.Max(1, _height), 0,
            VideoScalingMode.Fit, 1f);
    }

    private void DrawPicture(
        ID3D11RenderTargetView target,
        ID3D11ShaderResourceView view,
        int frameWidth,
        int frameHeight,
        int rotation,
        VideoScalingMode scalingMode,
        float opacity)
    {
        ID3D11DeviceContext context = _device.Context;
        context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
        context.OMSetRenderTargets(target, null);
        if (view is null || frameWidth <= 0 || frameHeight <= 0)
        {
            return;
        }

        int rotatedWidth = rotation is 90 or 270 ? frameHeight : frameWidth;
        int rotatedHeight = rotation is 90 or 270 ? frameWidth : frameHeight;
        double scale = scalingMode == VideoScalingMode.Crop
            ? Math.Max(_width / (double)rotatedWidth, _height / (double)rotatedHeight)
            : Math.Min(_width / (double)rotatedWidth, _height / (double)rotatedHeight);
        float drawWidth = (float)(rotatedWidth * scale);
        float drawHeight = (float)(rotatedHeight * scale);
        float x = (_width - drawWidth) / 2f;
        float y = (_height - drawHeight) / 2f;
        context.RSSetViewport(new Viewport(x, y, drawWidth, drawHeight));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_device.VertexShader);
        context.PSSetShader(_device.PixelShader);
        context.PSSetShaderResource(0, view);
        context.PSSetSampler(0, _device.Sampler);
        _device.SetRotation(rotation);
        _device.SetOpacity(opacity);
        context.Draw(3, 0);
    }

    private void EnsureLayerTarget(Layer layer)
    {
        if (layer.Target is not null
            && layer.Target.Description.Width == (uint)Math.Max(1, _width)
            && layer.Target.Description.Height == (uint)Math.Max(1, _height))
        {
            return;
        }

        layer.TargetView?.Dispose();
        layer.TargetShaderView?.Dispose();
        layer.Target?.Dispose();
        var description = new Texture2DDescription(
            DxgiFormat.B8G8R8A8_UNorm,
            (uint)Math.Max(1, _width),
            (uint)Math.Max(1, _height),
            mipLevels: 1,
            arraySize: 1,
            bindFlags: BindFlags.RenderTarget | BindFlags.ShaderResource);
        layer.Target = _device.Device.CreateTexture2D(description);
        layer.TargetView = _device.Device.CreateRenderTargetView(layer.Target);
        layer.TargetShaderView = _device.Device.CreateShaderResourceView(layer.Target);
        layer.TargetRendered = false;
    }

    private void ReleaseSnapshots()
    {
        foreach (SnapshotTarget target in _snapshots)
        {
            target.Dispose();
        }

        _snapshotViewIndex = -1;
        _snapshotWriteIndex = 0;
    }

    private void EnsureSnapshot(SnapshotTarget snapshot)
    {
        if (snapshot.Texture is not null
            && snapshot.Texture.Description.Width == (uint)Math.Max(1, _width)
            && snapshot.Texture.Description.Height == (uint)Math.Max(1, _height))
        {
            return;
        }

        snapshot.View?.Dispose();
        snapshot.ShaderView?.Dispose();
        snapshot.Texture?.Dispose();
        var description = new Texture2DDescription(
            DxgiFormat.B8G8R8A8_UNorm,
            (uint)Math.Max(1, _width),
            (uint)Math.Max(1, _height),
            mipLevels: 1,
            arraySize: 1,
            bindFlags: BindFlags.RenderTarget | BindFlags.ShaderResource);
        snapshot.Texture = _device.Device.CreateTexture2D(description);
        snapshot.View = _device.Device.CreateRenderTargetView(snapshot.Texture);
        snapshot.ShaderView = _device.Device.CreateShaderResourceView(snapshot.Texture);
    }

    private void CreateBackBuffer()
    {
        _backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _renderTarget = _device.Device.CreateRenderTargetView(_backBuffer);
    }

    private void ReleaseBackBuffer()
    {
        _renderTarget?.Dispose();
        _renderTarget = null;
        _backBuffer?.Dispose();
        _backBuffer = null;
    }

    private void PresentBackBuffer()
    {
        _swapChain.Present(0, PresentFlags.None).CheckError();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_device.Gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (Layer layer in _layers.Values)
            {
                layer.Dispose();
            }

            _layers.Clear();
            foreach (SnapshotTarget snapshot in _snapshots)
            {
                snapshot.Dispose();
            }

            ReleaseBackBuffer();
            _swapChain.Dispose();
        }
    }

    /// <summary>GPU resources of one cue session's picture on this output.</summary>
    private sealed class Layer : IDisposable
    {
        public ID3D11Texture2D? FrameTexture;
        public ID3D11ShaderResourceView? FrameView;
        public int FrameWidth;
        public int FrameHeight;
        public int Rotation;
        public float Opacity = 1f;
        public VideoScalingMode ScalingMode;

        public ID3D11Texture2D? Target;
        public ID3D11RenderTargetView? TargetView;
        public ID3D11ShaderResourceView? TargetShaderView;
        public bool TargetRendered;

        public void Dispose()
        {
            TargetView?.Dispose();
            TargetShaderView?.Dispose();
            Target?.Dispose();
            FrameView?.Dispose();
            FrameTexture?.Dispose();
            TargetView = null;
            TargetShaderView = null;
            Target = null;
            FrameView = null;
            FrameTexture = null;
        }
    }

    /// <summary>A captured picture: a render target and its shader view.</summary>
    private sealed class SnapshotTarget : IDisposable
    {
        public ID3D11Texture2D? Texture;
        public ID3D11RenderTargetView? View;
        public ID3D11ShaderResourceView? ShaderView;

        public void Dispose()
        {
            View?.Dispose();
            ShaderView?.Dispose();
            Texture?.Dispose();
            View = null;
            ShaderView = null;
            Texture = null;
        }
    }
}
