/*
 * Code-behind for a WPF user control that turns clicks, key presses, text edits and size changes
 * into calls on the `MenuAssistantViewModel` found in `DataContext`. Each handler first checks the
 * `DataContext`, sender and item types and quietly does nothing on a mismatch. The header-field
 * edit handlers each end in `SyncEditorHeader`, so the view model rebuilds the menu header after
 * every manual change. The control also keeps a read-only compact-navigation flag driven by its
 * height, filters numeric text boxes, and trims menu-card text to the lines that fit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalriVel.Module.MenuAssistant.Views;

public partial class MenuAssistantView : UserControl
{
    /// <summary>
    /// The key stays private, so only this class can change the flag, while bindings and triggers
    /// read it through the public property; it starts as false.
    /// </summary>
    private static readonly DependencyPropertyKey IsCompactNavigationPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsCompactNavigation),
            typeof(bool),
            typeof(MenuAssistantView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsCompactNavigationProperty =
        IsCompactNavigationPropertyKey.DependencyProperty;

    public bool IsCompactNavigation
    {
        get => (bool)GetValue(IsCompactNavigationProperty);
        private set => SetValue(IsCompactNavigationPropertyKey, value);
    }

    public MenuAssistantView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Reacts only to an item being newly selected, so deselecting an item or choosing any key
    /// other than "Library" leaves the view model untouched.
    /// </summary>
    private void NavigationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ViewModels.MenuAssistantViewModel viewModel)
        {
            return;
        }

        var selectedNavigation = e.AddedItems
            .OfType<Models.MenuAssistantNavigationItem>()
            .FirstOrDefault();
        if (selectedNavigation?.Key != "Library")
        {
            return;
        }

        if (viewModel.OpenMenuLibraryCommand.CanExecute(null))
        {
            viewModel.OpenMenuLibraryCommand.Execute(null);
        }
    }

    private void MenuAssistantView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The flag turns on at heights of 920 or less: a height of 900 sets it, 1000 clears it.
        IsCompactNavigation = e.NewSize.Height <= 920;
    }

    private void NonNegativeInteger_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox)
        {
            return;
        }

        // A handled event blocks the typed characters, so only edits that pass the projected-text
        // check reach the box.
        e.Handled = !IsValidNonNegativeIntegerEdit(textBox, e.Text);
    }

    private void NonNegativeInteger_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes with no Unicode text, such as images or files, are cancelled outright rather than
        // allowed through unchecked.
        if (sender is not System.Windows.Controls.TextBox textBox ||
            !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = e.DataObject.GetData(DataFormats.UnicodeText) as string;
        if (pastedText is null || !IsValidNonNegativeIntegerEdit(textBox, pastedText))
        {
            e.CancelCommand();
        }
    }

    private static bool IsValidNonNegativeIntegerEdit(System.Windows.Controls.TextBox textBox, string insertedText)
    {
        // Builds the text as it would look after the edit: the selection is replaced by the
        // inserted text. With "12", the caret at 1 and "3" typed, the result is "132".
        var projectedText = textBox.Text
            .Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, insertedText);
        // Empty text is accepted so the box can be cleared. The digit check rejects signs and
        // whitespace that `int.TryParse` would allow, and `TryParse` rejects values beyond
        // `int.MaxValue`, such as "3000000000".
        return projectedText.Length == 0
            || (projectedText.All(static character => character is >= '0' and <= '9')
                && int.TryParse(projectedText, out _));
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifier test is an exact match, so Ctrl+Shift+V is not intercepted. Marking the
        // event handled stops the text box's own paste, and the view model's paste-and-parse runs
        // instead.
        if (e.Key == Key.V
            && Keyboard.Modifiers == ModifierKeys.Control
            && Keyboard.FocusedElement is System.Windows.Controls.TextBox { Name: "EditorMenuTextBox" }
            && DataContext is ViewModels.MenuAssistantViewModel pasteViewModel)
        {
            pasteViewModel.PasteAndParseMenuCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Escape is consumed only while a preview is open; otherwise it passes on to the focused
        // control.
        if (e.Key == Key.Escape &&
            DataContext is ViewModels.MenuAssistantViewModel { IsMenuPreviewOpen: true } viewModel)
        {
            viewModel.CloseMenuPreviewCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void SuggestDishes(object sender, TextChangedEventArgs e)
    {
        // Sends the full current text on each change, as long as the command accepts it.
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel &&
            sender is System.Windows.Controls.TextBox textBox &&
            viewModel.SuggestDishesCommand.CanExecute(textBox.Text))
        {
            viewModel.SuggestDishesCommand.Execute(textBox.Text);
        }
    }

    private async void EditorMetadataChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            // The element's `Tag` names the header field, and the view model records it as
            // manually edited.
            if (sender is FrameworkElement { Tag: string field })
            {
                viewModel.MarkHeaderFieldManuallyEdited(field);
                if (field == "escortGuests")
                {
                    viewModel.UpdateEscortActivation();
                }

                if (field == "table" && sender is System.Windows.Controls.TextBox tableTextBox)
                {
                    // Header sync below runs only after recognition of the table text completes.
                    await viewModel.RecognizeMultiMealMenuTypeAsync(tableTextBox.Text);
                }
            }
        }

        SyncEditorHeader();
    }

    private void EditorUseDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.MarkHeaderFieldManuallyEdited("date");
        }

        SyncEditorHeader();
    }

    private void EditorMealPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            // Meal-period combo boxes bound to a single meal plan sync the header without marking
            // the shared "meal" field as manually edited.
            if (sender is System.Windows.Controls.ComboBox { DataContext: Models.MenuMealPlan })
            {
                SyncEditorHeader();
                return;
            }

            viewModel.MarkHeaderFieldManuallyEdited("meal");
        }

        SyncEditorHeader();
    }

    private void EditorMealCountChanged(object sender, RoutedEventArgs e)
    {
        // Text that does not parse as an integer leaves the meal count unchanged.
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel &&
            sender is System.Windows.Controls.TextBox textBox &&
            int.TryParse(textBox.Text, out var mealCount))
        {
            viewModel.SetMealCount(mealCount);
        }
    }

    private void OpenMultiMealTemplateShortcutEditor_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.OpenMultiMealTemplateShortcutEditorCommand.Execute(null);
        }
    }

    private void OpenMultiMealTemplatePicker_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.OpenMultiMealTemplatePickerCommand.Execute(null);
        }
    }

    private void MultiMealTemplateChoiceCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start on a button, text box or scroll part inside the card are left to that
        // control, so the card does not also toggle the choice.
        if (sender is not Border card ||
            card.DataContext is not ViewModels.MultiMealTemplateChoice choice ||
            IsInteractiveTemplateElement(e.OriginalSource as DependencyObject, card) ||
            DataContext is not ViewModels.MenuAssistantViewModel viewModel ||
            !viewModel.ToggleMultiMealTemplateChoiceCommand.CanExecute(choice))
        {
            return;
        }

        viewModel.ToggleMultiMealTemplateChoiceCommand.Execute(choice);
        e.Handled = true;
    }

    private static bool IsInteractiveTemplateElement(DependencyObject? source, Border card)
    {
        // Walks up the visual tree from the clicked element and stops at the card, so controls
        // outside the card are never considered.
        while (source is not null && !ReferenceEquals(source, card))
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.TextBox
                or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.Primitives.Thumb)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private void OpenMultiMealTemplateShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel &&
            sender is FrameworkElement { DataContext: ViewModels.MultiMealTemplateOption option })
        {
            viewModel.OpenMultiMealTemplateShortcutCommand.Execute(option);
        }
    }

    private void ToggleMultiMealUndatedPreplan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.ToggleUndatedPreplanCommand.Execute(null);
        }
    }

    private void NewMultiMealTeam_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.NewMenuCommand.Execute(null);
        }
    }

    private void ApplyMultiMealHeaderToAll_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.ApplyMultiMealHeaderToAllCommand.Execute(null);
        }
    }

    private void ClearMultiMealContent_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.ClearEditorDataCommand.Execute(null);
        }
    }

    private async void SaveMultiMealMenu_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            await viewModel.SaveActualCommand.ExecuteAsync(null);
        }
    }

    private async void MultiMealMenuText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Writes the text into the meal plan only when focus leaves the box, not on every
        // keystroke, then marks the menu text edited and re-runs type recognition.
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel &&
            sender is System.Windows.Controls.TextBox textBox &&
            textBox.DataContext is Models.MenuMealPlan mealPlan)
        {
            mealPlan.EditorText = textBox.Text;
            viewModel.MarkMultiMealMenuTextEdited();
            await viewModel.RecognizeMultiMealMenuTypeAsync(null);
        }
    }

    private void SyncEditorHeader()
    {
        // Shared by the header-editing handlers; it does nothing when the command cannot run.
        if (DataContext is ViewModels.MenuAssistantViewModel viewModel &&
            viewModel.SyncMenuHeaderFromFieldsCommand.CanExecute(null))
        {
            viewModel.SyncMenuHeaderFromFieldsCommand.Execute(null);
        }
    }

    private void EditorDiagnosticMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Moves focus to the menu editor for the clicked diagnostic, and handling the event keeps
        // the click from reaching parent elements.
        if (sender is not Border { DataContext: Models.EditorDiagnostic diagnostic } ||
            DataContext is not ViewModels.MenuAssistantViewModel viewModel)
        {
            return;
        }

        switch (viewModel.GetEditorDiagnosticFocusTarget(diagnostic))
        {
            case "date":
                EditorMenuTextBox.Focus();
                break;
            case "room":
                EditorMenuTextBox.Focus();
                break;
            case "guests":
                EditorMenuTextBox.Focus();
                break;
            case "price":
                EditorMenuTextBox.Focus();
                break;
            default:
                EditorMenuTextBox.Focus();
                break;
        }

        e.Handled = true;
    }

    private void LibraryCardMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid grid ||
            grid.DataContext is not Models.MenuRecord menu ||
            DataContext is not ViewModels.MenuAssistantViewModel viewModel)
        {
            return;
        }

        // A double click raises this event twice, first with a count of 1, which selects the menu,
        // then with 2, which opens its preview.
        if (e.ClickCount == 2)
        {
            viewModel.OpenMenuPreviewCommand.Execute(menu);
        }
        else
        {
            viewModel.SelectLibraryMenuCommand.Execute(menu);
        }
    }

    private void LibraryCardMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
    }

    private void CustomerCardMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click opens the customer editor; single clicks are ignored.
        if (e.ClickCount == 2 &&
            sender is Border { DataContext: Models.CustomerPreference customer } &&
            DataContext is ViewModels.MenuAssistantViewModel viewModel)
        {
            viewModel.EditCustomerCommand.Execute(customer);
        }
    }

    private void HorizontalCardStripPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer horizontalViewer)
        {
            return;
        }

        // Finds the nearest enclosing `ScrollViewer` so that wheel input over the horizontal strip
        // scrolls the page vertically rather than being consumed by the strip.
        var parent = VisualTreeHelper.GetParent(horizontalViewer);
        while (parent is not null and not ScrollViewer)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        if (parent is ScrollViewer parentViewer)
        {
            // Wheel-up gives a positive delta, so a delta of 120 lowers the offset by 120 and
            // scrolls up. With no outer viewer, the event stays unhandled.
            parentViewer.ScrollToVerticalOffset(parentViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }

    private void MenuCardTextLayoutChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBlock textBlock ||
            textBlock.Tag is not string formattedText ||
            textBlock.ActualHeight <= 0)
        {
            return;
        }

        // Converts CRLF and lone CR endings to LF so every line break splits the same way.
        var normalized = formattedText.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        // With no usable explicit line height, it estimates 1.35 times the font size.
        var lineHeight = textBlock.LineHeight > 0 && !double.IsNaN(textBlock.LineHeight)
            ? textBlock.LineHeight
            : textBlock.FontSize * 1.35;
        // At least two lines are kept. For example, a height of 100 with font size 14 gives a line
        // height of 18.9 and floor(5.29) = 5 visible lines.
        var visibleLines = Math.Max(2, (int)Math.Floor(textBlock.ActualHeight / lineHeight));
        // When the text has more lines than fit, it keeps one line fewer and adds an ellipsis
        // line: eight lines with five visible show four lines plus "……".
        MenuFormattedText.SetText(
            textBlock,
            lines.Length <= visibleLines
                ? normalized
                : string.Join(Environment.NewLine, lines.Take(visibleLines - 1)) +
                  Environment.NewLine + "……");
    }

    /// <summary>
    /// Adapts the size-change signature so both layout events share one trimming routine.
    /// </summary>
    private void MenuCardTextLayoutChanged(object sender, SizeChangedEventArgs e) =>
        MenuCardTextLayoutChanged(sender, new RoutedEventArgs());

    /// <summary>
    /// Each export item only picks which view model command runs; `ExecuteExport` resolves the menu
    /// and runs it.
    /// </summary>
    private void ExportCurrentMenu_Click(object sender, RoutedEventArgs e) =>
        ExecuteExport(sender, static viewModel => viewModel.ExportCurrentLibraryMenuCommand);

    private void ExportMealMenus_Click(object sender, RoutedEventArgs e) =>
        ExecuteExport(sender, static viewModel => viewModel.ExportMealLibraryMenusCommand);

    private void ExportDayMenus_Click(object sender, RoutedEventArgs e) =>
        ExecuteExport(sender, static viewModel => viewModel.ExportDayLibraryMenusCommand);

    private void ExecuteExport(
        object sender,
        Func<ViewModels.MenuAssistantViewModel, System.Windows.Input.ICommand> command)
    {
        // The target menu comes from the `DataContext` of the context menu that owns the clicked
        // item, so items nested deeper than the menu's first level are ignored.
        if (sender is not MenuItem item ||
            item.Parent is not ContextMenu contextMenu ||
            contextMenu.DataContext is not Models.MenuRecord menu ||
            DataContext is not ViewModels.MenuAssistantViewModel viewModel)
        {
            return;
        }

        command(viewModel).Execute(menu);
    }
}
