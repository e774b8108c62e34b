using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class CashPanel : UserControl
{
    public CashPanel()
    {
        // Loads the deposit/withdrawal form and history grid declared in the XAML.
        InitializeComponent();
    }
}
