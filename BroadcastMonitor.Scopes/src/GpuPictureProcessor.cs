/*
 * Runs the picture-mode compute shader on a Direct3D 11 device to turn a video frame into a
 * processed output texture. Process asks the frame's resource cache for a result keyed by device
 * and settings, and only when that cache calls the factory do CreateOutput and Dispatch fill a
 * texture rented from the output pool. Dispatch packs the settings into a 176-byte constant buffer
 * and binds the frame's pooled upload texture. It also binds a linear-light table or skin guide
 * mask when needed, then runs either the main or the comparison entry point. The latest result is
 * held as a lease until the next Process, ReleaseOutput or Dispose.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuPictureProcessor : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11ComputeShader? shader;
    private ID3D11ComputeShader? comparisonShader;
    private ID3D11Buffer? constants;
    private ID3D11Texture2D? linearTable;
    private ID3D11ShaderResourceView? linearView;
    /// <summary>
    /// Staging copy for the 4096 by 16 lookup texture (65536 entries), reused across uploads
    /// instead of allocated per dispatch.
    /// </summary>
    private readonly int[] linearUpload = new int[65536];
    /// <summary>
    /// Table last sent to linearTable, compared by reference so an unchanged table is not uploaded
    /// again.
    /// </summary>
    private int[]? uploadedLinearTable;
    private readonly GpuTexturePool uploads;
    private readonly GpuTexturePool outputs;
    /// <summary>
    /// Lease on the latest processed texture; Output and OutputView are null until Process succeeds
    /// and again after ReleaseOutput or Dispose.
    /// </summary>
    private BroadcastMonitor.Core.FrameResourceLease<GpuFrameTexture>? output;
    public ID3D11Texture2D? Output => output?.Value.Texture;
    public ID3D11ShaderResourceView? OutputView => output?.Value.View;
    public GpuPictureProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        uploads = new(device, false, false);
        outputs = new(device, true, false);
        // If shader compilation or buffer creation fails, the pools created above are released
        // before the exception propagates.
        try
        {
            shader = device.CreateComputeShader(ScopeShaderPreparation.Get(System.IO.Path.Combine(AppContext.BaseDirectory, "Shaders", "PictureProcess.hlsl"), "CSMain", "cs_5_0").Span, null);
            // 176 bytes holds exactly the 44 four-byte values that Dispatch writes.
            constants = device.CreateBuffer(new(176, Vortice.Direct3D11.BindFlags.ConstantBuffer));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Comparison mode accepts channel values 0 to 7 and other modes 0 to 15; negative values fail
    /// in both.
    /// </summary>
    public static bool Supports(BroadcastMonitor.Core.VideoFrame frame, GpuPictureSettings settings)
        => GpuFrameTexture.SupportsUpload(frame) &&
           settings.Channel >= 0 && (int)settings.Channel <= (settings.Comparison ? 7 : 15);

    public void Process(BroadcastMonitor.Core.VideoFrame frame, GpuPictureSettings settings)
    {
        if (!Supports(frame, settings)) throw new NotSupportedException("Picture mode requires CPU processing.");
        // The size estimate is width times height times 4, using the frame size for any output
        // dimension that is 0; 1920 by 1080 gives 8294400. checked makes an oversized product
        // throw rather than wrap.
        var resource = frame.AcquireResource<GpuFrameTexture>(
            new OutputKey(device.NativePointer, settings),
            checked((long)(settings.OutputWidth > 0 ? settings.OutputWidth : frame.Width) * (settings.OutputHeight > 0 ? settings.OutputHeight : frame.Height) * 4),
            source => CreateOutput(source, settings));
        // The old lease is released only after the new one is acquired, so a throwing acquisition
        // leaves the previous output current.
        output?.Dispose();
        output = resource;
    }

    private GpuFrameTexture CreateOutput(BroadcastMonitor.Core.VideoFrame frame, GpuPictureSettings settings)
    {
        var target = outputs.Rent(frame, context, settings.OutputWidth, settings.OutputHeight);
        try
        {
            Dispatch(frame, settings, target);
            return target;
        }
        catch
        {
            // A failed dispatch disposes the rented target so a half-written texture is never
            // returned to the cache.
            target.Dispose();
            throw;
        }
    }

    private void Dispatch(BroadcastMonitor.Core.VideoFrame frame, GpuPictureSettings settings, GpuFrameTexture target)
    {
        int format = BroadcastMonitor.Core.VideoPixelLayoutInfo.GpuFormat(frame);
        static int FloatBits(double value) => BitConverter.SingleToInt32Bits((float)value);
        var coefficients = frame.ColorSpace switch
        {
            BroadcastMonitor.Core.VideoColorSpace.Rec601 => (Y: 516, V: -100, R: -208, B: 409),
            BroadcastMonitor.Core.VideoColorSpace.Rec2020 => (Y: 548, V: -48, R: -166, B: 430),
            _ => (Y: 541, V: -55, R: -136, B: 459),
        };
        // Formats 1 and 2 use limited-range levels, 16 and 219 for format 1 and 64 and 876 for
        // format 2; any other format uses offset 0 and the frame's full SampleScale.
        bool packed = format is 1 or 2;
        int scale = frame.SampleScale;
        int offset = packed ? format == 2 ? 64 : 16 : 0;
        int range = packed ? format == 2 ? 876 : 219 : scale;
        if (settings.Channel == VideoChannelView.Luminance)
        {
            // The R32_UInt texture holds the 65536-entry table with a 16384-byte row pitch (4096
            // entries times 4 bytes); it is created on the first Luminance dispatch and kept until
            // Dispose.
            linearTable ??= device.CreateTexture2D(new()
            { Width = 4096, Height = 16, MipLevels = 1, ArraySize = 1, Format = Format.R32_UInt,
              SampleDescription = new(1, 0), Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource });
            linearView ??= device.CreateShaderResourceView(linearTable);
            var linear = ComponentReader.GetLinearLightTable(frame.TransferFunction, scale);
            if (!ReferenceEquals(linear, uploadedLinearTable))
            {
                linear.CopyTo(linearUpload.AsSpan());
                context.UpdateSubresource<int>(linearUpload, linearTable, 0, 16384);
                uploadedLinearTable = linear;
            }
        }
        var skin = settings.Skin ?? PictureSkinZebra.Default;
        var skinCells = skin.Guide?.Cells;
        // Bit 0 marks a skin setting as present, bit 1 enables the luminosity bounds and bit 2
        // says a guide mask is bound in slot 2; with no Skin the default still fills the float
        // fields but the mode is 0.
        int skinMode = settings.Skin is null ? 0
            : 1 | (skin.LuminosityEnabled ? 2 : 0) | (skinCells is null ? 0 : 4);
        // Order and count must match the shader's constant layout: 44 ints, with floats sent as
        // raw bits through FloatBits. In the flags word, bits 0 to 7 are toggles, Channels starts
        // at bit 8, bits 11 to 14 carry transparency, Display P3 and broadcast limits, and the
        // colour space starts at bit 15. Thresholds become offset times 100 plus threshold times
        // range, so format 2 with HighThreshold 100 gives 6400 + 87600 = 94000. The detail field
        // is -1 for peaking, 0 when detail is off, otherwise the strength.
        ReadOnlySpan<int> values =
        [
            frame.Width, frame.Height, format, (int)settings.Channel, settings.Grayscale ? 1 : 0,
            (settings.High ? 1 : 0) | (settings.Low ? 2 : 0) | (settings.Band ? 4 : 0) |
            (settings.HueBand ? 8 : 0) | (settings.SaturationZebra ? 16 : 0) |
            (settings.FalseColorPreserveDetail ? 32 : 0) |
            (settings.Invert ? 64 : 0) | (settings.DisplayMonochrome ? 128 : 0) | ((int)settings.Channels << 8) |
            (settings.BroadcastLimits ? 1 << 14 : 0) |
            (settings.Transparent ? 1 << 11 : 0) | (frame.ColorSpace == BroadcastMonitor.Core.VideoColorSpace.DisplayP3 ? 1 << 12 : 0) |
            (BroadcastMonitor.Core.DisplayColor.NeedsDisplayP3Conversion(frame) ? 1 << 13 : 0) | (int)frame.ColorSpace << 15,
            PictureZebraPattern.Phase(frame.Timestamp), settings.ToneInspection,
            coefficients.Y, coefficients.V, coefficients.R, coefficients.B,
            offset * 100 + settings.HighThreshold * range, offset * 100 + settings.LowThreshold * range,
            offset * 100 + settings.BandLower * range, offset * 100 + settings.BandUpper * range,
            settings.Detail ? settings.Peaking ? -1 : settings.DetailStrength : 0, settings.DetailThreshold,
            settings.LumaTargetLower, settings.LumaTargetUpper,
            settings.Canvas.Width, settings.Canvas.Height,
            settings.Canvas.Left(frame.Width), settings.Canvas.Top(frame.Height),
            settings.OutputWidth, settings.OutputHeight, settings.ComparisonLuma ? 1 : 0, settings.PeakingColor,
            settings.HueStart * 1536, settings.HueEnd * 1536, settings.SaturationThreshold,
            settings.GamutZebra ? 1 : 0,
            FloatBits((float)skin.HueLow / 60d), FloatBits((float)skin.HueHigh / 60d),
            FloatBits(skin.SaturationLow / 100d), FloatBits(skin.SaturationHigh / 100d),
            FloatBits(skin.LuminosityLow), FloatBits(skin.LuminosityHigh), skinMode, (int)skin.Display,
            FloatBits(settings.Canvas.Scale), FloatBits(settings.Canvas.VerticalScale > 0
                ? settings.Canvas.VerticalScale : settings.Canvas.Scale), (int)frame.AlphaMode,
            skinCells is null ? 0 : 2,
        ];
        // The upload texture is keyed by device alone, so unlike the output it does not vary with
        // settings.
        var raw = frame.AcquireResource<GpuFrameTexture>(
            new GpuFrameTexture.Key(device.NativePointer),
            (long)GpuFrameTexture.UploadRowBytes(frame) * GpuFrameTexture.UploadHeight(frame),
            source => uploads.Rent(source, context, 0, 0));
        try
        {
            // The guide mask is keyed by device and cells object, sized at twice the cells' byte
            // length.
            var cells = skinCells is null
                ? null
                : frame.AcquireResource<GpuSampleMask>(
                    new GpuSampleMask.Key(device.NativePointer, skinCells),
                    checked(skinCells.ByteLength * 2L),
                    _ => new GpuSampleMask(device, context, skinCells));
            try
            {
                context.UpdateSubresource<int>(values, constants!);
                try
                {
                    // The comparison entry point is compiled on first use and kept for later
                    // comparison dispatches.
                    if (settings.Comparison)
                        comparisonShader ??= device.CreateComputeShader(
                            ScopeShaderPreparation.Get(
                                System.IO.Path.Combine(AppContext.BaseDirectory, "Shaders", "PictureProcess.hlsl"),
                                "CSComparison", "cs_5_0").Span,
                            null);
                    context.CSSetShader(settings.Comparison ? comparisonShader : shader);
                    context.CSSetConstantBuffer(0, constants);
                    context.CSSetShaderResource(0, raw.Value.View);
                    // Outside Luminance, slot 1 is set to null so a view from an earlier dispatch
                    // is not left bound.
                    context.CSSetShaderResource(1, settings.Channel == VideoChannelView.Luminance ? linearView : null);
                    if (cells is not null) context.CSSetShaderResource(2, cells.Value.View);
                    context.CSSetUnorderedAccessView(0, target.Write);
                    // One thread group covers a 16 by 16 block, rounded up: a 1920 by 1080 output
                    // dispatches 120 by 68 groups.
                    context.Dispatch((uint)(((settings.OutputWidth > 0 ? settings.OutputWidth : frame.Width) + 15) / 16),
                        (uint)(((settings.OutputHeight > 0 ? settings.OutputHeight : frame.Height) + 15) / 16), 1);
                }
                finally
                {
                    // Unbinding runs even when setup throws, so the target is not still bound for
                    // writing when it is later read through OutputView, and shared context slots
                    // are left empty.
                    context.CSSetUnorderedAccessView(0, null);
                    context.CSSetShaderResource(0, null);
                    context.CSSetShaderResource(1, null);
                    if (cells is not null) context.CSSetShaderResource(2, null);
                    context.CSSetConstantBuffer(0, null);
                    context.CSSetShader(null);
                }
            }
            finally { cells?.Dispose(); }
        }
        finally { raw.Dispose(); }
    }

    /// <summary>
    /// Drops the held lease; Output and OutputView return null afterwards.
    /// </summary>
    public void ReleaseOutput()
    {
        output?.Dispose();
        output = null;
    }

    public void Dispose()
    {
        // Fields are nulled after disposal so a repeated call, including the one from a failed
        // constructor, skips objects already released.
        linearView?.Dispose(); linearView = null;
        linearTable?.Dispose(); linearTable = null;
        uploadedLinearTable = null;
        output?.Dispose(); output = null;
        uploads.Dispose(); outputs.Dispose();
        constants?.Dispose(); shader?.Dispose(); comparisonShader?.Dispose();
        comparisonShader = null; constants = null; shader = null;
    }

    /// <summary>
    /// Record-struct equality over both members decides when the frame's cache can hand back an
    /// existing output.
    /// </summary>
    private readonly record struct OutputKey(nint Device, GpuPictureSettings Settings);
}
