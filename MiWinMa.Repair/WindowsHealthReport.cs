namespace MiWinMa.Repair;

/// <summary>
/// 表示 Windows 组件存储健康检查汇总结果。
/// </summary>
/// <param name="State">综合状态。</param>
/// <param name="StateText">状态说明。</param>
/// <param name="Summary">汇总说明。</param>
/// <param name="CheckHealthOutput">CheckHealth 输出。</param>
/// <param name="AnalyzeComponentStoreOutput">AnalyzeComponentStore 输出。</param>
/// <param name="CheckHealthExitCode">CheckHealth 退出码。</param>
/// <param name="AnalyzeExitCode">AnalyzeComponentStore 退出码。</param>
public sealed record WindowsHealthReport(
	WindowsComponentHealthState State,
	string StateText,
	string Summary,
	string CheckHealthOutput,
	string AnalyzeComponentStoreOutput,
	int CheckHealthExitCode,
	int AnalyzeExitCode)
{
	/// <summary>
	/// 获取检查命令是否已正常完成。
	/// </summary>
	public bool CommandsSucceeded
	{
		// Only the two exit codes count, and both must be zero; State is not consulted, so this
		// can be true while State is Repairable or Unknown.
		get { return CheckHealthExitCode == 0 && AnalyzeExitCode == 0; }
	}
}
