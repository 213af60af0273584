/*
 * Holds one selectable meal template with display details; changing IsSelected or Order also
 * raises a change notice for the computed SelectionLabel.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MultiMealTemplateChoice : ObservableObject
{
    /// <summary>
    /// Defaults to an empty placeholder option, so Template is non-null when not set.
    /// </summary>
    public MultiMealTemplateOption Template { get; init; } = new(
        Guid.Empty,
        string.Empty,
        [],
        0,
        null);

    public int MealIndex { get; init; }

    public int GuestCount { get; init; }

    public decimal? MealStandard { get; init; }

    public string PackageTitle { get; init; } = string.Empty;

    public string MenuText { get; init; } = string.Empty;

    /// <summary>
    /// Computed from Order only while selected; Order 2 shows the second-meal label.
    /// </summary>
    public string SelectionLabel => IsSelected ? $"第{Order}餐" : "未选择";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _order;

    /// <summary>
    /// SelectionLabel has no backing field, so bindings refresh only through these notices.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectionLabel));
    }

    partial void OnOrderChanged(int value)
    {
        OnPropertyChanged(nameof(SelectionLabel));
    }
}
