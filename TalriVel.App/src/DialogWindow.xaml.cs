/*
 * Builds a modal message or confirmation dialog. The confirm button and the details expander only
 * appear when requested, and the button handlers report the choice through DialogResult.
 */
using System.Windows;

namespace TalriVel.App;

public partial class DialogWindow : Window
{
    public DialogWindow(string title, string message, bool dangerous, string details, bool confirmation)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Visibility = confirmation ? Visibility.Visible : Visibility.Collapsed;
        // Cancel label: "返回检查" for dangerous confirmations, "取消" for normal ones, "关闭" for plain
        // messages.
        CancelButton.Content = confirmation ? (dangerous ? "返回检查" : "取消") : "关闭";
        // Focus defaults to cancel, so pressing Enter does not confirm.
        CancelButton.Focus();
        // Blank or whitespace details keep the expander hidden.
        if (!string.IsNullOrWhiteSpace(details))
        {
            DetailsText.Text = details;
            DetailsExpander.Visibility = Visibility.Visible;
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
