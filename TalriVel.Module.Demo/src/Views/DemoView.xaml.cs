/*
 * Code-behind for the demo view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace TalriVel.Module.Demo.Views;

public partial class DemoView : UserControl
{
    public DemoView() => InitializeComponent();
}
