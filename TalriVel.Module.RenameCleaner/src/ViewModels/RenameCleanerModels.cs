/*
 * Wraps rename-cleaner data for the UI: labelled option pairs, fixed rule rows, and suggestion
 * items that expose a suggestion read-only while adding a selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Module.RenameCleaner.Models;

namespace TalriVel.Module.RenameCleaner.ViewModels;

public sealed record RenameOption<T>(string Label, T Value);

public sealed class RenameRuleEditorItem(string type, string value)
{
    public string Type { get; } = type;

    public string Value { get; } = value;
}

public sealed partial class RenameSuggestionItem(RenameSuggestion suggestion) : ObservableObject
{
    public string Rule => suggestion.Rule;

    public string Level => suggestion.Level;

    public int Count => suggestion.Count;

    public string Reason => suggestion.Reason;

    /// <summary>
    /// The samples are joined one per line for a multi-line display.
    /// </summary>
    public string Samples => string.Join(Environment.NewLine, suggestion.Samples);

    /// <summary>
    /// The MVVM toolkit generates an IsSelected property with change notification from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
