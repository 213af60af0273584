using System.Windows.Controls;
using TalriVel.Module.DevelopmentManagement.ViewModels;

namespace TalriVel.Module.DevelopmentManagement.Views;

public partial class DevelopmentManagementView : UserControl
{
    /// <summary>
    /// Each time the page is shown the project list and its health are scanned again.
    /// </summary>
    public DevelopmentManagementView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is DevelopmentManagementViewModel viewModel)
            {
                await viewModel.RefreshCommand.ExecuteAsync(null);
            }
        };
    }
}
