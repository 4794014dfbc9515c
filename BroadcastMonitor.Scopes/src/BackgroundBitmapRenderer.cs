/*
 * Renders bitmaps off the UI thread, caches per-axis lookup tables for sampling a 3D LUT with
 * 16-bit inputs, and narrows waveform modes to chosen RGB channels or a monochrome trace.
 * BackgroundBitmapRenderer is driven from the dispatcher that created it. Request starts at most
 * one background render at a time, and a later request replaces the queued one. Reset discards
 * in-flight results by bumping a generation counter. ChannelInspection stores the selected channel
 * options and resolves them to a waveform mode, wrapping it in ChannelInspectionMode when a
 * channel subset or a monochrome trace is wanted.
 */
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class BackgroundBitmapRenderer<TState>
{
	private readonly Dispatcher dispatcher;
	private readonly Func<TState> createState;
	private readonly Action changed;
	private TState state;
	/// <summary>
	/// Holds only the latest requested render, so a newer Request overwrites it before it starts
	/// and intermediate requests are dropped.
	/// </summary>
	private Func<TState, BitmapSource?>? pending;
	/// <summary>
	/// Key of the last request; an equal key returns the current Image without queuing any work.
	/// </summary>
	private object? requestedKey;
	private bool running;
	/// <summary>
	/// Bumped by Reset; a run whose captured value no longer matches throws its result away, and
	/// only equality is compared, so wrapping is harmless.
	/// </summary>
	private int generation;

	public BackgroundBitmapRenderer(Func<TState> createState, Action changed)
	{
		this.createState = createState;
		this.changed = changed;
		state = createState();
		dispatcher = Dispatcher.CurrentDispatcher;
	}

	internal BitmapSource? Image { get; private set; }

	internal void Reset()
	{
		dispatcher.VerifyAccess();
		unchecked { generation++; }
		// A fresh state is created here, while an in-flight run keeps the old state it captured;
		// the generation check later discards its output.
		state = createState();
		pending = null;
		requestedKey = null;
		Image = null;
	}

	internal BitmapSource? Request(object key, Func<TState, BitmapSource?> render)
	{
		dispatcher.VerifyAccess();
		if (!Equals(requestedKey, key))
		{
			requestedKey = key;
			pending = render;
			// A run already in flight picks up pending in its finally block, so only one render
			// runs at a time.
			if (!running)
				RunAsync();
		}
		return Image;
	}

	private async void RunAsync()
	{
		running = true;
		var render = pending!;
		pending = null;
		// State and generation are captured on the dispatcher thread before the first await,
		// because ConfigureAwait(false) resumes the method elsewhere.
		var current = state;
		var epoch = generation;
		BitmapSource? result = null;
		Exception? failure = null;
		try
		{
			// Waits to enter the shared analysis render slots and releases the slot once the
			// render finishes or throws.
			using (await RealtimeScopeView.AnalysisRenderSlots.EnterAsync(false).ConfigureAwait(false))
			{
				// Skips rendering if Reset ran while waiting; result stays null and the dispatcher
				// check below drops it.
				if (epoch == Volatile.Read(ref generation))
					result = await Task.Run(() =>
					{
						var view = render(current);
						// Freezing lets a bitmap built on a worker thread be read on the
						// dispatcher thread.
						if (view is { IsFrozen: false })
							view.Freeze();
						return view;
					}).ConfigureAwait(false);
			}
		}
		catch (Exception thrown)
		{
			failure = thrown;
		}
		// Once shutdown has started nothing is posted back and running stays set, so later
		// requests start no run.
		if (dispatcher.HasShutdownStarted)
			return;
		try
		{
			// Completion runs at Background priority on the dispatcher, so Image, requestedKey and
			// running are only touched on that thread.
			await dispatcher.InvokeAsync(() =>
			{
				try
				{
					if (epoch != generation)
						return;
					// On failure the key is cleared unless a newer request is waiting, so asking
					// again with the same key retries instead of being ignored.
					if (failure is null)
					{
						Image = result;
						changed();
					}
					else if (pending is null)
						requestedKey = null;
				}
				finally
				{
					// Running is cleared before pending is checked, so the chained run can start;
					// the finally does this even for stale results or a throwing callback.
					running = false;
					if (pending is not null)
						RunAsync();
				}
			}, DispatcherPriority.Background);
		}
		catch (OperationCanceledException) when (dispatcher.HasShutdownStarted)
		{
		}
	}
}

/// <summary>
/// Precomputes, for every 16-bit channel value, the LUT cell index and interpolation fraction on
/// each axis, so Sample does three array reads before calling the LUT's cell sampler.
/// </summary>
internal sealed class Bgra16LutLookup
{
	private static readonly Lock sync = new();
	private static readonly Dictionary<Grid, Bgra16LutLookup> recent = new();
	/// <summary>
	/// Keeps cached grids in insertion order; a cache hit does not reorder them, so eviction
	/// removes the oldest insert.
	/// </summary>
	private static readonly Queue<Grid> keys = new(CacheCapacity);
	private const int CacheCapacity = 8;
	private readonly Coordinate[] red;
	private readonly Coordinate[] green;
	private readonly Coordinate[] blue;

	private Bgra16LutLookup(Grid grid)
	{
		var min = grid.Min;
		var max = grid.Max;
		red = MakeAxis(min.X, max.X, grid.Size, grid.Scale);
		// Axes with equal domains share one 65536-entry table instead of building a copy.
		green = min.Y == min.X && max.Y == max.X ? red : MakeAxis(min.Y, max.Y, grid.Size, grid.Scale);
		blue = min.Z == min.X && max.Z == max.X ? red :
			min.Z == min.Y && max.Z == max.Y ? green :
			MakeAxis(min.Z, max.Z, grid.Size, grid.Scale);
	}

	/// <summary>
	/// Scale is the input value treated as 1.0; with the default 32768, input 65535 reaches almost
	/// 2.0 before the domain clamp.
	/// </summary>
	internal static Bgra16LutLookup Get(CubeLut lut, int scale = 32768)
	{
		var key = new Grid(lut.Size, lut.DomainMin, lut.DomainMax, scale);
		using (sync.EnterScope())
		{
			if (recent.TryGetValue(key, out var cached))
				return cached;
			var value = new Bgra16LutLookup(key);
			// At capacity the first-inserted grid is dropped before the new one is added, so at
			// most eight lookups stay cached.
			if (keys.Count == CacheCapacity)
				recent.Remove(keys.Dequeue());
			keys.Enqueue(key);
			recent.Add(key, value);
			return value;
		}
	}

	internal System.Numerics.Vector3 Sample(CubeLut lut, ushort r, ushort g, ushort b)
	{
		var rr = red[r];
		var gg = green[g];
		var bb = blue[b];
		return lut.SampleCell(rr.Cell, gg.Cell, bb.Cell, new System.Numerics.Vector3(
			rr.Fraction, gg.Fraction, bb.Fraction));
	}

	private static Coordinate[] MakeAxis(float min, float max, int size, int scale)
	{
		var coordinates = new Coordinate[65536];
		var span = max - min;
		for (var i = 0; i < coordinates.Length; i++)
		{
			// Example with size 33, domain 0 to 1 and scale 32768: i = 16384 gives 0.5, then
			// position 16, cell 16 and fraction 0; i = 65535 gives about 2.0, which is clamped to
			// 1, giving position 32.
			var position = Math.Clamp(((float)(i / (double)scale) - min) / span, 0f, 1f) * (size - 1);
			// Caps the cell at size - 2 so that cell + 1 exists; the top position 32 becomes cell
			// 31 with fraction 1.
			var cell = Math.Min((int)position, size - 2);
			coordinates[i] = new Coordinate(cell, position - cell);
		}
		return coordinates;
	}

	private readonly record struct Grid(int Size, System.Numerics.Vector3 Min,
		System.Numerics.Vector3 Max, int Scale);
	private readonly record struct Coordinate(int Cell, float Fraction);
}

/// <summary>
/// Wraps a waveform mode to show only the selected RGB components, or to collapse a weighted-color
/// mode to one lane.
/// </summary>
internal sealed class ChannelInspectionMode : IWaveformMode
{
	private readonly IWaveformMode source;
	private readonly RgbChannels channels;
	private readonly RgbChannels[] components;

	internal ChannelInspectionMode(IWaveformMode source, VideoChannelView? channel,
		bool monochrome, RgbChannels channels = RgbChannels.None)
	{
		this.source = source;
		// An explicit channel set wins; otherwise a Red, Green or Blue view maps to that one flag,
		// and any other view selects none.
		this.channels = channels != RgbChannels.None ? channels : channel switch
		{
			VideoChannelView.Red => RgbChannels.Red,
			VideoChannelView.Green => RgbChannels.Green,
			VideoChannelView.Blue => RgbChannels.Blue,
			_ => RgbChannels.None
		};
		components = new[] { RgbChannels.Red, RgbChannels.Green, RgbChannels.Blue }
			.Where(component => this.channels.HasFlag(component)).ToArray();
		// With no components every lane is white; otherwise each lane gets its channel's color
		// unless monochrome forces white.
		TraceColors = components.Length == 0 ? [.. Enumerable.Repeat(
			ScopeTraceColor.PureWhite, LaneCount)] : [.. components.Select(component => monochrome ? ScopeTraceColor.PureWhite :
				component switch
				{
					RgbChannels.Red => ScopeTraceColor.Red,
					RgbChannels.Green => ScopeTraceColor.Green,
					_ => ScopeTraceColor.Blue
				})];
	}

	public string Id => source.Id;
	public string DisplayName => source.DisplayName;
	public BroadcastMonitor.Core.VideoPixelFormat? RequiredFormat => source.RequiredFormat;
	/// <summary>
	/// Matches ReadSamples: one lane per selected component, else one for weighted-color sources,
	/// else the source's own count.
	/// </summary>
	public int LaneCount => components.Length == 0 ? source.UsesWeightedColor ? 1 : source.LaneCount : components.Length;
	public IReadOnlyList<string> GridLabels => source.GridLabels;
	public IReadOnlyList<ScopeTraceColor> TraceColors { get; }

	public int ReadSamples(BroadcastMonitor.Core.VideoFrame frame, int x, int y,
		Span<WaveformSample> destination)
	{
		if (components.Length != 0)
		{
			// Components are read from the frame in native RGB, and each one goes to lane i in
			// Red, Green, Blue order.
			ComponentReader.RgbNative(frame, x, y, out var red, out var green,
				out var blue, out var scale);
			for (var i = 0; i < components.Length; i++)
				destination[i] = new WaveformSample(components[i] == RgbChannels.Red ? red :
					components[i] == RgbChannels.Green ? green : blue, scale, i, 1);
			return components.Length;
		}
		var count = source.ReadSamples(frame, x, y, destination);
		if (source.UsesWeightedColor)
		{
			// For weighted-color sources the last sample written moves to lane 0, and only that
			// sample is returned.
			var sample = destination[count - 1];
			destination[0] = new WaveformSample(sample.Level, sample.Scale, 0, 1);
			return 1;
		}
		return count;
	}
}

/// <summary>
/// Holds the current channel-inspection options and maps them to the waveform mode to draw.
/// </summary>
internal sealed class ChannelInspection
{
	internal VideoChannelView? Channel { get; private set; }
	internal bool Monochrome { get; private set; }
	internal bool Luminance { get; private set; }
	internal int Range { get; private set; }
	internal RgbChannels Channels { get; private set; }

	internal static bool Supports(IWaveformMode[] modes, VideoChannelView channel) =>
		modes.Any(mode => mode.Id == ModeId(channel));

	private static string ModeId(VideoChannelView channel) => channel switch
	{
		VideoChannelView.Luma => "luma",
		VideoChannelView.Hue => "hue",
		VideoChannelView.Saturation => "saturation",
		VideoChannelView.Rgb or VideoChannelView.Red or
			VideoChannelView.Green or VideoChannelView.Blue => "rgb",
		_ => ""
	};

	internal bool Set(VideoChannelView? channel, bool monochrome, int range,
		RgbChannels channels, bool luminance = false)
	{
		// Keeps the luminance flag only for the Luma channel, so it cannot register a change for
		// other channels.
		luminance &= channel == VideoChannelView.Luma;
		if (Luminance == luminance && Channel == channel &&
			Monochrome == monochrome && Range == range && Channels == channels)
			return false;
		Luminance = luminance;
		Channel = channel;
		Monochrome = monochrome;
		Range = range;
		Channels = channels;
		return true;
	}

	internal int ToneRange(IWaveformMode normal, IWaveformMode[] modes)
	{
		// Looks the mode up by id, falling back to normal when no channel is set or no id matches.
		var active = !Channel.HasValue ? normal :
			modes.FirstOrDefault(mode => mode.Id == (Luminance ? "luminance" : ModeId(
				Channel.Value))) ?? normal;
		// Hue, saturation, hue-width and hsv modes get range 0; all other modes get the stored
		// Range.
		return active.Id == "hsv" || active is HueWaveformMode or SaturationWaveformMode or
			HueWidthWaveformMode ? 0 : Range;
	}

	internal IWaveformMode Resolve(IWaveformMode normal, IWaveformMode[] modes)
	{
		var active = !Channel.HasValue ? normal :
			modes.FirstOrDefault(mode => mode.Id == (Luminance ? "luminance" : ModeId(
				Channel.Value))) ?? normal;
		// Returns the active mode unchanged unless monochrome, an explicit channel set, or a Red,
		// Green or Blue view needs the wrapper.
		return !Monochrome && Channels == RgbChannels.None && Channel is not (
			VideoChannelView.Red or VideoChannelView.Green or
			VideoChannelView.Blue) ? active :
			new ChannelInspectionMode(active, Channel, Monochrome, Channels);
	}
}
