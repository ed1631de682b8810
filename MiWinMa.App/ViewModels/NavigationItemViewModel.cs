namespace MiWinMa.App.ViewModels;

/// <summary>
/// One entry of the navigation list: its title and the page view model it shows.
/// </summary>
public sealed class NavigationItemViewModel : ObservableObject
{
    private bool _isSelected;

    public NavigationItemViewModel(string title, object page)
    {
        Title = title;
        Page = page;
    }

    public string Title { get; }

    public object Page { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
