/*
 * Converts a video frame into small 3D scope volumes and renders them. Picture samples a mode's
 * lane weights onto a 192×128 grid, and Histogram bins sample levels into 192 columns per lane;
 * each returns stacked 128×192 byte planes. DrawPicture projects the picture planes as a thin
 * rotated slab through Project and Cut. CompositeHistory lays a premultiplied history layer over a
 * target.
 */
namespace BroadcastMonitor.Scopes;

using BroadcastMonitor.Core;

internal static class TemporalScopeAnalysis
{
	/// <summary>
	/// Slab depth in model units; the picture face spans one unit across.
	/// </summary>
	internal const double PictureThickness = .004;

	internal static byte[] Picture(VideoFrame frame, IWaveformMode mode)
	{
		// If analysis throws, the measure is reset to default before finally runs, so the started
		// measurement is completed only on a normal return.
		var measure = OperationPerformanceCollector.Shared.IsEnabled ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("3D Picture history analysis", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString(), mode.Id)) : default;
		try
		{
			// Planes of 192×128 bytes: lane weights 0–2, then a coverage flag; rows are stored
			// bottom-up, and masked cells keep coverage 0 so drawing skips them.
			byte[] layers = new byte[128 * 192 * 4];
			Span<WaveformSample> samples = stackalloc WaveformSample[4];
			for (int y = 0; y < 128; y++)
			{
				for (int x = 0; x < 192; x++)
				{
					// Samples each column's centre: for a 1920-wide frame, x = 0 reads column 5
					// and x = 191 reads 1915.
					int sourceX = Math.Min(frame.Width - 1, (int)(((2L * x + 1) * frame.Width) / 384));
					int sourceY = Math.Min(frame.Height - 1, (int)(((2L * y + 1) * frame.Height) / 256));
					if (frame.SampleMask is not null && !frame.SampleMask.Includes(sourceX, sourceY)) continue;
					mode.ReadSamples(frame, sourceX, sourceY, samples);
					int destination = (127 - y) * 192 + x;
					for (int lane = 0; lane < 3; lane++) layers[(lane * 128 * 192) + destination] = (byte)Math.Clamp(samples[lane].Weight, 0, 255);
					layers[(3 * 128 * 192) + destination] = 1;
				}
			}
			return layers;
		}
		catch
		{
			measure = default;
			throw;
		}
		finally
		{
			measure.Complete();
		}
	}

	internal static IWaveformMode[] HistogramModes(ProductEdition edition) => WaveformModes.CreateOrdered().Append(new HsvHistogramMode()).Where(mode => mode is not HueWidthWaveformMode && !mode.Id.EndsWith("-color", StringComparison.Ordinal) && EditionPolicy.AllowsMode(edition, mode.Id)).ToArray();

	internal static byte[] Histogram(VideoFrame frame, IWaveformMode mode, bool logarithmic)
	{
		var measure = OperationPerformanceCollector.Shared.IsEnabled ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("3D Histogram history analysis", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString(), mode.Id)) : default;
		try
		{
			int populationLanes = mode.UsesWeightedColor ? 1 : mode.LaneCount;
			int[] counts = new int[populationLanes * 192];
			int[] totals = new int[populationLanes];
			Span<WaveformSample> samples = stackalloc WaveformSample[4];
			// Keeps roughly 96,000 samples: 1920×1080 gives sqrt(21.6) ≈ 4.65, rounded up to 5, so
			// every fifth pixel each way is read.
			int step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)frame.Width * frame.Height / 96_000d)));
			for (int y = 0; y < frame.Height; y += step)
			{
				for (int x = 0; x < frame.Width; x += step)
				{
					if (frame.SampleMask is not null && !frame.SampleMask.Includes(x, y)) continue;
					int sampleCount = mode.ReadSamples(frame, x, y, samples);
					for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
					{
						WaveformSample sample = samples[sampleIndex];
						// Weighted-equivalent modes represent the whole product in the white lane;
						// their sample-index lanes are not independent histogram populations.
						if (mode.UsesWeightedColor && sample.Lane != 3) continue;
						int lane = mode.UsesWeightedColor ? 0 : sample.Lane;
						// Integer scaling onto bins 0–191, e.g. Level 512 at Scale 1023 lands in
						// bin 95.
						int level = (int)Math.Clamp((long)sample.Level * 191 / Math.Max(1, sample.Scale), 0, 191);
						counts[lane * 192 + level]++;
						totals[lane]++;
					}
				}
			}
			// One 128-high by 192-wide plane per lane; each non-empty bin becomes a solid 255
			// column from z 0 up to its level.
			byte[] columns = new byte[24_576 * populationLanes];
			for (int lane = 0; lane < populationLanes; lane++)
			{
				for (int x = 0; x < 192; x++)
				{
					int count = counts[(lane * 192) + x];
					if (count == 0) continue;
					int level = PopulationLevel((double)count / Math.Max(1, totals[lane]), logarithmic);
					for (int z = 0; z <= level; z++) columns[((lane * 128 + z) * 192) + x] = 255;
				}
			}
			return columns;
		}
		catch
		{
			measure = default;
			throw;
		}
		finally
		{
			measure.Complete();
		}
	}

	/// <summary>
	/// Side and Cap, from the signs of sin(yaw) and sin(pitch), choose which vertical and
	/// horizontal edge strips face the viewer; those are drawn darkened first, then the front or
	/// back face, chosen by cos(yaw), is painted over them.
	/// </summary>
	internal static void DrawPicture(byte[] target, int size, byte[] image, double z, byte alpha, double yaw, double pitch, double zoom, double aspect)
	{
		ProjectionState state = default;
		state.Size = size; state.Aspect = aspect; state.Image = image; state.Target = target; state.Alpha = alpha;
		state.Cy = Math.Cos(yaw); state.Sy = Math.Sin(yaw); state.Cp = Math.Cos(pitch); state.Sp = Math.Sin(pitch);
		state.Scale = state.Size * .52 * zoom; state.Side = state.Sy >= 0 ? -.5 : .5; state.Cap = state.Sp >= 0 ? .5 : -.5;
		Cut(state.Side, .5, z, 0, 0, -PictureThickness, 0, -1, 0, 1, .6, ref state); Cut(-.5, state.Cap, z, 1, 0, 0, 0, 0, -PictureThickness, 2, .75, ref state); DrawPictureFace(state.Target, state.Size, state.Image, state.Cy >= 0 ? z : z - PictureThickness, state.Alpha, yaw, pitch, zoom, state.Aspect);
	}
	private static void DrawPictureFace(byte[] target, int size, byte[] image, double z, byte alpha, double yaw, double pitch, double zoom, double aspect)
	{
		var cy = Math.Cos(yaw); var sy = Math.Sin(yaw); var cp = Math.Cos(pitch); var sp = Math.Sin(pitch);
		var scale = size * .52 * zoom; var ux = cy * scale; var uy = -sy * sp * scale; var vx = cp * scale / aspect;
		if (Math.Abs(ux) < .01 || Math.Abs(vx) < .01) return;
		var ox = size * .5 + (-.5 * cy + z * sy) * scale; var oy = size * .51 - ((.5 / aspect * cp - (.5 * sy + z * cy) * sp) * scale);
		int minX = Math.Max(0, (int)Math.Floor(Math.Min(ox, ox + ux))); int maxX = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ox, ox + ux)));
		int minY = Math.Max(0, (int)Math.Floor(Math.Min(Math.Min(oy, oy + uy), Math.Min(oy + vx, oy + uy + vx)))); int maxY = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(Math.Max(oy, oy + uy), Math.Max(oy + vx, oy + uy + vx))));
		for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
		{
			// Inverts the parallelogram mapping: v never moves screen X, so u comes from X alone
			// and v from the remaining Y offset.
			double u = (x + .5 - ox) / ux; double v = (y + .5 - oy - u * uy) / vx;
			if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;
			int sx = (int)(u * 192); int sy2 = (int)(v * 128); int i = (127 - sy2) * 192 + sx;
			if (image[73728 + i] != 0) Raster.Blend(target, size, size, x, y, image[49152 + i], image[24576 + i], image[i], alpha, true);
		}
	}

	/// <summary>
	/// Premultiplied over: each colour becomes history + target·(255 − history alpha)/255, so an
	/// opaque history pixel replaces the target; the target alpha byte is left as is.
	/// </summary>
	internal static void CompositeHistory(byte[] target, byte[] history) { for (int i = 0; i < history.Length; i += 4) { int a = 255 - history[i + 3]; target[i + 0] = (byte)Math.Min(255, history[i + 0] + (target[i + 0] * a) / 255); target[i + 1] = (byte)Math.Min(255, history[i + 1] + (target[i + 1] * a) / 255); target[i + 2] = (byte)Math.Min(255, history[i + 2] + (target[i + 2] * a) / 255); } }
	/// <summary>
	/// The log curve lifts small shares: 1% gives log10(1.99)/2·127 ≈ 19 instead of 1, while 100%
	/// gives 127 either way.
	/// </summary>
	internal static int PopulationLevel(double fraction, bool logarithmic) => (int)Math.Round((logarithmic ? Math.Log10(1 + 99 * fraction) / 2 : fraction) * 127);
	private static (double X, double Y) Project(double x, double y, double z, ref ProjectionState s) => (s.Size * .5 + (x * s.Cy + z * s.Sy) * s.Scale, s.Size * .51 - ((y / s.Aspect * s.Cp - (-x * s.Sy + z * s.Cy) * s.Sp) * s.Scale));

	private struct ProjectionState { public int Size; public double Cy,Sy,Scale,Aspect,Cp,Sp,Side,Cap; public byte[] Image,Target; public byte Alpha; }
	/// <summary>
	/// Rasterizes one parallelogram from corner (x, y, z) and edges u, v; face 1 samples the
	/// image's edge column picked by Side, face 2 its edge row picked by Cap.
	/// </summary>
	private static unsafe void Cut(double x, double y, double z, double ux, double uy, double uz, double vx, double vy, double vz, int face, double shade, ref ProjectionState s)
	{
		var (px,py) = Project(x,y,z,ref s); var (ex,ey) = Project(x+ux,y+uy,z+uz,ref s); var (qx,qy) = Project(x+vx,y+vy,z+vz,ref s);
		// A near-zero cross product means the strip is edge-on and (u, v) cannot be solved.
		ex-=px; ey-=py; qx-=px; qy-=py; double d=ex*qy-ey*qx; if(Math.Abs(d)<.01) return;
		int minX=Math.Max(0,(int)Math.Floor(Math.Min(Math.Min(px,px+ex),Math.Min(px+qx,px+ex+qx)))), maxX=Math.Min(s.Size-1,(int)Math.Ceiling(Math.Max(Math.Max(px,px+ex),Math.Max(px+qx,px+ex+qx)))), minY=Math.Max(0,(int)Math.Floor(Math.Min(Math.Min(py,py+ey),Math.Min(py+qy,py+ey+qy)))), maxY=Math.Min(s.Size-1,(int)Math.Ceiling(Math.Max(Math.Max(py,py+ey),Math.Max(py+qy,py+ey+qy))));
		Span<(double X,double Y)> q=stackalloc (double,double)[4]{(px,py),(px+ex,py+ey),(px+ex+qx,py+ey+qy),(px+qx,py+qy)};
		for(int row=minY; row<=maxY; row++)
		{
			double sy=row+.5; double l=double.PositiveInfinity,r=double.NegativeInfinity;
			// Half-open Y tests stop a shared vertex counting twice; l and r become the span this
			// row's centre crosses.
			for(int edge=0; edge<4; edge++){var a=q[edge];var b=q[(edge+1)%4];if(sy<Math.Min(a.Y,b.Y)||sy>=Math.Max(a.Y,b.Y))continue;double t=a.X+(sy-a.Y)*(b.X-a.X)/(b.Y-a.Y);l=Math.Min(l,t);r=Math.Max(r,t);}
			if(double.IsFinite(l)) for(int col=Math.Max(minX,(int)Math.Ceiling(l-.5)); col<=Math.Min(maxX,(int)Math.Floor(r-.5)); col++)
			{
				// Cramer's rule recovers (u, v) for the pixel centre.
				double vx1=col+.5-px,vy1=row+.5-py; double u=(vx1*qy-vy1*qx)/d,v=(ex*vy1-ey*vx1)/d; if(u<0||u>=1||v<0||v>=1) continue;
				int sx=face==1?(s.Side<0?0:191):(int)(u*192),sy1=face==2?(s.Cap>0?0:127):(int)(v*128),i=(127-sy1)*192+sx; if(s.Image[73728+i]!=0) Raster.Blend(s.Target,s.Size,s.Size,col,row,(byte)(s.Image[49152+i]*shade),(byte)(s.Image[24576+i]*shade),(byte)(s.Image[i]*shade),s.Alpha,true);
			}
		}
	}
}
