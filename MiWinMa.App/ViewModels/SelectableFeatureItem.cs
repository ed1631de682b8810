/*
 * Wraps an optional-feature model for a selectable list, passing its text fields through and
 * notifying the owner through a supplied callback when the selection flag changes.
 */
using MiWinMa.Core.Security;
using MiWinMa.Optimize;

namespace MiWinMa.App.ViewModels;

public sealed class SelectableFeatureItem : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    public SelectableFeatureItem(OptionalFeatureItem model, Action selectionChanged)
    {
        Model = model;
        _selectionChanged = selectionChanged;
    }

    public OptionalFeatureItem Model { get; }

    public string DisplayName => Model.DisplayName;

    public string FeatureName => Model.FeatureName;

    public string Category => Model.Category;

    public string Note => Model.Note;

    /// <summary>
    /// Every item reports the same text, "Orange", whatever its model holds.
    /// </summary>
    public string RiskText => nameof(RiskLevel.Orange);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback runs only when SetProperty reports a change, so setting the same value
            // again does not notify the owner.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }
}
