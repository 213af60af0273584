using System.Windows;
using System.Windows.Controls;
using TalriVel.Module.AttendanceRecognition.ViewModels;

namespace TalriVel.Module.AttendanceRecognition.Views;

public partial class AttendanceRecognitionView : UserControl
{
    public AttendanceRecognitionView() => InitializeComponent();

    /// <summary>Loads templates, histories, learning samples and the OCR model state when the page opens.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AttendanceRecognitionViewModel viewModel) viewModel.LoadCommand.Execute(null);
    }
}
