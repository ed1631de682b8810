/*
 * One optional feature entry: name, display name, category, risk level and a note.
 */
using MiWinMa.Core.Security;

namespace MiWinMa.Optimize;

public sealed record OptionalFeatureItem(
    string FeatureName,
    string DisplayName,
    string Category,
    RiskLevel Risk,
    string Note);
