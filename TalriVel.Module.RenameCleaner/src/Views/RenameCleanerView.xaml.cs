using System.Windows.Controls;
using TalriVel.Module.RenameCleaner.ViewModels;

namespace TalriVel.Module.RenameCleaner.Views;

public partial class RenameCleanerView : UserControl
{
    /// <summary>
    /// Each time the page is shown the saved settings, rules and history are loaded.
    /// </summary>
    public RenameCleanerView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is RenameCleanerViewModel viewModel)
            {
                await viewModel.LoadCommand.ExecuteAsync(null);
            }
        };
    }
}
