/*
 * Wraps offline and Microsoft software update items as selectable list rows. Display properties
 * read straight through to the wrapped item, while selection is held in the row and only accepted
 * for items that have a local package.
 */
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using MiWinMa.Update;

namespace MiWinMa.App.ViewModels;

public sealed class OfflineUpdateRowViewModel : ObservableObject
{
  /// <summary>
  /// Starts false, so a new row is unselected.
  /// </summary>
  private bool _isSelected;

  public OfflineUpdateRowViewModel(OfflineUpdateItem item)
  {
    Item = item;
  }

  public OfflineUpdateItem Item { get; }
  /// <summary>
  /// Each forwarded property reads the item on every access and raises no change notification of
  /// its own.
  /// </summary>
  public string Title => Item.Title;
  public string KbText => Item.KbText;
  public string Severity => Item.Severity;
  public string SizeText => Item.SizeText;
  public bool HasLocalPackage => Item.HasLocalPackage;
  public string PackageStatusText => Item.PackageStatusText;
  public IReadOnlyList<string> LocalPackagePaths => Item.LocalPackagePaths;

  public bool IsSelected
  {
    get => _isSelected;
    // Writes are ignored when there is no local package. SetProperty notifies only when the value
    // actually changes.
    set
    {
      if (HasLocalPackage)
        SetProperty(ref _isSelected, value);
    }
  }
}

public sealed class MicrosoftSoftwareUpdateRowViewModel : ObservableObject
{
  private bool _isSelected;

  public MicrosoftSoftwareUpdateRowViewModel(MicrosoftSoftwareUpdateItem item)
  {
    Item = item;
  }

  public MicrosoftSoftwareUpdateItem Item { get; }
  public string Title => Item.Title;
  public string KbText => Item.KbText;
  public string Severity => Item.Severity;
  public string SizeText => Item.SizeText;
  public bool HasLocalPackage => Item.HasLocalPackage;
  public bool NeedsInteractiveInstaller => Item.NeedsInteractiveInstaller;
  public string PackageStatusText => Item.PackageStatusText;
  public string PackageTypeText => Item.PackageTypeText;
  public IReadOnlyList<string> LocalPackagePaths => Item.LocalPackagePaths;

  public bool IsSelected
  {
    get => _isSelected;
    // Same gate as the offline row: rows without a local package stay unselected.
    set
    {
      if (HasLocalPackage)
        SetProperty(ref _isSelected, value);
    }
  }
}
