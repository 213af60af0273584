/*
 * WPF user control code-behind; its constructor loads the XAML-declared layout via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace TalriVel.Module.Home.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}
