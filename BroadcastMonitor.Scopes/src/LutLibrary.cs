/*
 * Exposes one process-wide LUT library backed by a single LutLibraryStore. The store is given a
 * Luts.json file under the user's local application data, plus a user Luts folder and an
 * application Luts folder.
 */
using BroadcastMonitor.Core;
using System.IO;

namespace BroadcastMonitor.Scopes;

public static class LutLibrary
{
	static readonly string userDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor");
	static readonly LutLibraryStore store = new(
		Path.Combine(userDirectory, "Luts.json"),
		new[]
		{
			Path.Combine(userDirectory, "Luts"),
			Path.Combine(AppContext.BaseDirectory, "Luts"),
		});
	public static IReadOnlyList<CubeLut> Loaded => store.Loaded;
	public static CubeLut Add(CubeLut lut) => store.Add(lut);
	/// <summary>
	/// The named overloads rename the LUT through WithName before the store adds or saves it.
	/// </summary>
	internal static CubeLut Add(CubeLut lut, string name) => store.Add(lut.WithName(name));
	public static CubeLut Import(string file) => store.Import(file);
	internal static CubeLut Save(CubeLut lut, string name) => store.Save(lut.WithName(name));
	internal static IReadOnlyList<CubeLut> ParseSaved(string json) => LutLibraryStore.ParseSaved(json);
}
