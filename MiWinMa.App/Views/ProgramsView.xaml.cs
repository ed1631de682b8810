/*
 * Code-behind for the programs view that only loads its markup.
 */
using System.Windows.Controls;

namespace MiWinMa.App.Views;

public partial class ProgramsView : System.Windows.Controls.UserControl
{
    public ProgramsView()
    {
        InitializeComponent();
    }
}
