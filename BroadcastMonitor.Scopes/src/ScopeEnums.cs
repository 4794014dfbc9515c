/*
 * Enumerations that select scope modes, layouts, processing kernels, channels and status values.
 * Most use implicit numbering from zero in declaration order, so each enum's first member is its
 * default value. A few fix explicit values: ChromaticityGamut reserves -1 for Source, and the two
 * [Flags] enums define named unions of their bits.
 */
namespace BroadcastMonitor.Scopes;

public enum AudioMeterBallistics { Digital, DinReturn, BbcReturn }

public enum AudioQualityRole { Unspecified, PrimaryCenter, Secondary }

internal enum AudioSpectrumSignal { Sum, Left, Right, Mid, Side, Stereo, MidSide, AllChannels }

internal enum BgraLumaKernel { Reference, Scalar, SimdDivide, SimdShift, SimdDirect, SimdMadd }

internal enum CalibrationWorkload { WhisperSmall, Faces }

internal enum ChromaticityGamut
{
	/// <summary>
	/// Source is -1 so the named gamuts keep values 0 through 5. As a result
	/// default(ChromaticityGamut) is Rec601, not Source.
	/// </summary>
	Source = -1,
	Rec601 = 0,
	Rec709 = 1,
	DciP3 = 2,
	DisplayP3 = 3,
	AdobeRgb = 4,
	Rec2020 = 5,
}

public enum ClockMode { Local, Utc, Timecode, Playback }

/// <summary>
/// Values are implicit, so inserting a member renumbers every member after it. With the current
/// order, Source1 is 11, Source2 is 12 and SideBySide is 13.
/// </summary>
internal enum ComparisonDisplay
{
	Mix,
	GreenMagenta,
	BlueYellow,
	RedCyan,
	Difference,
	Split,
	AmberBlue,
	RoseTeal,
	GreenMagentaChannels,
	BlueYellowChannels,
	RedCyanChannels,
	Source1,
	Source2,
	SideBySide,
}

internal enum EvaluatorConsumer { Other, Faces, Shot }

internal enum EvaluatorEvent
{
	Requests,
	BusySkips,
	Starts,
	ProcessedFrames,
	PublishedUpdates,
	FullEvaluations,
	TemporalUpdates,
	Failures,
}

internal enum FaceAdjustment { Waiting, Okay, Increase, Decrease, Check }

[Flags]
internal enum FaceSkinRegion
{
	None = 0,
	Forehead = 1,
	LeftCheek = 2,
	RightCheek = 4,
	Cheeks = 6,
	All = 7,
}

internal enum GpuBeamGeometry { Triangles, Strip, Geometry, Prepared, DiscardZero }

internal enum GpuWaveformRaster
{
	Reference,
	Tiles32,
	Tiles64,
	Tiles128,
	MonoMrt,
	PairMrt,
	Pad32,
	Pad64,
	Pad128,
	MonoMask,
}

internal enum HardwareModelKind
{
	YuNet,
	Landmarks,
	SFace,
	MediaPipe,
	Sapiens2,
	MobileSam,
	WhisperSmall,
	WhisperBase,
	WhisperTurbo,
	RtmPoseSmall,
	ShotPersonDetector,
}

public enum ParadeLayout { Tiled, Overlay, Vertical }

/// <summary>
/// Byte-backed, so each value from 0 (Background) through 5 (Accessories) fits in one byte, leaving
/// room up to 255.
/// </summary>
internal enum PicturePersonRegion : byte
{
	Background,
	Hair,
	BodySkin,
	FaceSkin,
	Clothing,
	Accessories,
}

internal enum PictureSkinDisplay { Zebras, ColorIsolation, TransparentIsolation }

internal enum PictureSkinGuideMode { WholePicture, FaceGuided, ExposedSkin }

internal enum PictureTool { None, Pan, PixelInspector, AreaOfInterest, ObjectSelection }

/// <summary>
/// Auto is 0 and therefore the default. Every other kernel takes its number from declaration order,
/// so appending new kernels keeps existing numbers, while inserting shifts all later ones.
/// </summary>
internal enum PlanarVectorKernel
{
	Auto,
	Reference,
	Words,
	ShiftOr,
	Packed64,
	Unsigned32,
	Avx2,
	Fixed,
	FixedTight,
	FixedLookup,
	FixedRow,
	HsvQuarter,
	HsvCached,
	HsvQuarterCached,
	HsvReciprocal,
	HsvWide,
	HsvPolynomial,
	HsvSimd,
	HsvSimdFma,
	HsvSimdFast,
	HsvSimdEstrin,
	HsvSimdUnrolled,
	HsvSimdUnchecked,
	HsvSimdDirect,
	HsvSimdDirectUnchecked,
	HsvSimdDirectInline,
	HsvSimdShared,
	HsvSimdRefine2,
	HsvSimdRefine3,
	HsvSimdWeights,
	HsvSimdRuns,
	HsvSimdRunsWeights,
	HsvSimdChebyshev,
	HsvSimdAdaptive,
	HsvFusedDivide,
	HsvFusedLookup,
	HsvFusedPairs,
	HsvFusedPacked,
	HsvFusedNarrow,
	HsvFusedPackedNarrow,
	HsvDynamic1,
	HsvDynamic4,
	HsvDynamic16,
	HsvDynamicFused,
	HsvDynamicPairs,
	HsvDynamicLookup,
	HsvDynamicNarrow,
	HsvDynamicSquare,
	HsvDynamicSquareLookup,
	HsvDynamicSquareLegacy,
	HsvAdaptiveSquare,
	HsvDynamicSquareParallel,
	HsvDynamic8,
	HsvDynamic8Square,
	HsvFusedTight,
	HsvDynamicTightSquare,
	HsvAdaptiveSquareParallel,
	HsvSimdPrepared,
	HsvSimdTight,
	HsvFusedReverse,
	HsvFusedEstrin,
	HsvFusedValue,
	HsvFusedRuns,
	HsvDynamicTee,
	HsvDynamicInline,
	HsvDynamicAppend,
	HsvSimdMultiply,
	HsvSimdFullMax,
	HsvSimdInterval,
	HsvSimdRatio,
	HsvSimdDirectIndex,
	HsvSimdCanonical,
	HsvSimdMix,
	HsvSimdConstant,
	HsvSimdHorner,
	HsvSimdBlocks,
	HsvSimdLegacyFallback,
	HsvSimdFallback,
	Scalar64,
	Load64,
	Prefetch64,
	Prefetch128,
	HsvExactFast,
	HsvRelative,
}

internal enum PlotChannel
{
	Y,
	Luma,
	R,
	G,
	B,
	Cr,
	Cb,
	H,
	S,
	Minimum,
	Maximum,
	Midrange,
	Chroma,
	HslSaturation,
	ChromaMagnitude,
	LinearR,
	LinearG,
	LinearB,
}

[Flags]
public enum RgbChannels
{
	None = 0,
	Red = 1,
	Green = 2,
	Blue = 4,
	All = 7,
}

public enum ScopeAlphaMode { Opaque, Premultiplied }

public enum ScopeTraceColor
{
	White,
	Red,
	Green,
	Blue,
	PureRed,
	PureGreen,
	PureBlue,
	PureWhite,
}

public enum ShotStyle { General, Interview, Presenter, Wide, Creative }

public enum SignalComplianceStatus { Waiting, Pass, Fail, Unknown, NotApplicable }

internal enum TemporalScopeKind { Waveform, Picture, Histogram }

internal enum ToneSignal { Sine, Square, Triangle, Sawtooth, WhiteNoise, PinkNoise, BrownNoise }

internal enum ToneSweepCurve { Logarithmic, Linear, Cosine }

internal enum ToneSweepRepeat { Once, Loop, PingPong }

internal enum VectorCpuArithmetic { Scalar, Integer128, Floating, Float32, Float64 }

internal enum VectorscopeLayout { Circular, Rectangular, Semicircular, Sector }

/// <summary>
/// Rgb is 0 and so the default. The sixteen members run through Luminance at 15, in declaration
/// order.
/// </summary>
public enum VideoChannelView
{
	Rgb,
	Red,
	Green,
	Blue,
	Alpha,
	Luma,
	Hue,
	Saturation,
	Cb,
	Cr,
	FalseColor,
	HueSaturation,
	FalseColorB,
	FalseColorC,
	LumaTarget,
	Luminance,
}

internal enum VideoInspectionDisplay { Hdr, Violations, Line }

internal enum WaveformBackground { Black, RgbVideo, RgbVideoDimmed, LumaVideo, LumaVideoDimmed }

internal enum WaveformRange { Auto, Limited, Full, Unknown }

public enum WaveformRepresentation { Linear, Logarithmic }

internal enum WaveformRuler { Off, Codes, Ire }

internal enum YuvWaveformKernel { Legacy, Scalar, Simd }
