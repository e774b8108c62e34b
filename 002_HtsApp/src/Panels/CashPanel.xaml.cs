using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class CashPanel : UserControl
{
    public CashPanel()
    {
        // Loads the empty grid declared in the XAML.
        InitializeComponent();
    }
}
