/*
 * Code-behind for a WPF view whose DataContext is expected to be a BudgetMenuViewModel; handlers
 * that need it do nothing when it is not. It sends button and template-card clicks to view-model
 * commands, scrolls the library list in smaller steps per wheel notch, and limits text boxes to
 * non-negative integers on typing and pasting. It also passes parsed meal counts to the view
 * model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalriVel.Module.BudgetMenu.ViewModels;

namespace TalriVel.Module.BudgetMenu.Views;

public partial class BudgetMenuView
{
    public BudgetMenuView()
    {
        InitializeComponent();
    }

    private void ToggleUndatedPreplan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BudgetMenuViewModel viewModel)
            viewModel.ToggleUndatedPreplanCommand.Execute(null);
    }

    private void OnLibraryPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableHeight <= 0)
            return;

        // A standard wheel notch has a Delta of 120, so one notch moves 40 units. The result is
        // clamped to between 0 and ScrollableHeight.
        var offset = Math.Clamp(scrollViewer.VerticalOffset - e.Delta / 3d, 0, scrollViewer.ScrollableHeight);
        scrollViewer.ScrollToVerticalOffset(offset);
        e.Handled = true;
    }

    private void PlannedMealCountChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is not BudgetMenuViewModel viewModel)
            return;

        // Text that does not parse, such as an empty box, leaves the view model's count unchanged.
        if (sender is TextBox textBox && int.TryParse(textBox.Text, out var mealCount))
            viewModel.SetMealCount(mealCount);
    }

    private void NonNegativeInteger_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox)
            e.Handled = !IsValidNonNegativeIntegerEdit(textBox, e.Text);
    }

    private void NonNegativeInteger_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The paste goes through only if it carries Unicode text and the edited text would stay
        // valid. Otherwise the paste is cancelled.
        if (sender is TextBox textBox
            && e.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText)
            && e.DataObject.GetData(System.Windows.DataFormats.UnicodeText) is string pastedText
            && IsValidNonNegativeIntegerEdit(textBox, pastedText))
        {
            return;
        }

        e.CancelCommand();
    }

    private static bool IsValidNonNegativeIntegerEdit(TextBox textBox, string insertedText)
    {
        // Builds the text as it would read after the edit. For "12" with the "2" selected, typing
        // "5" gives "15".
        var proposedText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, insertedText);
        // An empty result is allowed so the box can be cleared. The digit check rejects signs and
        // spaces that int.TryParse would accept. TryParse rejects values above int.MaxValue, such
        // as "3000000000".
        return proposedText.Length == 0
               || (proposedText.All(character => character is >= '0' and <= '9') && int.TryParse(proposedText, out _));
    }

    private void TemplateChoiceCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border
            && border.DataContext is BudgetMenu.Models.BudgetTemplateChoice choice
            && !IsInteractiveTemplateElement(e.OriginalSource as DependencyObject, border)
            && DataContext is BudgetMenuViewModel viewModel
            && viewModel.ToggleTemplateChoiceCommand.CanExecute(choice))
        {
            viewModel.ToggleTemplateChoiceCommand.Execute(choice);
            e.Handled = true;
        }
    }

    private static bool IsInteractiveTemplateElement(DependencyObject? source, Border card)
    {
        // Walks up the visual tree from the clicked element to the card. A click on a button,
        // scrollbar, thumb or text box inside the card is left to that control and does not toggle
        // the choice.
        for (var current = source; current is not null && current != card; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or System.Windows.Controls.Primitives.ScrollBar or Thumb or System.Windows.Controls.TextBox)
                return true;
        }

        return false;
    }
}
