/*
 * Code-behind that only loads the updates view's XAML markup.
 */
namespace MiWinMa.App.Views;

public partial class UpdatesView : System.Windows.Controls.UserControl
{
    public UpdatesView()
    {
        InitializeComponent();
    }
}
