/*
 * Renders a real-time spectrum analyzer with a scrolling history in one Direct3D 11 draw. Draw
 * first works out which waterfall rows are new and copies them into a float texture array. It then
 * copies the latest spectra into reserved slices of that array and fills channel history into a
 * second, half-float array through UploadChannelHistory. Last, it writes the constant buffer and
 * draws. Revision counters kept between calls let only unseen rows be uploaded. Reset clears those
 * counters so that the next Draw reloads everything, and the device and context passed in are
 * never disposed here.
 */
using System.IO;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

 internal sealed class GpuRtaProcessor : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11VertexShader vertex;
    private ID3D11PixelShader pixel;
    private ID3D11Buffer constants;
    private ID3D11RasterizerState rasterizer;
    private ID3D11Texture2D spectra;
    private ID3D11ShaderResourceView spectraView;
    /// <summary>
    /// Geometry of the current spectra texture; a change in any of these rebuilds it.
    /// </summary>
    private int bins, rate, fftSize;
    /// <summary>
    /// head is the slice of the newest waterfall row (0 to 899), and filled counts valid rows,
    /// capped at 900.
    /// </summary>
    private int head, filled, textureWidth;
    private float[] upload = [];
    /// <summary>
    /// A value of -1 means nothing has been uploaded yet, so the next comparison always differs and
    /// forces a full upload.
    /// </summary>
    private long revision = -1, spectrumRevision = -1, secondSpectrumRevision = -1;
    private readonly long[] channelRevisions = new long[MaximumChannels];
    /// <summary>
    /// Sixteen header floats, then four per channel with RGB in the first three. That gives 16 + 64
    /// × 4 = 272 floats, or 1088 bytes, a multiple of 16 as a constant buffer size must be.
    /// </summary>
    private readonly float[] settings = new float[16 + MaximumChannels * 4];
    private bool channelMode;

    private const int MaximumChannels = 64;
    private ID3D11Texture2D channelHistory;
    private Half[] channelHistoryUpload = [];
    private ID3D11ShaderResourceView channelHistoryView;
    private int historyChannels, historyRate, historyHead, historyFilled;
    private long historyRevision = -1;

    internal long UploadedChannelRows { get; private set; }

    internal long UploadedRows { get; private set; }

    public GpuRtaProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        // Channel colors are written once here; Draw only overwrites the first 16 floats.
        for (var index = 0; index < MaximumChannels; index++)
        {
            var color = AudioChannelColors.Color(index);
            settings[16 + index * 4] = color.R / 255f;
            settings[17 + index * 4] = color.G / 255f;
            settings[18 + index * 4] = color.B / 255f;
        }
        Array.Fill(channelRevisions, -1);
        try
        {
            var shader = Path.Combine(AppContext.BaseDirectory, "Shaders", "AudioRta.hlsl");
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get(shader, "ScreenVS", "vs_5_0").Span);
            pixel = device.CreatePixelShader(ScopeShaderPreparation.Get(shader, "RtaPS", "ps_5_0").Span);
            constants = device.CreateBuffer(new BufferDescription((uint)(settings.Length * 4), BindFlags.ConstantBuffer));
            rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
        }
        catch
        {
            // Dispose tolerates null fields, so whatever was created before the failure is
            // released before rethrowing.
            Dispose();
            throw;
        }
    }

    public void Reset()
    {
        revision = secondSpectrumRevision = spectrumRevision = -1;
        head = filled = 0;
        Array.Fill(channelRevisions, -1);
        historyRevision = -1;
        historyHead = historyFilled = 0;
    }

    public void Draw(AudioSpectrumReading reading, ID3D11RenderTargetView target, int width, int height,
        float logicalWidth, float logicalHeight, float dpiX, float dpiY, double traceWidth = 1,
        AudioSpectrumReading second = default, AudioSpectrumReading[]? channels = null,
        AudioChannelWaterfallReading waterfall = default)
    {
        var stereo = channels is not null;
        // Switching between mono and per-channel mode resets state, because slices from 900 up
        // hold different traces in each mode.
        if (channelMode != stereo)
        {
            Reset();
            channelMode = stereo;
        }
        var channelCount = stereo ? Math.Min(MaximumChannels, channels!.Length) : 1;
        var hasSpectrum = reading.SampleRate > 40 && reading.Magnitudes.Length != 0;
        // A second trace is drawn only in mono mode, and only when it shares the primary's bin
        // count, rate, FFT size and bass setting. This is needed because it is uploaded with the
        // same slice layout.
        var secondVisible = !stereo && hasSpectrum && second.Magnitudes is { Length: > 0 }
            && second.SampleRate == reading.SampleRate && second.FftSize == reading.FftSize
            && second.EnhancedBass == reading.EnhancedBass && second.Magnitudes.Length == reading.Magnitudes.Length;
        if (!secondVisible) secondSpectrumRevision = -1;
        if (!hasSpectrum) Reset();
        else
        {
            // Any change in bin count, rate or FFT size drops the old texture and reloads all
            // rows.
            if (bins != reading.Magnitudes.Length || rate != reading.SampleRate || fftSize != reading.FftSize)
            {
                spectraView?.Dispose(); spectraView = null;
                spectra?.Dispose(); spectra = null;
                bins = reading.Magnitudes.Length;
                rate = reading.SampleRate;
                fftSize = reading.FftSize;
                Reset();
                // Long spectra wrap into several texture rows. For example, 20000 bins give a
                // width of 16384 and 2 rows (32768 floats), while 1000 bins give 1000 × 1.
                textureWidth = Math.Min(bins, 16384);
                var rows = (bins + textureWidth - 1) / textureWidth;
                upload = new float[textureWidth * rows];
                // Slices 0 to 899 form the waterfall ring. Slice 900 holds the current spectrum
                // and 901 the second trace, while in per-channel mode channel n uses slice 900 +
                // n.
                spectra = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)textureWidth, Height = (uint)rows,
                    MipLevels = 1, ArraySize = 900 + MaximumChannels,
                    Format = Format.R32_Float, SampleDescription = new SampleDescription(1, 0),
                    BindFlags = BindFlags.ShaderResource
                });
                spectraView = device.CreateShaderResourceView(spectra);
            }

            // A revision that moved backwards means the source started over, so all ring state is
            // discarded.
            if (reading.WaterfallRevision < revision) Reset();
            var available = reading.WaterfallRevision - revision;
            // If more rows are new than the reading still holds, the ring is rebuilt from every
            // row the reading has.
            if (revision < 0 || available > reading.WaterfallCount)
            {
                head = filled = 0;
                available = reading.WaterfallCount;
            }
            // Rows are written oldest first, stepping head back before each one, so the newest
            // ends at head. For example, with head 0 and two new rows, they land in slices 899 and
            // then 898.
            for (var age = (int)available - 1; age >= 0; age--)
            {
                head = (head + 900 - 1) % 900;
                reading.CopyWaterfallRowTo(age, upload);
                context.UpdateSubresource(upload, spectra, (uint)head, (uint)(textureWidth * 4));
                filled = Math.Min(filled + 1, 900);
                UploadedRows++;
            }
            if (!stereo && spectrumRevision != reading.Revision) Upload(reading.Magnitudes, 900);
            if (secondVisible && secondSpectrumRevision != second.Revision) Upload(second.Magnitudes, 901);
            for (var channelIndex = 0; stereo && channelIndex < channelCount; channelIndex++)
            {
                var current = channels![channelIndex];
                if (current.Magnitudes is not { Length: > 0 } || current.Magnitudes.Length != bins
                    || current.SampleRate != rate || current.FftSize != fftSize
                    || current.EnhancedBass != reading.EnhancedBass)
                {
                    // Channels stop at the first one whose layout differs. That channel and all
                    // later ones are not uploaded, and the shortened count goes to the shader.
                    channelCount = channelIndex;
                    break;
                }
                if (channelRevisions[channelIndex] != current.Revision)
                    Upload(current.Magnitudes, (uint)(900 + channelIndex));
                channelRevisions[channelIndex] = current.Revision;
            }
            // These are stored only after all uploads, so a throw above leaves old revisions and
            // the next Draw retries.
            secondSpectrumRevision = secondVisible ? second.Revision : -1;
            revision = reading.WaterfallRevision;
            spectrumRevision = reading.Revision;
        }

        // Slot 10 is the trace count: 2 with a second trace, otherwise channelCount (1 in mono),
        // and 0 without a spectrum.
        Span<float> values =
        [
            logicalWidth, logicalHeight, dpiX, dpiY, hasSpectrum ? rate : 0, fftSize,
            head, hasSpectrum ? filled : 0, (float)traceWidth, reading.EnhancedBass ? 137 : 0,
            hasSpectrum ? secondVisible ? 2 : channelCount : 0, stereo ? 1 : 0
        ];
        values.CopyTo(settings);
        UploadChannelHistory(waterfall);
        // Slots 12 to 15 describe the channel history ring, where 512 is its row width in texels.
        settings[12] = historyHead; settings[13] = historyFilled;
        settings[14] = waterfall.Channels; settings[15] = 512;
        context.UpdateSubresource(settings, constants);
        try
        {
            context.OMSetRenderTargets(target);
            context.OMSetBlendState(null);
            context.OMSetDepthStencilState(null);
            context.RSSetViewport(0, 0, width, height);
            context.RSSetState(rasterizer);
            context.IASetInputLayout(null);
            context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
            context.VSSetShader(vertex);
            context.PSSetShader(pixel);
            context.PSSetConstantBuffer(0, constants);
            // With no spectrum the slot is bound to null instead of a stale texture.
            context.PSSetShaderResource(0, hasSpectrum ? spectraView : null);
            context.PSSetShaderResource(1, channelHistoryView);
            // No vertex buffer or input layout is bound, so the vertex shader must produce the
            // triangle's three positions by itself.
            context.Draw(3, 0);
        }
        finally
        {
            // Bindings are cleared even if drawing throws, so later passes on this context do not
            // find these views or buffers still bound.
            context.PSSetShaderResource(1, null); context.PSSetShaderResource(0, null);
            context.PSSetConstantBuffer(0, null); context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            context.RSSetState(null);
        }
    }

    private void UploadChannelHistory(AudioChannelWaterfallReading reading)
    {
        // Zero channels releases the history texture and clears its ring, so the shader then gets
        // a null view.
        if (reading.Channels == 0)
        {
            channelHistoryView?.Dispose(); channelHistoryView = null;
            channelHistory?.Dispose(); channelHistory = null;
            channelHistoryUpload = []; historyChannels = historyFilled = historyHead = 0;
            historyRevision = -1;
            return;
        }
        // A change of channel count or rate rebuilds the array as 512 × 900 texels per channel
        // slice, and the full history is then reloaded.
        if (historyChannels != reading.Channels || historyRate != reading.SampleRate)
        {
            channelHistoryView?.Dispose();
            channelHistory?.Dispose();
            historyChannels = reading.Channels; historyRate = reading.SampleRate;
            historyRevision = -1;
            channelHistoryUpload = new Half[historyChannels * 512];
            channelHistory = device.CreateTexture2D(new Texture2DDescription
            {
                Width = 512, Height = 900,
                ArraySize = (uint)historyChannels, MipLevels = 1, Format = Format.R16_Float,
                SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource
            });
            channelHistoryView = device.CreateShaderResourceView(channelHistory);
        }
        var available = reading.Revision - historyRevision;
        // Unlike the spectrum path, a backwards revision here just restarts the ring from every
        // row the reading holds.
        if (historyRevision < 0 || available < 0 || available > reading.Count)
        {
            historyHead = historyFilled = 0;
            available = reading.Count;
        }
        for (var age = (int)available - 1; age >= 0; age--)
        {
            // One call fills the rows of all channels, each taking 512 values at offset channel ×
            // 512.
            reading.CopyRowTo(age, channelHistoryUpload);
            historyHead = (historyHead + 900 - 1) % 900;
            for (var channel = 0; channel < historyChannels; channel++)
            {
                // Only one row at historyHead changes in each channel slice, with a pitch of 512
                // half floats, or 1024 bytes.
                context.UpdateSubresource(
                    channelHistoryUpload.AsSpan(channel * 512, 512),
                    channelHistory!, (uint)channel, 512 * 2, 0,
                    new Vortice.Mathematics.Box(0, historyHead, 0,
                        512, historyHead + 1, 1));
            }
            historyFilled = Math.Min(historyFilled + 1, 900);
            UploadedChannelRows++;
        }
        historyRevision = reading.Revision;
    }

    private void Upload(float[] values, uint slice)
    {
        // The values are always bins long, which fits in upload's textureWidth × rows floats.
        values.CopyTo(upload, 0);
        context.UpdateSubresource(upload, spectra, slice, (uint)(textureWidth * 4));
    }

    public void Dispose()
    {
        channelHistoryView?.Dispose();
        channelHistory?.Dispose();
        spectraView?.Dispose();
        spectra?.Dispose();
        rasterizer?.Dispose();
        constants?.Dispose();
        pixel?.Dispose();
        vertex?.Dispose();
    }
}
