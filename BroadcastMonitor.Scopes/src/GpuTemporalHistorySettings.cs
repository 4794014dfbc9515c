namespace BroadcastMonitor.Scopes;

/// <summary>
/// Describes the GPU temporal-history state for the compute shader.
/// </summary>
internal sealed record GpuTemporalHistorySettings
{
	/// <summary>Initializes a new instance of the <see cref="GpuTemporalHistorySettings"/> record.</summary>
	public GpuTemporalHistorySettings(WaveformWaterfallHistory.Slice[] Slices, IWaveformMode Mode, bool Histogram, bool Tiled, double Time, double HalfDepth, double Yaw, double Pitch, double Zoom, byte[] Background = null, int Contrast = 0)
	{
		// The arrays Slices and Background are stored as passed, not copied. Record equality
		// compares them by reference, so two settings with equal contents in different arrays are
		// unequal, and a with-expression copy shares the same arrays.
		this.Slices = Slices;
		this.Mode = Mode;
		this.Histogram = Histogram;
		this.Tiled = Tiled;
		this.Time = Time;
		this.HalfDepth = HalfDepth;
		this.Yaw = Yaw;
		this.Pitch = Pitch;
		this.Zoom = Zoom;
		// Background may be null when no colour is given. Anything reading it has to handle null
		// before indexing.
		this.Background = Background;
		this.Contrast = Contrast;
	}

	/// <summary>Gets the slices.</summary>
	public WaveformWaterfallHistory.Slice[] Slices { get; init; }
	/// <summary>Gets the waveform mode.</summary>
	public IWaveformMode Mode { get; init; }
	/// <summary>Gets a value indicating whether bars are rendered as histogram columns.</summary>
	public bool Histogram { get; init; }
    /// <summary>Gets a value indicating whether bars are tiled.</summary>
    public bool Tiled { get; init; }
    /// <summary>Gets the time.</summary>
    public double Time { get; init; }
    /// <summary>Gets the half depth.</summary>
    public double HalfDepth { get; init; }
    /// <summary>Gets the yaw.</summary>
    public double Yaw { get; init; }
    /// <summary>Gets the pitch.</summary>
    public double Pitch { get; init; }
    /// <summary>Gets the zoom.</summary>
    public double Zoom { get; init; }
    /// <summary>Gets the background.</summary>
    public byte[] Background { get; init; }
    /// <summary>Gets the bar contrast.</summary>
    public int Contrast { get; init; }

	/// <summary>Deconstructs the settings into their components.</summary>
	public void Deconstruct(out WaveformWaterfallHistory.Slice[] Slices, out IWaveformMode Mode, out bool Histogram, out bool Tiled, out double Time, out double HalfDepth, out double Yaw, out double Pitch, out double Zoom, out byte[] Background, out int Contrast)
	{
		// The out parameters follow the constructor's parameter order, so a positional
		// deconstruction lines up with construction. Adding a field means extending both
		// signatures in the same position.
		Slices = this.Slices;
		Mode = this.Mode;
		Histogram = this.Histogram;
		Tiled = this.Tiled;
		Time = this.Time;
		HalfDepth = this.HalfDepth;
		Yaw = this.Yaw;
		Pitch = this.Pitch;
		Zoom = this.Zoom;
		// Background comes out as the same array reference, possibly null.
		Background = this.Background;
		Contrast = this.Contrast;
	}
}
