/*
 * Settings screen code-behind, which only loads its XAML-defined layout.
 */
namespace DorreRio.App.Views;

using System.Windows.Controls;

public partial class SettingsView : UserControl
{
    public SettingsView() { InitializeComponent(); }
}
