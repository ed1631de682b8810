namespace MiWinMa.Repair;

/// <summary>
/// Summary result of the Windows component store health check.
/// </summary>
/// <param name="State">Overall state.</param>
/// <param name="StateText">Description of the state.</param>
/// <param name="Summary">Summary text.</param>
/// <param name="CheckHealthOutput">CheckHealth output.</param>
/// <param name="AnalyzeComponentStoreOutput">AnalyzeComponentStore output.</param>
/// <param name="CheckHealthExitCode">CheckHealth exit code.</param>
/// <param name="AnalyzeExitCode">AnalyzeComponentStore exit code.</param>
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
	/// Gets whether the check commands completed normally.
	/// </summary>
	public bool CommandsSucceeded
	{
		// Only the two exit codes count, and both must be zero; State is not consulted, so this
		// can be true while State is Repairable or Unknown.
		get { return CheckHealthExitCode == 0 && AnalyzeExitCode == 0; }
	}
}
