/*
 * Runs a three-pass Direct3D 11 compute pipeline over an uploaded video frame: an analyze pass
 * writes per-group records and a bins texture, a reduce pass folds the records into one 48-byte
 * statistics record, and a resolve pass renders the inspection image into a pooled output texture.
 * Shader bytecode is compiled once on a background task shared by every instance. Process fills a
 * 288-byte constant block, dispatches the passes, copies the statistics to a staging buffer and
 * ends an event query. TryReadStatistics polls that query without blocking, and either it must
 * succeed or AbandonPending must be called before the next Process.
 */
using BroadcastMonitor.Core;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Format=Vortice.DXGI.Format;
using System.IO;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Feature = Vortice.Direct3D11.Feature;

namespace BroadcastMonitor.Scopes;
internal sealed class GpuVideoInspectionProcessor:IDisposable
{
    /// <summary>
    /// ConstantSize must equal the byte layout built in Constants; the last value ends at byte 280,
    /// and the size is rounded up to a multiple of 16. The group count gives one thread per source
    /// pixel with 256 threads per group.
    /// </summary>
    const int ConstantSize=288,ThreadsPerGroup=256;
    /// <summary>
    /// Because the Lazy holds a Task, compilation runs once per process on the thread pool, and a
    /// faulted task stays cached, so every later caller sees the same exception.
    /// </summary>
    static readonly Lazy<Task<Shaders>> Compiled = new(() =>
        Task.Run(() =>
        {
            string path=Path.Combine(AppContext.BaseDirectory,
                "Shaders","VideoInspection.hlsl");
            return new Shaders(
                NativeShaderCompiler.CompileFromFile(path,"Analyze",
                    "cs_5_0",Vortice.D3DCompiler.ShaderFlags.IeeeStrictness),
                NativeShaderCompiler.CompileFromFile(path,"ReduceStatistics",
                    "cs_5_0",Vortice.D3DCompiler.ShaderFlags.IeeeStrictness),
                NativeShaderCompiler.CompileFromFile(path,"Resolve",
                    "cs_5_0",Vortice.D3DCompiler.ShaderFlags.IeeeStrictness));
        }));
    /// <summary>
    /// Lets callers start compilation early so the constructor's blocking wait on the same task is
    /// short.
    /// </summary>
    internal static Task PrepareShadersAsync()=>Compiled.Value;

    readonly ID3D11Device device;
    readonly ID3D11DeviceContext context;
    readonly GpuTexturePool uploads;
    readonly GpuTexturePool outputs;
    ID3D11ComputeShader? analyze,reduce,resolve;
    ID3D11Buffer? constants,light,colors,partial,statistics,staging;
    /// <summary>
    /// Reused on every Process call so the constant block needs no new allocation per frame.
    /// </summary>
    readonly byte[] constantBytes=new byte[ConstantSize];
    ID3D11ShaderResourceView? lightView,colorsView,partialView;
    ID3D11UnorderedAccessView? partialWrite,statisticsWrite;
    ID3D11Texture2D? bins;
    ID3D11UnorderedAccessView? binsWrite;
    ID3D11Query? completed;
    GpuFrameTexture? output;
    GpuSampleMaskBinding? maskBinding;
    /// <summary>
    /// Holds the reference of the last uploaded light table, so the table is uploaded again only
    /// when a different array instance is returned.
    /// </summary>
    double[]? loadedTable;
    /// <summary>
    /// These are all zero until the first EnsureTargets call, so that call always creates the
    /// output, the bins and the partial buffer.
    /// </summary>
    int width,height,groups;
    bool pending,disposed;

    public ID3D11Texture2D? Output=>output?.Texture;
    public ID3D11ShaderResourceView? OutputView=>output?.View;
    public bool Pending=>pending;

    public static bool SupportsDevice(ID3D11Device device)
    {
        // The checks require feature level 11, a non-software adapter and double-precision shader
        // operations, because the light table and many constants are doubles.
        if(device.FeatureLevel<FeatureLevel.Level_11_0)return false;
        using IDXGIDevice dxgi=device.QueryInterface<IDXGIDevice>();
        using IDXGIAdapter adapter=dxgi.GetAdapter();
        using IDXGIAdapter1 adapter1=adapter.QueryInterface<IDXGIAdapter1>();
        if(((int)adapter1.Description1.Flags&(int)AdapterFlags.Software)!=0)
            return false;
        FeatureDataDoubles doubles=new();
        return device.CheckFeatureSupport(Feature.Doubles,ref doubles)&&
            doubles.DoublePrecisionFloatShaderOps;
    }

    public static bool Supports(
        VideoFrame frame,GpuInspectionSettings settings)
    {
        // Gives the minimum packed row size per format. For example, V210 stores 6 pixels in 16
        // bytes, so width 1920 gives (1925/6)*16 = 5120 bytes, and Rgb12 at width 3 gives 28/2 =
        // 14 bytes.
        long rowBytes=frame.PixelFormat switch
        {
            VideoPixelFormat.Uyvy8=>(frame.Width+1L)/2L*4L,
            VideoPixelFormat.V210=>(frame.Width+5L)/6L*16L,
            VideoPixelFormat.Rgb12=>(frame.Width*9L+1L)/2L,
            VideoPixelFormat.Bgra16=>frame.Width*8L,
            VideoPixelFormat.Gbrp16=>frame.Width*2L,
            VideoPixelFormat.BgraFloat=>frame.Width*16L,
            _=>frame.Width*4L
        };
        // The frame is capped at 16384 per side and 16,000,000 pixels, and the output must be
        // 320–1280 by 180–720. HDR is accepted only with PQ or HLG.
        return frame.HasSignal && frame.Width>0 && frame.Height>0 &&
            frame.Width<=16384 && frame.Height<=16384 &&
            (long)frame.Width*frame.Height<=16_000_000 &&
            frame.RowBytes>=rowBytes && GpuFrameTexture.SupportsUpload(frame) &&
            frame.Length>=(long)frame.RowBytes*frame.Height &&
            settings.Width is >=320 and <=1280 &&
            settings.Height is >=180 and <=720 &&
            (!settings.Hdr || settings.Transfer is VideoTransferFunction.Pq or
                VideoTransferFunction.Hlg) &&
            (frame.SourceLut is null ||
                GpuLutProcessor.SupportsResident(
                    frame.UnprocessedSource,frame.SourceLut));
    }

    public GpuVideoInspectionProcessor(ID3D11Device device,ID3D11DeviceContext context)
    {
        this.device=device;this.context=context;
        uploads=new(device,false);
        outputs=new(device,true);
        // If any creation step throws, Dispose releases whatever was already created before the
        // exception propagates.
        try
        {
            if(!SupportsDevice(device))
                throw new NotSupportedException(
                    "GPU engineering analysis requires double-precision shader operations.");
            // Blocks until the shared compile task finishes, and rethrows its failure.
            Shaders shaders=Compiled.Value.GetAwaiter().GetResult();
            analyze=device.CreateComputeShader(shaders.Analyze.Span);
            reduce=device.CreateComputeShader(shaders.Reduce.Span);
            resolve=device.CreateComputeShader(shaders.Resolve.Span);
            constants=device.CreateBuffer(new BufferDescription(ConstantSize,
                BindFlags.ConstantBuffer,ResourceUsage.Default));
            // Holds 65,536 table doubles plus 40 extra slots. Process writes 1/x into slots 65,537
            // to 65,575 and leaves slot 65,536 at zero.
            light=Structured(65_536+40,sizeof(double),BindFlags.ShaderResource);
            lightView=device.CreateShaderResourceView(light);
            colors=Structured(256,sizeof(uint),BindFlags.ShaderResource);
            colorsView=device.CreateShaderResourceView(colors);
            // Builds a packed 0x00BBGGRR ramp with integer steps, keeping entry 0 black. Entry 1
            // is r=4480/255=17, g=28, b=12, and entry 2 has r=(17*223+4480)/255=32.
            uint[] table=new uint[256];
            int r=0,g=0,b=0;
            for(int value=1;value<table.Length;value++)
            {
                r=(r*223+4480)/255;
                g=(g*223+7360)/255;
                b=(b*223+3200)/255;
                table[value]=(uint)(r|g<<8|b<<16);
            }
            context.UpdateSubresource(table,colors);
            // This is one 48-byte element. The pointer cast in TryReadStatistics reads
            // GpuInspectionStatistics from the staging copy of this buffer.
            statistics=Structured(1,48,BindFlags.UnorderedAccess);
            statisticsWrite=device.CreateUnorderedAccessView(statistics);
            staging=device.CreateBuffer(new BufferDescription(48,0,
                ResourceUsage.Staging,CpuAccessFlags.Read));
            // The event query signals once the GPU has passed every command issued before End.
            completed=device.CreateQuery(new(QueryType.Event));
        }
        catch{Dispose();throw;}
    }

    /// <summary>
    /// The size is count*stride in int arithmetic. For example, the largest partial buffer is
    /// 62,500 groups × 48 bytes = 3,000,000 bytes.
    /// </summary>
    ID3D11Buffer Structured(int count,int stride,BindFlags bind)=>device.CreateBuffer(
        new((uint)(count*stride),bind,ResourceUsage.Default,(CpuAccessFlags)0,
            ResourceOptionFlags.BufferStructured,(uint)stride));

    public void Process(VideoFrame frame,GpuInspectionSettings settings)
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        // Only one measurement can be outstanding because there is a single statistics buffer and
        // a single staging buffer.
        if(pending)throw new InvalidOperationException(
            "Previous GPU engineering measurements are still pending.");
        if(!Supports(frame,settings))throw new NotSupportedException(
            "Input requires CPU engineering processing.");
        EnsureTargets(frame,settings);
        double[] table=VideoInspectionAnalysis.LightTable(settings.Transfer);
        if(!ReferenceEquals(loadedTable,table))
        {
            double[] values=new double[65_576];
            table.CopyTo(values,0);
            // The loop starts at 1, so slot 65,536 is never assigned 1/0 and keeps its zero.
            for(int x=1;x<40;x++)values[65_536+x]=1.0/x;
            context.UpdateSubresource(values,light);
            loadedTable=table;
        }
        byte[] constants=Constants(frame,settings,groups,constantBytes);
        // The byte count is passed to AcquireResource together with the device-keyed lease.
        long uploadBytes=(long)GpuFrameTexture.UploadRowBytes(frame)*
            GpuFrameTexture.UploadHeight(frame);
        using FrameResourceLease<GpuFrameTexture> source=frame.AcquireResource(
            new GpuFrameTexture.Key(device.NativePointer),uploadBytes,
            current=>uploads.Rent(current,context));
        using FrameResourceLease<GpuSampleMask>? mask=frame.SampleMask is null?null:
            (maskBinding??=new(device,context)).Bind(frame,frame.SampleMask);
        context.UpdateSubresource(constants,this.constants);
        // The bins texture is zeroed every frame before the analyze pass writes it.
        context.ClearUnorderedAccessView(binsWrite!,new Vortice.Mathematics.Int4(0));
        try
        {
            context.CSSetConstantBuffer(0,this.constants);
            context.CSSetShaderResource(0,source.Value.View);
            context.CSSetShaderResource(1,lightView);
            context.CSSetShaderResource(2,colorsView);
            context.CSSetUnorderedAccessView(0,binsWrite);
            context.CSSetUnorderedAccessView(2,partialWrite);
            context.CSSetShader(analyze);
            // The dispatch is one-dimensional, and each group writes one 48-byte record into the
            // partial buffer through u2.
            context.Dispatch((uint)groups,1,1);
            // The partial buffer is unbound from u2 before it is bound as t3, because Direct3D 11
            // does not keep a resource bound for reading and writing at once.
            context.CSSetUnorderedAccessView(2,null);
            context.CSSetShaderResource(3,partialView);
            context.CSSetUnorderedAccessView(2,statisticsWrite);
            context.CSSetShader(reduce);
            // A single group folds all partial records into the statistics buffer.
            context.Dispatch(1,1,1);
            context.CSSetUnorderedAccessView(2,null);
            context.CSSetShaderResource(3,null);
            context.CSSetUnorderedAccessView(1,output!.Write);
            context.CSSetShader(resolve);
            // Uses one group per 16×16 tile of the output, so 1280×720 gives 80×45 groups. The
            // bins texture stays bound on u0 for this pass.
            context.Dispatch((uint)((width+15)/16),(uint)((height+15)/16),1);
        }
        finally
        {
            // Clears all three UAV slots, all four SRV slots, the constant buffer and the shader,
            // even on failure, so later users of the context inherit no bindings.
            maskBinding?.Unbind();
            for(uint i=0;i<3;i++)context.CSSetUnorderedAccessView(i,null);
            for(uint i=0;i<4;i++)context.CSSetShaderResource(i,null);
            context.CSSetConstantBuffer(0,null);context.CSSetShader(null);
        }
        context.CopyResource(staging!,statistics!);
        // Flush submits the work so the query can complete without a later flush. Pending is set
        // last, so any earlier throw leaves it false.
        context.End(completed!);context.Flush();pending=true;
    }

    public unsafe bool TryReadStatistics(out GpuInspectionStatistics result)
    {
        result=default;
        if(disposed||!pending)return false;
        // DoNotFlush avoids a flush while polling. A nonzero success code means the GPU is not
        // done, so the method returns false and pending stays set.
        var state=context.GetData(completed!,IntPtr.Zero,0,AsyncGetDataFlags.DoNotFlush);
        state.CheckError();if(state.Code!=0)return false;
        var stateMapping=context.Map(staging!,0,MapMode.Read,MapFlags.DoNotWait,
            out MappedSubresource mapped);
        if(stateMapping.Failure)
        {
            // This one failure code is treated as not ready yet and returns false; every other
            // failure throws.
            if(stateMapping.Code==unchecked((int)0x887a000a))return false;
            stateMapping.CheckError();
        }
        // The struct is copied out before Unmap, and the finally block unmaps even if the read
        // throws.
        try{result=*(GpuInspectionStatistics*)mapped.DataPointer;}
        finally{context.Unmap(staging!,0);}
        pending=false;return true;
    }
    /// <summary>
    /// Clears pending without reading, and the next Process overwrites the staging data.
    /// </summary>
    internal void AbandonPending()=>pending=false;

    void EnsureTargets(VideoFrame frame,GpuInspectionSettings settings)
    {
        // The output and bins are recreated only when the output size changes, while the partial
        // buffer follows the source pixel count.
        if(width!=settings.Width||height!=settings.Height)
        {
            output?.Dispose();binsWrite?.Dispose();bins?.Dispose();
            width=settings.Width;height=settings.Height;
            output=outputs.Rent(frame,context,width,height);
            bins=device.CreateTexture2D(new Texture2DDescription{Width=(uint)width,
                Height=(uint)height,MipLevels=1,ArraySize=1,Format=Format.R32_UInt,
                SampleDescription=new(1,0),BindFlags=BindFlags.UnorderedAccess});
            binsWrite=device.CreateUnorderedAccessView(bins);
        }
        // For example, 1920×1080 gives 2,073,600/256 = 8,100 groups, and Supports guarantees at
        // least one.
        int count=(frame.Width*frame.Height+ThreadsPerGroup-1)/ThreadsPerGroup;
        if(groups==count)return;
        partialWrite?.Dispose();partialView?.Dispose();partial?.Dispose();
        groups=count;
        partial=Structured(groups,48,BindFlags.ShaderResource|BindFlags.UnorderedAccess);
        partialView=device.CreateShaderResourceView(partial);
        partialWrite=device.CreateUnorderedAccessView(partial);
    }

    /// <summary>
    /// Writes a little-endian layout at fixed offsets. The destination must be exactly 288 bytes,
    /// and it is cleared so that gaps and padding read as zero.
    /// </summary>
    internal static byte[] Constants(VideoFrame frame,GpuInspectionSettings settings,
        int groups,byte[]? destination=null)
    {
        byte[] data=destination??new byte[ConstantSize];
        if(data.Length!=ConstantSize)throw new ArgumentException(
            "Incorrect inspection constants size.",nameof(destination));
        Array.Clear(data);
        static void I(byte[] data,int offset,int value)=>
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset,4),value);
        static void D(byte[] data,int offset,double value)=>
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset,8),value);
        I(data,0,frame.Width);I(data,4,frame.Height);
        I(data,8,VideoPixelLayoutInfo.GpuFormat(frame));
        I(data,12,settings.Hdr?1:0);I(data,16,settings.Width);
        I(data,20,settings.Height);
        // Sixty-five rows are held back from the plot, so 720 gives 655.
        int plotHeight=settings.Height-65;
        double sampleAspect=frame.Width*frame.PixelAspectRatio/frame.Height;
        // Fits the source aspect inside the plot. For 1920×1080 with square pixels at 1280×720,
        // the result is 1164×655 (655×1.778 and 1280/1.778=720), and the offsets are
        // (1280-1164)/2=58 and 0.
        int aspectWidth=Math.Max(1,Math.Min(settings.Width,
            (int)(plotHeight*sampleAspect)));
        int aspectHeight=Math.Max(1,Math.Min(plotHeight,
            (int)(settings.Width/sampleAspect)));
        I(data,24,aspectWidth);I(data,28,aspectHeight);
        I(data,32,(settings.Width-aspectWidth)/2);
        I(data,36,(plotHeight-aspectHeight)/2);
        I(data,40,plotHeight);I(data,44,groups);
        // PQ writes 1; HLG and every non-PQ transfer write 2.
        I(data,48,settings.Transfer==VideoTransferFunction.Pq?1:2);
        I(data,52,settings.LegalRgb?1:0);
        I(data,56,settings.Hdr?(int)frame.CodeRange:0);
        I(data,60,frame.ColorSpace==VideoColorSpace.DisplayP3?1:0);
        var (kr,kb)=VideoInspectionAnalysis.Weights(frame.ColorSpace);
        D(data,64,kr);D(data,72,kb);D(data,80,settings.HlgPeak);
        // A peak of 1000 gives 1.2, and a peak of 2000 gives 1.2+0.42×0.301 ≈ 1.326.
        D(data,88,1.2+0.42*Math.Log10(settings.HlgPeak/1000.0));
        D(data,96,settings.Limit);D(data,104,settings.RgbTolerance);
        D(data,112,Math.Log(2.0));D(data,120,1.0/Math.Log(10_001.0));
        double[] matrix=ChromaticityReference.Matrix(
            ChromaticityReference.Resolve(ChromaticityGamut.Source,frame.ColorSpace));
        // The three rows start at offsets 128, 160 and 192 with a 32-byte stride, so each 24-byte
        // row begins on a 16-byte boundary.
        for(int row=0;row<3;row++)for(int column=0;column<3;column++)
            D(data,128+row*32+column*8,matrix[row*3+column]);
        var targetPrimaries=ChromaticityReference.PrimaryCoordinates(
            settings.TargetGamut);
        // These terms give barycentric coordinates against the target-primaries triangle with
        // vertex 2 as origin. The value at offset 272 is their shared denominator,
        // a*(x0-x2)+b*(y0-y2).
        double a=targetPrimaries[1].Y-targetPrimaries[2].Y;
        double b=targetPrimaries[2].X-targetPrimaries[1].X;
        double c=targetPrimaries[2].Y-targetPrimaries[0].Y;
        double d=targetPrimaries[0].X-targetPrimaries[2].X;
        D(data,224,a);D(data,232,b);D(data,240,c);D(data,248,d);
        D(data,256,targetPrimaries[2].X);
        D(data,264,targetPrimaries[2].Y);
        D(data,272,a*(targetPrimaries[0].X-targetPrimaries[2].X)+
            b*(targetPrimaries[0].Y-targetPrimaries[2].Y));
        return data;
    }

    /// <summary>
    /// A repeated call returns at once. Views are released before the resources they reference.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;pending=false;maskBinding?.Dispose();output?.Dispose();output=null;outputs.Dispose();uploads.Dispose();binsWrite?.Dispose();bins?.Dispose();partialWrite?.Dispose();partialView?.Dispose();partial?.Dispose();
        statisticsWrite?.Dispose();statistics?.Dispose();staging?.Dispose();
        completed?.Dispose();lightView?.Dispose();light?.Dispose();
        colorsView?.Dispose();colors?.Dispose();constants?.Dispose();analyze?.Dispose();
        reduce?.Dispose();resolve?.Dispose();}
    /// <summary>
    /// Holds the compiled bytecode of the three entry points, created once and shared by all
    /// instances.
    /// </summary>
    sealed record Shaders(ReadOnlyMemory<byte> Analyze,
        ReadOnlyMemory<byte> Reduce,ReadOnlyMemory<byte> Resolve);
}
