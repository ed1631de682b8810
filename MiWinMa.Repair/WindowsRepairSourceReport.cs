namespace MiWinMa.Repair;

/// <summary>表示 Windows 修复镜像中的一个映像条目。</summary>
/// <param name="Index">映像索引。</param>
/// <param name="Name">映像名称。</param>
/// <param name="Description">映像说明。</param>
/// <param name="Edition">映像版本。</param>
/// <param name="Architecture">处理器架构，例如 x64 或 arm64。</param>
/// <param name="Version">映像版本号。</param>
/// <param name="Language">默认语言。</param>
/// <param name="IsCompatible">是否可由当前系统修复。</param>
/// <param name="CompatibilityText">兼容性说明。</param>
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

/// <summary>表示 Windows 修复镜像分析结果。</summary>
/// <param name="SourcePath">原始修复源路径。</param>
/// <param name="SourceType">修复源类型，例如 wim、esd 或 folder。</param>
/// <param name="ImageFileName">实际被读取的镜像文件名；文件夹源可能为空。</param>
/// <param name="Images">读取到的映像列表。</param>
/// <param name="RecommendedIndex">修复应采用的映像索引；缺失时为 <see langword="null"/>。</param>
/// <param name="Summary">修复源汇总说明。</param>
public sealed record WindowsRepairSourceReport(
	string SourcePath,
	string SourceType,
	string ImageFileName,
	IReadOnlyList<WindowsRepairSourceImageInfo> Images,
	int? RecommendedIndex,
	string Summary)
{
	/// <summary>
	/// 获取修复采用的映像信息。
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
