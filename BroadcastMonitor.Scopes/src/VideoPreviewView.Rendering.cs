/*
 * Turns each incoming video frame into the preview picture. Render decides between a single
 * picture and a before/after grade comparison, and RenderPicture runs one fixed pipeline:
 * broadcast clipping, channel extraction, detail, channel masking, tone, display-color conversion,
 * zebra overlays, monochrome, invert and transparency compositing. BGRA frames are handled by
 * RenderBgra; other formats are converted to BGRA, except grayscale RGB, which reads native luma
 * in RenderYuv. Separately, a curve-highlight mask is built off the UI thread from the presented
 * frame's pre-LUT picture and shown on a surface stacked above the presenter, and detected faces
 * are kept as normalized rectangles for an overlay. The static helpers build zebra and hue
 * controls and restore their values from a string settings dictionary.
 */
namespace BroadcastMonitor.Scopes;

using BroadcastMonitor.Core;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
	/// <summary>
	/// Leaves the format open (null) whenever broadcast limits, a before or both comparison,
	/// auto-select, any active zebra, or a luma or chroma channel view is in use. Otherwise it asks
	/// for Bgra8, unless the view is RGB in grayscale or monochrome, which RenderYuv can draw from
	/// the frame's own luma.
	/// </summary>
	protected override VideoPixelFormat? RequestedFormat =>
		broadcastLimits || gradeComparison is { Before: true } or { UsesBoth: true } ? null :
		autoSelect.Enabled || zebrasEnabled && (highZebra || lowZebra || bandZebra || hueBand || saturationZebra || gamutZebra || skinZebra) ? null :
		EffectiveChannel is VideoChannelView.Luminance or VideoChannelView.Luma or VideoChannelView.Cb or VideoChannelView.Cr ? null :
		!grayscale && !inspection.Monochrome || EffectiveChannel != VideoChannelView.Rgb ? VideoPixelFormat.Bgra8 : null;

	/// <summary>
	/// gradeComparison is read once, so the whole frame is rendered with one consistent comparison
	/// setting.
	/// </summary>
	protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
	{
		PrepareAutoSelectOverlay(frame);
		var comparison = gradeComparison;
		var comparedFrame = ComparisonInput(frame, comparison);
		// Side-by-side output holds two pictures across, so the ratio doubles, for example 16:9
		// (1.78) becomes 3.56. Volatile.Write makes the new value visible to reads on other
		// threads.
		Volatile.Write(ref displayAspectRatio, frame.DisplayAspectRatio * (comparison.SideBySide && comparedFrame is not null ? 2 : 1));
		// With no second frame, a Before-only comparison draws the pre-LUT frame instead of the
		// graded one.
		if(comparedFrame is null) return RenderPicture(comparison.Before && !comparison.UsesBoth ? frame.BeforeCreativeLut : frame);
		using var beforeSurface = RenderPicture(frame);
		// The compared frame equals the current one when no creative LUT changed it, so one
		// rendering is passed twice rather than drawn again.
		if(comparedFrame == frame) return JoinGradeComparison(beforeSurface, beforeSurface, comparison);
		using var afterSurface = RenderPicture(comparedFrame);
		// Both renderings are disposed by their using declarations once joined.
		return JoinGradeComparison(afterSurface, beforeSurface, comparison);
	}

	/// <summary>
	/// Returns the pre-LUT frame when it differs from the current frame, or when side-by-side is on
	/// and no LUT comparison options exist. In that second case it may be the same frame. Returns
	/// null when the comparison does not use both pictures.
	/// </summary>
	private VideoFrame? ComparisonInput(VideoFrame frame, GradeComparison comparison)
	{
		if(!comparison.UsesBoth) return null;
		return frame.BeforeCreativeLut != frame
			|| comparison.SideBySide && lutComparisonOptions is null
				? frame.BeforeCreativeLut
				: null;
	}

	/// <summary>
	/// Every setting is copied into a local once, so all steps of this frame use the same values.
	/// </summary>
	private ScopeFrame RenderPicture(VideoFrame frame)
	{
		// The clipped copy replaces frame for every later step and is disposed when the method
		// returns.
		using var broadcastFrame = broadcastLimits ? PictureBroadcastLimiter.Clip(frame) : null;
		if(broadcastFrame is not null) frame = broadcastFrame;
		var width = frame.Width;
		var height = frame.Height;
		var settings = inspection;
		var selected = settings.Channel ?? channel;
		// Grayscale is off whenever an RGB channel mask is active. With an explicit inspection
		// channel only Monochrome counts; otherwise either the view's grayscale flag or Monochrome
		// does.
		var grayscale = settings.Channels == RgbChannels.None && (settings.Channel is null ? this.grayscale || settings.Monochrome : settings.Monochrome);
		var tone = settings.Tone;
		var preserveDetailInFalseColor = falseColorPreserveDetail;
		var isolateTransparency = transparent;
		var lowerLuma = lumaTargetLower;
		var upperLuma = lumaTargetUpper;
		var showDetail = detail && selected == VideoChannelView.Rgb;
		var detailStrength = this.detailStrength;
		var detailLimit = detailThreshold;
		var peaking = focusPeaking;
		var color = peakingColor;
		var zebras = zebrasEnabled;
		var hueZebra = zebras && hueBand;
		var saturationZebraEnabled = zebras && saturationZebra;
		var gamutZebraEnabled = zebras && gamutZebra;
		var skinMask = zebras && skinZebra ? skinRanges : null;
		var skinGuideMode = this.skinGuideMode;
		// The skin guide narrows the mask only outside whole-picture mode and outside false color,
		// whose branch never draws overlays.
		if(skinMask is not null && skinGuideMode != PictureSkinGuideMode.WholePicture && !PictureFalseColor.IsFalseColor(selected))
		{
			var guide = PictureSkinGuide.For(frame, skinGuideMode, SkinModel);
			skinMask = WithSkinGuide(skinMask, guide);
		}
		var saturationThreshold = this.saturationThreshold;
		var hueStart = this.hueStart;
		var hueEnd = this.hueEnd;
		var highLuma = zebras && highZebra;
		var lowLuma = zebras && lowZebra;
		var bandLuma = zebras && bandZebra;
		var bandLower = this.bandLower;
		var bandUpper = this.bandUpper;
		var high = highThreshold;
		var low = lowThreshold;
		var overlays = highLuma || lowLuma || bandLuma || hueZebra || saturationZebraEnabled || gamutZebraEnabled || skinMask is not null;
		// Display P3 conversion applies only to the full-color RGB view without a channel mask,
		// and only when the frame needs it.
		var convertsDisplayColor = selected == VideoChannelView.Rgb && !grayscale && settings.Channels == RgbChannels.None && DisplayColor.NeedsDisplayP3Conversion(frame);
		// Zero-copy path: a tightly packed Bgra8 frame (row bytes equal to width times 4, for
		// example 7680 for 1920 wide) that no step would alter is wrapped instead of copied.
		if(!convertsDisplayColor && !isolateTransparency
			&& frame.PixelFormat == VideoPixelFormat.Bgra8 && selected == VideoChannelView.Rgb && settings.Channels == RgbChannels.None
			&& tone == 0 && !settings.Invert && !grayscale && !overlays && !showDetail && frame.RowBytes == width * 4)
			return ScopeFrame.Wrap(width, height, frame.PixelMemory, frame.Acquire(), frame.DisplayAspectRatio, frame.Sequence, frame.Timestamp, frame.HasSignal, frame.ColorSpace, frame.TransferFunction);
		// The output is labelled DisplayP3 when its pixels will be converted to that space.
		var received = ScopeFrame.Rent(width, height, frame.DisplayAspectRatio, frame.Sequence, frame.Timestamp, frame.HasSignal, convertsDisplayColor ? VideoColorSpace.DisplayP3 : frame.ColorSpace, frame.TransferFunction);
		var pixels = received.WritableBuffer;
		try
		{
			// False color returns early and skips detail, masks, tone and zebras; here Monochrome
			// is applied without the view check used further down.
			if(PictureFalseColor.IsFalseColor(selected))
			{
				PictureFalseColor.Render(frame, pixels, preserveDetailInFalseColor, selected, lowerLuma, upperLuma);
				if(settings.Monochrome) PictureToneInspection.Monochrome(pixels);
				if(settings.Invert) PictureToneInspection.Invert(pixels);
				if(isolateTransparency) PictureTransparency.Composite(frame, pixels, false);
				return received;
			}
			// Skin isolation replaces channel rendering. Its P3 conversion covers the whole buffer
			// with straight alpha, and compositing over the transparency pattern makes the result
			// opaque.
			if(skinMask?.IsIsolation == true)
			{
				received.SetAlphaMode(skinMask.AlphaMode);
				skinMask.RenderIsolation(frame, pixels);
				if(convertsDisplayColor)
					DisplayColor.ConvertP3Bgra(pixels.AsSpan(0, width * height * 4), VideoAlphaMode.Straight);
				if(isolateTransparency)
				{
					PictureTransparency.Composite(frame, pixels, true);
					received.SetAlphaMode(ScopeAlphaMode.Opaque);
				}
				return received;
			}
			if(selected == VideoChannelView.Luminance)
				PictureLuminance.Render(frame, pixels);
			else if(frame.PixelFormat == VideoPixelFormat.Bgra8)
				RenderBgra(frame, pixels, width, height, selected, grayscale);
			else
			{
				// Views ordered before Luminance are converted to BGRA first, except grayscale
				// RGB. That case and views after Luminance go to RenderYuv, which converts again
				// unless the view is grayscale RGB.
				if(selected < VideoChannelView.Luminance && (!grayscale || selected != VideoChannelView.Rgb))
				{
					using var converted = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
					RenderBgra(converted, pixels, width, height, selected, grayscale);
				}
				else
					RenderYuv(frame, pixels, width, height, selected, grayscale);
			}
			if(showDetail) PictureDetail.Apply(pixels, width, height, detailStrength, detailLimit, peaking, color);
			if(settings.Channels != RgbChannels.None)
			{
				// Alpha is always kept. In the little-endian BGRA word blue is the lowest byte, so
				// Red plus Green gives 0xffffff00 and zeroes blue.
				var keep = 0xff000000u;
				if(settings.Channels.HasFlag(RgbChannels.Blue)) keep |= 0x000000ff;
				if(settings.Channels.HasFlag(RgbChannels.Green)) keep |= 0x0000ff00;
				if(settings.Channels.HasFlag(RgbChannels.Red)) keep |= 0x00ff0000;
				BgraPixelOperations.ApplyMask(pixels.AsSpan(0, width * height * 4), keep);
			}
			if(tone != 0) PictureToneInspection.Apply(pixels, tone);
			if(convertsDisplayColor)
				Parallel.For(0, height, ScopeParallel.Options, y => DisplayColor.ConvertP3Bgra(pixels.AsSpan(y * width * 4, width * 4), frame.AlphaMode));
			if(overlays)
				PictureOverlays.Render(frame, pixels, highLuma, lowLuma, high, low, bandLuma, bandLower, bandUpper, hueZebra, hueStart, hueEnd, saturationZebraEnabled, saturationThreshold, gamutZebraEnabled, skinMask);
			// For other views Monochrome already took effect through the grayscale flag.
			// Hue-saturation rendering ignores that flag, and channel masks disable it, so both
			// need the pass here.
			if(settings.Monochrome && (selected == VideoChannelView.HueSaturation || settings.Channels != RgbChannels.None)) PictureToneInspection.Monochrome(pixels);
			if(settings.Invert) PictureToneInspection.Invert(pixels);
			if(isolateTransparency) PictureTransparency.Composite(frame, pixels, false);
			return received;
		}
		catch
		{
			// The rented frame belongs to this method until it is returned, so on failure it is
			// released before rethrowing.
			received.Dispose();
			throw;
		}
	}
	internal BitmapSource? CurveHighlightMask => curveHighlightSurface?.Mask;
	internal void SetCurveHighlight(LutCurveKind kind, double? target, LutGlobalGrade global, CubeLut? originalLut = null, LutBuilderGrade? adjustments = null)
	{
		// The target is clamped to 0..1 and rounded to 1/128 steps. For example 0.3 becomes 38/128
		// = 0.296875, so small moves within one step give the same target. A null target clears
		// the highlight.
		var next = target is { } value ? new CurveHighlight(kind, (float)Math.Round(Math.Clamp(value, 0d, 1d) * 128d) / 128f, global, originalLut, adjustments) : null;
		if(curveHighlight == next)
			return;
		// A different kind drops the old mask, so a mask for another curve is never shown.
		if(next?.Kind != curveHighlight?.Kind)
			ResetCurveHighlightMask();
		curveHighlight = next;
		if(next is not null)
			RefreshCurveHighlight();
	}
	internal void UpdateCurveHighlightGrade(LutBuilderGrade grade)
	{
		// Keeps the current kind and target with the new grade. A disabled global grade is
		// replaced by a default LutGlobalGrade.
		if(curveHighlight is { } current)
			SetCurveHighlight(current.Kind, current.Target,
				grade.GlobalEnabled ? grade.Global : new LutGlobalGrade(),
				grade.OriginalLut, grade);
	}
	private void ResetCurveHighlightMask()
	{
		processedHighlight = null;
		curveHighlightSurface?.SetMask(null);
	}

	/// <summary>
	/// Runs at most one build at a time. A request already processed is skipped for the same frame,
	/// or within 42 ms of the last start: a new frame 30 ms later is skipped, one 50 ms later is
	/// rebuilt. A result is dropped if the view was disposed or unloaded, the source changed, or a
	/// newer request arrived.
	/// </summary>
	private async void RefreshCurveHighlight()
	{
		var request = curveHighlight;
		if(disposed || highlightBusy || request is null || !IsLoaded) return;
		// The using spans the await, so the presented frame and its pre-LUT picture stay alive
		// while the background build reads them.
		using var presented = AcquirePresentedFrame();
		var original = presented?.BeforeCreativeLut;
		if(original?.HasSignal != true)
		{
			ResetCurveHighlightMask();
			return;
		}
		var now = Environment.TickCount64;
		if(processedHighlight == request && (original.Identity == highlightIdentity || now - highlightStarted < 42)) return;
		var owner = source;
		processedHighlight = request;
		highlightIdentity = original.Identity;
		highlightStarted = now;
		highlightBusy = true;
		try
		{
			var mask = await Task.Run(() => BuildCurveHighlightMask(original, request));
			if(disposed || !IsLoaded || owner != source || request != curveHighlight || request != processedHighlight) return;
			// The surface is created on first use, put in the presenter's grid column and inserted
			// right after it in Children so it draws above the picture.
			if(curveHighlightSurface is null)
			{
				curveHighlightSurface = new CurveHighlightSurface(this) { IsHitTestVisible = false };
				Grid.SetColumn(curveHighlightSurface, Grid.GetColumn(presenter));
				Children.Insert(Children.IndexOf(presenter) + 1, curveHighlightSurface);
			}
			curveHighlightSurface.SetMask(mask);
		}
		catch(Exception)
		{
		}
		finally
		{
			highlightBusy = false;
			// Catches requests or source changes that arrived while busy and were turned away by
			// the busy check.
			if(request != curveHighlight || owner != source) RefreshCurveHighlight();
		}
	}

	/// <summary>
	/// Writes only the alpha byte (offset 3 of each BGRA pixel): 255 where the sampled pixel
	/// matches the kind and target, zero elsewhere. Freezing lets the bitmap built on a worker
	/// thread be used on the UI thread.
	/// </summary>
	private static BitmapSource BuildCurveHighlightMask(VideoFrame frame, CurveHighlight request)
	{
		var sampler = new LutCurveFrameSampler(frame, request.Global, 480, null, request.OriginalLut, request.Adjustments);
		var width = sampler.Width;
		var height = sampler.Height;
		var pixels = new byte[width * height * 4];
		for(var y = 0; y < height; y++)
		{
			var row = sampler.Row(sampler.SourceY(y));
			var i = y * width * 4 + 3;
			for(var x = 0; x < width; x++, i += 4)
				if(sampler.Read(row, sampler.SourceX(x)).Matches(request.Kind, request.Target))
					pixels[i] = 255;
		}
		var mask = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
		mask.Freeze();
		return mask;
	}

	/// <summary>
	/// Each rectangle is a fraction of the frame size, from 0 to 1.
	/// </summary>
	internal IReadOnlyList<Rect> DetectedFaceAreas { get; private set; } = Array.Empty<Rect>();
	private bool FacesOverlayEnabled => !disposed && IsLoaded && facesToggle?.IsChecked == true;

	private void InitializeFacesOverlay()
	{
		// Express and Free editions get no toggle or overlay, so both fields stay null there, and
		// later code guards them with null checks.
		if(edition is ProductEdition.Express or ProductEdition.Free) return;
		facesToggle = new CheckBox { Content = "Show detected face areas" };
		options.Children.Add(ScopeOptionsLayout.Section("Faces", facesToggle));
		faceOverlay = new FacesSurface(this) { IsHitTestVisible = false };
		Children.Add(faceOverlay);
		// Bumping the generation and resetting identity and failure state starts detection from
		// scratch; it runs at once only when the view is loaded.
		facesToggle.Checked += (_, _) =>
		{
			faceZoomGeneration++;
			faceZoomIdentity = -1;
			faceZoomFailed = false;
			if(IsLoaded)
			{
				faceZoomTimer.Start();
				DetectFaceZoomAsync();
			}
		};
		// Detection keeps running while pictureFaceZoom needs it. The detector is disposed only
		// when no detection is in flight.
		facesToggle.Unchecked += (_, _) =>
		{
			ClearFaceOverlay();
			if(!pictureFaceZoom)
			{
				faceZoomGeneration++;
				faceZoomTimer.Stop();
				if(!faceZoomBusy) DisposeFaceZoomDetector();
			}
		};
		SizeChanged += (_, _) => faceOverlay.InvalidateVisual();
	}

	private void ClearFaceOverlay()
	{
		DetectedFaceAreas = Array.Empty<Rect>();
		faceOverlay?.InvalidateVisual();
	}

	private void UpdateFaceOverlay(FaceDetection[] faces, int width, int height)
	{
		// Pixel bounds are divided by the frame size, for example x = 480 in a 1920-wide frame
		// becomes 0.25. Areas are emptied while the overlay is off.
		DetectedFaceAreas = FacesOverlayEnabled
			? faces.Select(face => new Rect(face.Bounds.X / width, face.Bounds.Y / height, face.Bounds.Width / width, face.Bounds.Height / height)).ToArray()
			: Array.Empty<Rect>();
		faceOverlay?.InvalidateVisual();
	}

	/// <summary>
	/// Plain RGB at source size is copied, row by row when rows are padded. Otherwise each output
	/// row is sampled by nearest neighbour, first by the SIMD routines, which return how many
	/// pixels they wrote, then by the scalar loop for the rest. Output alpha is always 255.
	/// </summary>
	private static void RenderBgra(VideoFrame frame, byte[] output, int width, int height, VideoChannelView selected, bool grayscale)
	{
		if(selected == VideoChannelView.Rgb && !grayscale && width == frame.Width && height == frame.Height)
		{
			if(frame.RowBytes == width * 4) frame.Pixels.CopyTo(output);
			else for(var y = 0; y < height; y++)
					frame.Pixels.Slice(y * frame.RowBytes, width * 4).CopyTo(output.AsSpan(y * width * 4));
			return;
		}
		// The luminance transform is built only for the Luminance-to-Luma range, HueSaturation and
		// grayscale RGB, the views the analysis SIMD path handles.
		var transform = selected is >= VideoChannelView.Luminance and <= VideoChannelView.Luma or VideoChannelView.HueSaturation || selected == VideoChannelView.Rgb && grayscale
			? LuminanceTransform.For(frame)
			: null;
		Parallel.For(0, height, ScopeParallel.Options, y =>
		{
			var input = frame.Pixels;
			var pixels = output.AsSpan();
			// Nearest-neighbour row, for example a 1080-row source drawn at 540 rows reads source
			// row 20 for output row 10.
			var sourceY = y * frame.Height / height;
			var row = width == frame.Width ? PictureChannelSimd.Render(input.Slice(sourceY * frame.RowBytes, width * 4), pixels.Slice(y * width * 4, width * 4), width, selected, grayscale) : 0;
			if(row == 0 && transform is not null && width == frame.Width)
				row = PictureAnalysisSimd.Render(input.Slice(sourceY * frame.RowBytes, frame.RowBytes), pixels.Slice(y * width * 4, width * 4), width, frame, selected, grayscale, transform);
			for(var x = row; x < width; x++)
			{
				var sourceX = x * frame.Width / width;
				var source = sourceY * frame.RowBytes + sourceX * 4;
				var destination = (y * width + x) * 4;
				var blue = input[source];
				var green = input[source + 1];
				var red = input[source + 2];
				var alpha = input[source + 3];
				switch(selected)
				{
					// Both views write the pixel's Rec. 709 luma to all three channels.
					case VideoChannelView.Rgb:
					case VideoChannelView.Luma:
						blue = green = red = (byte)ComponentReader.Rec709Luma(red, green, blue);
						break;
					// Grayscale repeats the chosen channel in all three; otherwise the other two
					// are zeroed.
					case VideoChannelView.Red:
						if(grayscale) blue = green = red;
						else blue = green = 0;
						break;
					case VideoChannelView.Green:
						if(grayscale) blue = red = green;
						else blue = red = 0;
						break;
					case VideoChannelView.Blue:
						if(grayscale) green = red = blue;
						else green = red = 0;
						break;
					case VideoChannelView.Alpha:
						blue = green = red = alpha;
						break;
					case VideoChannelView.Hue:
						ComponentReader.HueSaturation(red, green, blue, 255, out var hue, out var colorSaturation);
						// Hue runs 0..1535 and is scaled to 0..255 with rounding, for example 768
						// gives 196607 / 1535 = 128. Zero saturation is black. Otherwise the hue
						// color is scaled by saturation, so red 255 at saturation 128 becomes 128.
						if(grayscale)
							blue = green = red = (byte)((hue * byte.MaxValue + 1535 / 2) / 1535);
						else if(colorSaturation == 0)
							blue = green = red = 0;
						else
						{
							ComponentReader.HueColor(hue, out var hueRed, out var hueGreen, out var hueBlue);
							red = (byte)(hueRed * colorSaturation / 255);
							green = (byte)(hueGreen * colorSaturation / 255);
							blue = (byte)(hueBlue * colorSaturation / 255);
						}
						break;
					case VideoChannelView.Saturation:
						ComponentReader.HueSaturation(red, green, blue, 255, out _, out var saturation);
						blue = green = red = (byte)saturation;
						break;
					case VideoChannelView.HueSaturation:
						(blue, green, red) = PictureHueSaturation.FromRgb(red, green, blue, 255, frame.ColorSpace);
						break;
					case VideoChannelView.Cb:
						var chromaLuma = ComponentReader.Rec709Luma(red, green, blue);
						// Scales B minus Y by 35318/65536, about 0.539 (the Rec. 709 Cb factor),
						// around 128. A difference of 100 gives about 54, so 182.
						var quantized = Math.Clamp(128 + ComponentReader.DivideRoundSigned((blue - chromaLuma) * 35318L, 65536L), 0, 255);
						if(grayscale)
							blue = green = red = (byte)quantized;
						else
							(blue, green, red) = VectorscopeTraceColor.FromFullRangeChroma(quantized, 128, 255, frame.ColorSpace);
						break;
					case VideoChannelView.Cr:
						var crLuma = ComponentReader.Rec709Luma(red, green, blue);
						// Scales R minus Y by 41615/65536, about 0.635 (the Rec. 709 Cr factor),
						// so a difference of 100 adds about 64 to 128.
						var chromaRed = Math.Clamp(128 + ComponentReader.DivideRoundSigned((red - crLuma) * 41615L, 65536L), 0, 255);
						if(grayscale)
							blue = green = red = (byte)chromaRed;
						else
							(blue, green, red) = VectorscopeTraceColor.FromFullRangeChroma(128, chromaRed, 255, frame.ColorSpace);
						break;
				}
				pixels[destination] = blue;
				pixels[destination + 1] = green;
				pixels[destination + 2] = red;
				pixels[destination + 3] = 255;
			}
		});
	}

	/// <summary>
	/// Only grayscale RGB reads native luma; every other view is converted to BGRA and drawn by
	/// RenderBgra.
	/// </summary>
	private static void RenderYuv(VideoFrame frame, byte[] output, int width, int height, VideoChannelView selected, bool grayscale)
	{
		if (selected != VideoChannelView.Rgb || !grayscale)
		{
			using var converted = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
			RenderBgra(converted, output, width, height, selected, grayscale);
			return;
		}
		// Grayscale RGB shows the source Y′ itself, expanded from video levels to full range.
		bool limited = frame.CodeRange != VideoCodeRange.Full;
		Parallel.For(0, height, ScopeParallel.Options, y =>
		{
			var pixels = output.AsSpan();
			var sourceY = y * frame.Height / height;
			for (var x = 0; x < width; x++)
			{
				ComponentReader.LumaNative(frame, x * frame.Width / width, sourceY, out var luma, out var scale);
				// Video levels scale with the full-range maximum: with a scale of 255, black is 16
				// and white 235; with 1023, 64 and 940. Luma 126 at 8 bits becomes (126 - 16) /
				// 219 * 255, about 128.
				double black = limited ? 16 * (scale + 1) / 256d : 0, white = limited ? 235 * (scale + 1) / 256d : scale;
				var value = (byte)Math.Clamp(Math.Round((luma - black) / (white - black) * 255), 0, 255);
				var destination = (y * width + x) * 4;
				pixels[destination] = pixels[destination + 1] = pixels[destination + 2] = value;
				pixels[destination + 3] = 255;
			}
		});
	}

	private static StackPanel ZebraOptions(CheckBox toggle, Slider? slider = null, TextBlock? readout = null)
	{
		var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
		toggle.Margin = new Thickness(0, 3, 0, 3);
		panel.Children.Add(toggle);
		// A readout is required whenever a slider is given.
		if(slider is not null) panel.Children.Add(ZebraThreshold(slider, readout!));
		return panel;
	}

	private static Grid ZebraThreshold(Slider slider, TextBlock readout)
	{
		SliderDefaultReset.Configure(slider);
		var grid = new Grid { Margin = new Thickness(20, 2, 0, 4) };
		// The slider takes the spare width, and the readout sits at its natural width in column 1.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(readout, 1);
		grid.Children.Add(slider);
		grid.Children.Add(readout);
		return grid;
	}

	private static Slider HueSlider(int value) => new()
	{
		Minimum = 0,
		Maximum = 359,
		Value = value,
		TickFrequency = 1,
		IsSnapToTickEnabled = true,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(5, 0, 5, 0),
		ToolTip = "Source HSV hue in degrees. 0 = red, 60 = yellow, 120 = green, 240 = blue."
	};
	private static int RestoreHueLimit(IReadOnlyDictionary<string, string> settings, string key, int fallback)
	{
		// A missing or unparsable value gives the fallback; a parsed value is clamped, so 400
		// becomes 359.
		return settings.TryGetValue(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
			? Math.Clamp(value, 0, 359)
			: fallback;
	}

	private static Slider ZebraSlider(int value) => new()
	{
		Minimum = -10,
		Maximum = 110,
		Value = value,
		TickFrequency = 1,
		IsSnapToTickEnabled = true,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(5, 0, 5, 0),
		ToolTip = "Luma threshold in IRE (0 = black, 100 = reference white)"
	};

	private static TextBlock ZebraReadout(string text) => new() { Text = text, Width = 85, VerticalAlignment = VerticalAlignment.Center };

	private static void RestoreZebra(IReadOnlyDictionary<string, string> settings, string enabledKey, string thresholdKey, CheckBox toggle, Slider slider)
	{
		// Each value is restored on its own; an unparsable one leaves the control unchanged, and
		// the threshold is clamped to the slider's own range.
		if(settings.TryGetValue(enabledKey, out var enabledText) && bool.TryParse(enabledText, out var enabled)) toggle.IsChecked = enabled;
		if(settings.TryGetValue(thresholdKey, out var thresholdText) && int.TryParse(thresholdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var threshold))
			slider.Value = Math.Clamp(threshold, (int)slider.Minimum, (int)slider.Maximum);
	}

	private static int RestoreBandLimit(IReadOnlyDictionary<string, string> settings, string key, int fallback)
	{
		// Clamped to the same -10..110 range that ZebraSlider offers.
		return settings.TryGetValue(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
			? Math.Clamp(value, -10, 110)
			: fallback;
	}
}
