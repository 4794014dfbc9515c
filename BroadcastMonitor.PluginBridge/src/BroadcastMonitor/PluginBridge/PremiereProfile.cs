/*
 * Maps numeric plug-in pixel profile ids to transport video formats. Each profile pairs an id with
 * a packed layout, alpha mode and primaries code, and Format builds a packed VideoFormat from the
 * layout, then overrides its colour tags from those fields. Get looks profiles up by id in the
 * fixed table All.
 */
using Zenvarex.Transport;

namespace BroadcastMonitor.PluginBridge;

internal sealed record PremiereProfile(int Id, string SdkFormat, uint Layout,
	AlphaMode Alpha = default, int Primaries = 1)
{
	/// <summary>
	/// Primaries 5 and 6 select the two rec601 primaries and a rec601 matrix, 0 marks primaries and
	/// transfer unknown, and any other code means rec709. RGB layouts get an identity matrix and
	/// full range, all others limited. Example: profile 4 (layout 2, Primaries 6) gives rec601_525
	/// primaries with rec709 transfer.
	/// </summary>
	internal VideoFormat Format(int width, int height, int numerator = 60, int denominator = 1)
		=> VideoFormat.Packed(Layout, width, height, numerator, denominator) with
		{
			Alpha = Alpha,
			Primaries = Primaries switch
			{
				0 => "unknown",
				5 => "rec601_625",
				6 => "rec601_525",
				_ => "rec709",
			},
			Transfer = Primaries == 0
				? "unknown"
				: "rec709",
			Matrix = VideoFormats.Get(Layout).ColorModel == VideoColorModel.Rgb
				? "identity"
				: Primaries == 5 || Primaries == 6
					? "rec601"
					: "rec709",
			Range = VideoFormats.Get(Layout).ColorModel == VideoColorModel.Rgb
				? "full"
				: "limited",
		};
}

internal static class PremiereProfiles
{
	/// <summary>
	/// Unknown ids throw InvalidDataException instead of returning null.
	/// </summary>
	internal static PremiereProfile Get(int id)
		=> All.FirstOrDefault(profile => profile.Id == id) ??
			throw new InvalidDataException("Unsupported plug-in pixel profile.");

	/// <summary>
	/// Several ids share a layout and differ only in alpha or primaries, so the id, not the layout,
	/// picks the profile. Every id here is unique.
	/// </summary>
	internal static IReadOnlyList<PremiereProfile> All { get; } = Array.AsReadOnly(
	[
		new PremiereProfile(1, "", 1u, Primaries: 0),
		new PremiereProfile(2, "UYVY_422_8u_709", 2u),
		new PremiereProfile(3, "V210_422_10u_709", 3u),
		new PremiereProfile(4, "UYVY_422_8u_601", 2u,
			Primaries: 6),
		new PremiereProfile(5, "V210_422_10u_601", 3u,
			Primaries: 6),
		new PremiereProfile(6, "UYVY_422_8u_601", 2u,
			Primaries: 5),
		new PremiereProfile(7, "V210_422_10u_601", 3u,
			Primaries: 5),
		new PremiereProfile(8, "BGRX_4444_8u", 1u),
		new PremiereProfile(9, "BGRX_4444_32f", 5u),
		new PremiereProfile(10, "", 4u),
		new PremiereProfile(11, "BGRA_4444_8u", 1u, AlphaMode.Straight),
		new PremiereProfile(12, "BGRP_4444_8u", 1u, AlphaMode.Premultiplied),
		new PremiereProfile(13, "ARGB_4444_8u", 6u, AlphaMode.Straight),
		new PremiereProfile(14, "PRGB_4444_8u", 6u, AlphaMode.Premultiplied),
		new PremiereProfile(15, "BGRA_4444_16u", 8u, AlphaMode.Straight),
		new PremiereProfile(16, "BGRP_4444_16u", 8u, AlphaMode.Premultiplied),
		new PremiereProfile(17, "ARGB_4444_16u", 9u, AlphaMode.Straight),
		new PremiereProfile(18, "PRGB_4444_16u", 9u, AlphaMode.Premultiplied),
		new PremiereProfile(19, "BGRA_4444_32f", 5u, AlphaMode.Straight),
		new PremiereProfile(20, "BGRP_4444_32f", 5u, AlphaMode.Premultiplied),
		new PremiereProfile(21, "ARGB_4444_32f", 10u, AlphaMode.Straight),
		new PremiereProfile(22, "PRGB_4444_32f", 10u, AlphaMode.Premultiplied),
		new PremiereProfile(23, "BGRX_4444_16u", 8u),
		new PremiereProfile(24, "XRGB_4444_8u", 6u),
		new PremiereProfile(25, "XRGB_4444_16u", 9u),
		new PremiereProfile(26, "XRGB_4444_32f", 10u),
	]);
}
