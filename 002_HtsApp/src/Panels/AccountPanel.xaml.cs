using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class AccountPanel : UserControl
{
    public AccountPanel()
    {
        // Loads the summary, the tab toggles and the four grids declared in the XAML.
        InitializeComponent();
    }
}
