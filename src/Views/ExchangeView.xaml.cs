/*
 * Redemption screen code-behind, which only loads its XAML-defined layout; the shell focuses its
 * CodeInput box when the page opens.
 */
using System.Windows.Controls;

namespace DorreRio.App.Views;

public partial class ExchangeView : UserControl
{
    public ExchangeView() => InitializeComponent();
}
