using System.Windows;
using System.Windows.Controls;
using TalriVel.Module.UpdateCenter.ViewModels;

namespace TalriVel.Module.UpdateCenter.Views;

public partial class UpdateCenterView : UserControl
{
    public UpdateCenterView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is UpdateCenterViewModel oldViewModel) oldViewModel.ApplicationExitRequested -= OnApplicationExitRequested;
        if (e.NewValue is UpdateCenterViewModel newViewModel) newViewModel.ApplicationExitRequested += OnApplicationExitRequested;
    }

    /// <summary>
    /// Reads DorriVia's results into the history and lists the staged packages each time the page opens.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is UpdateCenterViewModel viewModel) await viewModel.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Closing the main window runs the shell's shutdown steps; DorriVia starts replacing files once
    /// the process has exited.
    /// </summary>
    private void OnApplicationExitRequested(object? sender, EventArgs e) => Application.Current.MainWindow?.Close();
}
