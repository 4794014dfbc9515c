/*
 * Narrow capability interfaces that a scope or its helpers can implement alongside its main
 * contract, each adding one feature such as audio playback, picture inspection, references,
 * comparison sources, region inspection or white balance. Because each is small, a type opts into
 * a feature by implementing just that interface. Several expose events that notify the host of
 * changes, such as a new preferred height or a request to resume live input. The inference,
 * face-model and comparison-subject interfaces extend IDisposable, so whoever creates them must
 * dispose them.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal interface IAnnouncementAudioOutput
{
	Task PlayAsync(byte[] wave, string outputId, Action started, CancellationToken token);
}

internal interface IAudioPlaybackScope
{
	/// <summary>
	/// An interface constant is reachable as IAudioPlaybackScope.SettingKey, so every implementer
	/// stores AudioOutputDevice under the same setting name.
	/// </summary>
	public const string SettingKey = "audioOutputDevice";
	string AudioOutputDevice { get; set; }
}

public interface IAutoHeightScope
{
	event Action PreferredHeightChanged;
	/// <summary>
	/// The preferred height depends on the width passed in, so the host asks again after
	/// PreferredHeightChanged or a width change.
	/// </summary>
	double GetPreferredHeight(double availableWidth);
}

internal interface IAutoSelectInference : IDisposable
{
	PictureExposedSkin.Regions Run(Memory<float> input, (int, int, int, int) projection, bool margin, CancellationToken token);
}

public interface IColorInspectorScope
{
	void SetColorTargets(ColorInspectorTargets targets);
}

public interface IColorizedWaveformMode
{
	bool ApplyLumaBrightness { get; set; }
}

public interface IComparisonScope
{
	void SetSecondSource(SharedFrameSource source);
	void SetSourceInspection(int source);
	void SetSourceControls(FrameworkElement first, FrameworkElement second);
	void SetScopeControls(FrameworkElement controls);
	event Action<Brush, Brush> InputColorsChanged;
}

internal interface IComparisonSubjectProvider : IDisposable
{
	ComparisonSubject[] Observe(VideoFrame frame, bool primary, double now);
	string Status { get; }
}

internal interface IFaceModelSession : IDisposable
{
	float[][] Run(OpenCvSharp.Mat blob);
}

public interface IFfmpegSetupScope
{
	event Action FfmpegSetupRequested;
	Task RefreshFfmpegAsync();
}

public interface IOptionalVideoSourceScope
{
	bool RequiresVideoSource { get; }
	event Action SourceRequirementChanged;
}

public interface IPictureInspection
{
	/// <summary>
	/// The channels parameter defaults to RgbChannels.None (0), so callers that only change the
	/// view or tone may omit it.
	/// </summary>
	void SetPictureInspection(VideoChannelView? channel, bool monochrome, bool invert, int tone, RgbChannels channels = RgbChannels.None);
	void SetPictureGridZoom(int section, bool upperThird = false, int sections = 0);
	bool FaceZoomAvailable { get; }
	void SetPictureFaceZoom(bool enabled, int faceNumber = 0, bool immediate = false);
}

public interface IPictureTools
{
	void CyclePictureTool();
	void SetTemporaryPicturePan(bool enabled);
}

/// <summary>
/// Adds cancellation to the inherited button and action pair, and reports the outcome as a bool.
/// </summary>
public interface IPictureWhiteBalanceTarget : IScopeWhiteBalanceRequest
{
	bool CancelWhiteBalancePick();
}

public interface IPlaybackScope
{
	void SetPlayback(IVideoPlayback playback);
}

public interface IScopeComplianceHighlight
{
	void SetFlagValuesOutOfCompliance(bool enabled);
}

internal interface IScopeControls
{
	IEnumerable<ScopeControl> GetControls();
}

public interface IScopePaneOverlay
{
	FrameworkElement PaneOverlay { get; }
}

public interface IScopeReferences
{
	FrameworkElement ReferenceOptions { get; }
	IReadOnlyList<ScopeReference> References { get; }
	void ConfigureReferences(ProductEdition edition);
	void SetReferences(IEnumerable<ScopeReference> references);
}

public interface IScopeRegionInspection
{
	bool SupportsScopeRegion(int section);
	void SetScopeRegion(int section, int sections = 0);
}

public interface IScopeResumeRequest
{
	event Action ResumeLiveRequested;
}

internal interface IScopeToolbarActions
{
	IEnumerable<ButtonBase> ToolbarActions { get; }
}

public interface IScopeWhiteBalanceRequest
{
	ButtonBase WhiteBalanceButton { get; }
	/// <summary>
	/// The action takes a WhiteBalanceReference and returns a Task, so the implementer can await
	/// the work it triggers.
	/// </summary>
	void SetWhiteBalanceAction(Func<WhiteBalanceReference, Task> action);
}

internal interface IShotCheck
{
	string Name { get; }
	string Guide { get; }
	ShotResult Evaluate(ShotContext context);
}
