/*
 * Each generated test pattern is offered as a discoverable input of the "test" provider. All of
 * them share one format list and carry audio. Creating an input yields a TestPatternInputSource,
 * and the static helpers render one still frame of a pattern for previews.
 */
namespace BroadcastMonitor.Core;

public sealed class TestPatternInputProvider : IVideoInputProvider
{
	/// <summary>
	/// Built once, so DiscoverAsync hands back this same read-only list on every call.
	/// </summary>
	static readonly IReadOnlyList<VideoInputDescriptor> Descriptors =
		Array.AsReadOnly(GeneratedTestPatterns.Choices.Select(choice => new VideoInputDescriptor("test", choice.Id, choice.DisplayName, TestPatternInputSource.Formats) { HasAudio = true }).ToArray());
	public string Id => "test";
	public string DisplayName => "Generated signals";

	public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
		Task.FromResult(Descriptors);

	public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default) =>
		Task.FromResult<IVideoInputSource>(new TestPatternInputSource(descriptor));

	/// <summary>
	/// The default preview is a 128×72 thumbnail.
	/// </summary>
	public static VideoFrame CreatePreview(string patternId) => CreatePreview(patternId, 128, 72);

	public static VideoFrame CreatePreview(string patternId, int width, int height)
	{
		var pixels = GeneratedTestPatterns.Create(width, height, patternId);
		// Stride, pixel format, colour space, transfer and code range all come from
		// GeneratedHdrPatterns for the same pattern id that produced the pixels.
		var frame = VideoFrame.Rent(
			pixels.Length, width, height, GeneratedHdrPatterns.RowBytes(width, patternId), GeneratedHdrPatterns.PixelFormat(patternId),
			0, TimeSpan.Zero, true, GeneratedHdrPatterns.ColorSpace(patternId), GeneratedHdrPatterns.Transfer(patternId), 1,
			framesPerSecond: 0, codeRange: GeneratedHdrPatterns.CodeRange(patternId));
		pixels.CopyTo(frame.WritablePixels);
		return frame;
	}
}
