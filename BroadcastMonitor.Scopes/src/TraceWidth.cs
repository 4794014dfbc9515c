/*
 * Holds the trace width for scope plots and thickens traces in 4-byte-per-pixel buffers to that
 * width. A WPF grid with an auto-size checkbox and a 1×–10× slider sets the base width. Value
 * multiplies the base width by a restored output multiplier and a baseline, and caps the product
 * at 64. The baseline is a restored override, or the DPI and plot-size scale when auto size is on,
 * or 1. Expand and ExpandSquare widen pixels that are already drawn by taking per-channel maxima,
 * and Line draws a thick, anti-aliased segment directly. Buffers and lookup tables are cached in
 * fields and reused across calls, and Changed tells listeners to redraw.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes
{
    internal sealed class TraceWidth
    {
        public Grid Control { get; }
        private readonly Slider slider;
        private readonly TextBlock readout = new() { Text = "1×", VerticalAlignment=VerticalAlignment.Center };
        /// <summary>
        /// Copy of the input for Expand, so neighbours are read before any dilation. It is
        /// reallocated only when the buffer size changes.
        /// </summary>
        private byte[] scratch = Array.Empty<byte>();
        private double[] coverageKernel = Array.Empty<double>();
        /// <summary>
        /// The -1 forces the kernel to be built on first use, because Expand only builds it when
        /// amount is positive.
        /// </summary>
        private double kernelAmount = -1;
        private double outputScale = 1, baseWidth = 1, automaticScale = 1, dpiScale = 1;
        /// <summary>
        /// NaN means there is no override. A finite value replaces the automatic baseline entirely.
        /// </summary>
        private double outputAutomaticScale = double.NaN;
        private bool automatic = true;
        private readonly CheckBox autoSize=new(){Content="Auto size",IsChecked=true,ToolTip="Keep traces readable across display DPI and plot sizes. Width adjusts the automatic baseline; turn off for fixed pixel widths."};
        /// <summary>
        /// The horizontal-pass intermediate and the inner and outer dilation results all have the
        /// image's byte length. squareBlend is a 256×256 lookup table.
        /// </summary>
        private byte[] squareHorizontal = Array.Empty<byte>();
        private byte[] squareInner = Array.Empty<byte>();
        private byte[] squareOuter = Array.Empty<byte>();
        private byte[] squareBlend = Array.Empty<byte>();
        /// <summary>
        /// Starts as NaN so the first lookup call always builds the table.
        /// </summary>
        private double squareBlendFraction = double.NaN;

        public TraceWidth()
        {
            slider = new() { Minimum = 1, Maximum = 10, Value = 1, TickFrequency = 0.25, SmallChange = 0.25, LargeChange = 0.5, IsSnapToTickEnabled = true, ToolTip = "Trace width: 1×–10×, ¼ steps · Multiplies Auto size when enabled · Guide width stays fixed" };
            Control = new();
            Control.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Control.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var row = ScopeOptionsLayout.SliderRow("Width", slider, readout); Grid.SetRow(row, 1);
            Control.Children.Add(autoSize); Control.Children.Add(row);
            autoSize.Checked += (_,_) => { automatic=true; Changed?.Invoke(); };
            autoSize.Unchecked += (_,_) => { automatic=false; Changed?.Invoke(); };
            // Formats the readout, so 2.5 shows as "2.5×" and 1 shows as "1×".
            slider.ValueChanged += (_,_) => { baseWidth=slider.Value; readout.Text=baseWidth.ToString("0.##",CultureInfo.InvariantCulture)+"×"; Changed?.Invoke(); };
        }

        public event Action? Changed;
        /// <summary>
        /// A zero, negative, NaN or infinite DPI falls back to 1.
        /// </summary>
        internal double DpiScale { get => dpiScale; set => dpiScale = value is > 0 && double.IsFinite(value) ? value : 1; }
        /// <summary>
        /// An override wins first, then the automatic scale if auto size is on, and otherwise 1.
        /// </summary>
        internal double OutputBaseline => double.IsFinite(outputAutomaticScale)?outputAutomaticScale:automatic?automaticScale:1;
        internal string OutputOverrideSetting => double.IsFinite(outputAutomaticScale)?outputAutomaticScale.ToString(CultureInfo.InvariantCulture):"";
        internal ScopeControl AutoControl() => ScopeControl.Toggle("auto-trace-size","Auto trace size",autoSize);
        public string AutoSetting => automatic.ToString();
        /// <summary>
        /// Reads the current dpiScale, so set DpiScale before calling this.
        /// </summary>
        internal void SetPlotSize(double width,double height,bool heightOnly=false)=>automaticScale=AutomaticScale(width,height,dpiScale,heightOnly);
        /// <summary>
        /// Example: width 1440, height 900, dpi 1.5 gives reference 900/1.5 = 600, then
        /// sqrt(600/360) ≈ 1.29, then 1.5 × 1.29 ≈ 1.94. Small plots clamp to dpi×1, and references
        /// of 2250 or more cap at dpi×2.5. Invalid input returns 1.
        /// </summary>
        internal static double AutomaticScale(double width,double height,double dpi,bool heightOnly=false)
        {
            if(!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(dpi) || width<=0 || height<=0 || dpi<=0)return 1;
            double reference=(heightOnly?height:Math.Min(width,height))/dpi;
            return dpi*Math.Clamp(Math.Sqrt(reference/360),1,2.5);
        }
        public double LogicalValue => Value / dpiScale;
        /// <summary>
        /// Example: base 2, multiplier 1 and baseline 1.94 give 3.87 pixels.
        /// </summary>
        public double Value => Math.Min(64, baseWidth * outputScale * OutputBaseline);
        public string Setting => baseWidth.ToString(CultureInfo.InvariantCulture);
        internal ScopeControl AutomationControl() => ScopeControl.Number("trace-width","Trace width",slider,"×");

        /// <summary>
        /// Moves in quarter steps, so Adjust(3) from 1 gives 1.75. The result is clamped to 1–10.
        /// </summary>
        public void Adjust(int steps) => slider.Value = Math.Clamp(slider.Value + steps * .25, slider.Minimum, slider.Maximum);
        /// <summary>
        /// For missing or unparsable keys, auto size and slider are left as they are, the override
        /// is cleared to NaN, and the multiplier resets to 1. Changed can fire several times in one
        /// call.
        /// </summary>
        public void Restore(System.Collections.Generic.IReadOnlyDictionary<string,string> settings)
        {
            if(settings.TryGetValue("autoTraceSize",out var a)&&bool.TryParse(a,out var b))autoSize.IsChecked=b;
            double oldBaseline=outputAutomaticScale;
            outputAutomaticScale=settings.TryGetValue("outputAutoTraceScale",out var av)&&double.TryParse(av,NumberStyles.Float,CultureInfo.InvariantCulture,out var c)&&double.IsFinite(c)?Math.Clamp(c,1,64):double.NaN;
            // Uses Equals because it treats NaN as equal to NaN, so two absent overrides raise no
            // event.
            if(!outputAutomaticScale.Equals(oldBaseline))Changed?.Invoke();
            double multiplier=settings.TryGetValue("outputTraceScale",out var vs)&&double.TryParse(vs,NumberStyles.Float,CultureInfo.InvariantCulture,out var d)&&double.IsFinite(d)?Math.Clamp(d,1,64):1;
            if(outputScale!=multiplier){outputScale=multiplier;Changed?.Invoke();}
            // Setting the slider raises ValueChanged, which updates baseWidth and the readout.
            if(settings.TryGetValue("traceWidth",out var v)&&double.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out var e)&&double.IsFinite(e))slider.Value=Math.Clamp(e,slider.Minimum,slider.Maximum);
        }
        /// <summary>
        /// Example: Value 4 gives amount 1.5, reach 2 and a 5×5 kernel. Chebyshev distances 0–1
        /// weigh 1, and distance 2 weighs 0.5. Each colour channel moves toward a brighter
        /// neighbour by that weight, so pixels only brighten and the fourth byte is untouched.
        /// </summary>
        public void Expand(byte[] pixels,int width,int height,bool horizontal=false)
        {
            double amount = (Value - 1) / 2;
            if (amount <= 0) return;
            // Weights fall off over the last partial pixel of amount, which needs the ceiling to
            // cover it.
            int reach = (int)Math.Ceiling(amount), kernelWidth=reach*2+1;
            if(kernelAmount!=amount){coverageKernel=new double[kernelWidth*kernelWidth];
                for(int dy=-reach;dy<=reach;dy++)for(int dx=-reach;dx<=reach;dx++)
                    coverageKernel[(dy+reach)*kernelWidth+dx+reach]=Math.Clamp(amount+1-Math.Max(Math.Abs(dx),Math.Abs(dy)),0,1);
                kernelAmount=amount;}
            var kernel=coverageKernel;
            // checked makes an overflowing size throw instead of wrapping.
            int length = checked(width * height * 4);
            if (scratch.Length != length) scratch = new byte[length];
            // Reads come from scratch and writes go to pixels, so within one pass a widened pixel
            // never spreads further. Each parallel row writes only its own pixels.
            Array.Copy(pixels, scratch, length);
            Parallel.For(0, height, ScopeParallel.Options, y =>
            {
                int minY=Math.Max(-reach,-y), maxY=Math.Min(reach,height-1-y);
                for (int x = 0; x < width; x++)
                {
                    int p = (y * width + x) * 4;
                    double b = scratch[p], g = scratch[p + 1], r = scratch[p + 2];
                    double nb = b, ng = g, nr = r;
                    // Without horizontal, dx stays 0 and only vertical neighbours count.
                    int minX=horizontal?Math.Max(-reach,-x):0,maxX=horizontal?Math.Min(reach,width-1-x):0;
                    for(int dy=minY;dy<=maxY;dy++)for(int dx=minX;dx<=maxX;dx++)
                        if(dx!=0||dy!=0)
                        {
                            double weight=kernel[(dy+reach)*kernelWidth+dx+reach];
                            int q=((y+dy)*width+x+dx)*4;
                            nb=Math.Max(nb,b+(scratch[q]-b)*weight);
                            ng=Math.Max(ng,g+(scratch[q+1]-g)*weight);
                            nr=Math.Max(nr,r+(scratch[q+2]-r)*weight);
                        }
                    pixels[p] = (byte)Math.Round(nb); pixels[p + 1] = (byte)Math.Round(ng); pixels[p + 2] = (byte)Math.Round(nr);
                }
            });
        }
        /// <summary>
        /// Dilates over full squares of radius floor(amount), then mixes in radius reach+1 by the
        /// fractional part. Example: Value 4 gives amount 1.5, reach 1 and fraction 0.5.
        /// </summary>
        internal void ExpandSquare(byte[] pixels,int width,int height,bool matchCoverage=false,bool byteLookup=false,bool parallelBlend=false)
        {
            double amount = (Value - 1) / 2;
            if (amount <= 0) return;
            int reach = (int)Math.Floor(amount);
            int length = checked(width*height*4);
            double fraction=matchCoverage&&amount!=reach?Math.Clamp(amount+1-(reach+1),0,1):amount-reach;
            // Entry i<<8|j holds i + (max(i,j) − i) × fraction. The table is rebuilt only when the
            // fraction changes.
            if(byteLookup&&fraction>0&&squareBlendFraction!=fraction)
            {
                if(squareBlend.Length==0)squareBlend=new byte[65536];
                for(int i=0;i<256;i++)for(int j=0;j<256;j++)
                    squareBlend[i<<8|j]=(byte)Math.Round(i+(Math.Max(i,j)-i)*fraction);
                squareBlendFraction=fraction;
            }
            // All three buffers are reallocated together, keyed on squareInner's length.
            if(squareInner.Length!=length){squareHorizontal=new byte[length];squareInner=new byte[length];squareOuter=new byte[length];}
            // With lookup and reach 0, a radius-0 dilation would equal pixels, so pixels is used
            // directly.
            byte[] inner = byteLookup&&reach==0?pixels:squareInner;
            if(inner!=pixels)DilateInto(reach,squareInner);
            // Only needed when a partial ring is blended in.
            if(fraction>0)DilateInto(reach+1,squareOuter);
            if(parallelBlend){BlendSquareRows(pixels,inner,squareOuter,squareBlend,width,height,fraction,byteLookup);return;}
            for(int p=0;p<length;p+=4)for(int c=0;c<3;c++)
            {
                int i=p+c;
                // Example: original 0, inner 0, outer 200 and fraction 0.5 give max(0, 100) = 100.
                pixels[i]=fraction==0?inner[i]:byteLookup?Math.Max(inner[i],squareBlend[pixels[i]<<8|squareOuter[i]]):(byte)Math.Round(Math.Max((double)inner[i],pixels[i]+(squareOuter[i]-pixels[i])*fraction));
            }

            // Separable square maximum: a horizontal window pass and then a vertical window pass
            // give the (2r+1)² maximum. It reads pixels, which is unmodified until both dilations
            // finish.
            void DilateInto(int radius,byte[] result)
            {
                int stride = width * 4;
                Array.Copy(pixels,squareHorizontal,length);
                for(int y=0;y<height;y++)
                    for(int dx=1;dx<=Math.Min(radius,width-1);dx++)
                    {
                        int offset=dx*4,row=y*stride;
                        // Shifts by dx pixels (dx×4 bytes) within the row in both directions. All
                        // four bytes are included.
                        Maximum(squareHorizontal.AsSpan(row+offset,stride-offset),pixels.AsSpan(row,stride-offset));
                        Maximum(squareHorizontal.AsSpan(row,stride-offset),pixels.AsSpan(row+offset,stride-offset));
                    }
                Array.Copy(squareHorizontal,result,length);
                for(int dy=1;dy<=Math.Min(radius,height-1);dy++)
                {
                    int offset=dy*stride;
                    // Shifts whole rows across the buffer, one step per dy, up and down.
                    Maximum(result.AsSpan(offset,length-offset),squareHorizontal.AsSpan(0,length-offset));
                    Maximum(result.AsSpan(0,length-offset),squareHorizontal.AsSpan(offset,length-offset));
                }
            }
        }
        /// <summary>
        /// Applies the same per-channel formula as ExpandSquare, one row per parallel iteration.
        /// </summary>
        private static void BlendSquareRows(byte[] pixels,byte[] inner,byte[] outer,byte[] table,int width,int height,double fraction,bool lookup)
        {
            Parallel.For(0,height,ScopeParallel.Options,y=>{
                int start=y*width*4,end=start+width*4;
                for(int p=start;p<end;p+=4)for(int c=0;c<3;c++)
                {
                    int i=p+c;
                    pixels[i]=fraction==0?inner[i]:lookup?Math.Max(inner[i],table[pixels[i]<<8|outer[i]]):(byte)Math.Round(Math.Max((double)inner[i],pixels[i]+(outer[i]-pixels[i])*fraction));
                }});
        }

        /// <summary>
        /// Writes the element-wise maximum into destination over source's length. SIMD handles
        /// whole vectors and a scalar loop finishes the tail.
        /// </summary>
        internal static void Maximum(Span<byte> destination,ReadOnlySpan<byte> source)
        {
            int i = 0;
            if (System.Numerics.Vector.IsHardwareAccelerated)
                for (; i <= source.Length - Vector<byte>.Count; i += Vector<byte>.Count)
                    System.Numerics.Vector.Max(new Vector<byte>(destination.Slice(i)), new Vector<byte>(source.Slice(i))).CopyTo(destination.Slice(i));
            for (; i < source.Length; i++) destination[i] = Math.Max(destination[i], source[i]);
        }

        public static void Line(byte[] pixels, int width, int height, int ax, int ay, int bx, int by, byte b, byte g, byte r, byte alpha, double lineWidth)
        {
            // Widths of 1 or less use the plain raster line.
            if (lineWidth <= 1) { Raster.Line(pixels, width, height, ax, ay, bx, by, b, g, r, alpha, false); return; }
            // Coverage is half minus distance, clamped. For width 3, half is 2: distance 1 gets
            // full alpha, 1.5 gets half, and 2 gets none.
            double half = (lineWidth + 1) / 2;
            double dx = bx - ax, dy = by - ay, lengthSquared = dx * dx + dy * dy;
            // Scan along the dominant axis and visit only the span across the stroke.
            bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
            double major0 = horizontal ? ax : ay, major1 = horizontal ? bx : by, minor = horizontal ? ay : ax;
            // Gives minor-axis change per major step. A zero-length major span uses slope 0.
            double slope = major1 == major0 ? 0 : (horizontal ? dy : dx) / (major1 - major0);
            int majorLimit = horizontal ? width : height, minorLimit = horizontal ? height : width;
            int start = (int)Math.Clamp(Math.Floor(Math.Min(major0, major1) - half), 0, majorLimit - 1);
            int end = (int)Math.Clamp(Math.Ceiling(Math.Max(major0, major1) + half), 0, majorLimit - 1);
            for (int major = start; major <= end; major++)
            {
                double center = minor + (major - major0) * slope;
                // The extra pixel on each side catches anti-aliased edges and the round caps.
                int minStart = (int)Math.Clamp(Math.Floor(center - half - 1), 0, minorLimit - 1);
                int minEnd = (int)Math.Clamp(Math.Ceiling(center + half + 1), 0, minorLimit - 1);
                for (int minorCoordinate = minStart; minorCoordinate <= minEnd; minorCoordinate++)
                {
                    int x = horizontal ? major : minorCoordinate, y = horizontal ? minorCoordinate : major;
                    // Projects onto the segment and clamps to its ends, which gives round caps.
                    // The 0.00001 floor avoids dividing by zero for a point-length segment.
                    double t = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / Math.Max(0.00001,lengthSquared),0,1);
                    double rx = x - ax - t * dx, ry = y - ay - t * dy;
                    double c = Math.Clamp(half - Math.Sqrt(rx * rx + ry * ry), 0, 1);
                    // Scales alpha by coverage, so pixels outside the stroke blend with alpha 0.
                    Raster.Blend(pixels, width, height, x, y, b, g, r, (byte)Math.Round(alpha * c), false);
                }
            }
        }
    }
}
