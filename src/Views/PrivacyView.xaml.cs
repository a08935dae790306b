/*
 * Privacy screen code-behind, which only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DorreRio.App.Views;

public partial class PrivacyView : UserControl
{
    public PrivacyView() => InitializeComponent();
}
