/*
 * WPF user control whose constructor builds its visual tree from the paired XAML.
 */
using System.Windows.Controls;

namespace TalriVel.Module.Home.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
