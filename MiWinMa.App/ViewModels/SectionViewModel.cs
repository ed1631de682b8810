namespace MiWinMa.App.ViewModels;

/// <summary>
/// Base of every page view model: the page's title and description. The pages keep their own
/// IsBusy, StatusText and HasLoaded.
/// </summary>
public abstract class SectionViewModel : ObservableObject
{
    protected SectionViewModel(string title, string description)
    {
        Title = title;
        Description = description;
    }

    public string Title { get; }

    public string Description { get; }
}
