namespace MiWinMa.Repair;

/// <summary>One image entry in a Windows repair image.</summary>
/// <param name="Index">Image index.</param>
/// <param name="Name">Image name.</param>
/// <param name="Description">Image description.</param>
/// <param name="Edition">Image edition.</param>
/// <param name="Architecture">Processor architecture, for example x64 or arm64.</param>
/// <param name="Version">Image version number.</param>
/// <param name="Language">Default language.</param>
/// <param name="IsCompatible">Whether it can repair the current system.</param>
/// <param name="CompatibilityText">Description of the compatibility.</param>
public sealed record WindowsRepairSourceImageInfo(
	int Index,
	string Name,
	string Description,
	string Edition,
	string Architecture,
	string Version,
	string Language,
	bool IsCompatible,
	string CompatibilityText);

/// <summary>Analysis result of a Windows repair image.</summary>
/// <param name="SourcePath">Repair source path as given.</param>
/// <param name="SourceType">Repair source type, for example wim, esd or folder.</param>
/// <param name="ImageFileName">Image file name actually read; may be empty for a folder source.</param>
/// <param name="Images">Images read.</param>
/// <param name="RecommendedIndex">Image index the repair should use; <see langword="null"/> when missing.</param>
/// <param name="Summary">Summary of the repair source.</param>
public sealed record WindowsRepairSourceReport(
	string SourcePath,
	string SourceType,
	string ImageFileName,
	IReadOnlyList<WindowsRepairSourceImageInfo> Images,
	int? RecommendedIndex,
	string Summary)
{
	/// <summary>
	/// Gets the image the repair uses.
	/// </summary>
	public WindowsRepairSourceImageInfo? RecommendedImage
	{
		get
		{
			// A missing recommendation yields no image rather than falling back to the first
			// entry.
			if (RecommendedIndex is not { } index)
			{
				return null;
			}

			// Matches on each image's own Index, not its position in the list; an index absent
			// from Images gives null, and with duplicate indexes the first listed wins.
			return Images.FirstOrDefault(image => image.Index == index);
		}
	}
}
