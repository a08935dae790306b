/*
 * Help screen code-behind, which only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DorreRio.App.Views;

public partial class HelpView : UserControl
{
    public HelpView() => InitializeComponent();
}
