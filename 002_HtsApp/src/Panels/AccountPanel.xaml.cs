using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class AccountPanel : UserControl
{
    public AccountPanel()
    {
        // Loads the three grids declared in the XAML.
        InitializeComponent();
    }
}
