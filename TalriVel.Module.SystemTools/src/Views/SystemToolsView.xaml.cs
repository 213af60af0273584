using System.Windows.Controls;
using TalriVel.Module.SystemTools.ViewModels;

namespace TalriVel.Module.SystemTools.Views;

public partial class SystemToolsView : UserControl
{
    /// <summary>
    /// The list is refreshed each time the page is shown.
    /// </summary>
    public SystemToolsView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is SystemToolsViewModel viewModel)
            {
                await viewModel.RefreshCommand.ExecuteAsync(null);
            }
        };
    }
}
