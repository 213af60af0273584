using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalriVel.Module.MenuAssistant.Views;

/// <summary>
/// Attached text for menu card TextBlocks: the text is laid out one Run per line, so a card's
/// line breaks survive exactly as written. The view sets it from a binding and re-sets it with
/// the truncated text after layout.
/// </summary>
public static class MenuFormattedText
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text",
        typeof(string),
        typeof(MenuFormattedText),
        new PropertyMetadata(string.Empty, OnTextChanged));

    public static string GetText(TextBlock textBlock) => (string)textBlock.GetValue(TextProperty);

    public static void SetText(TextBlock textBlock, string value) => textBlock.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not TextBlock textBlock)
        {
            return;
        }

        textBlock.Inlines.Clear();
        var lines = ((string?)e.NewValue ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
            {
                textBlock.Inlines.Add(new LineBreak());
            }

            textBlock.Inlines.Add(new Run(lines[index]));
        }
    }
}
