/*
 * Represents one meal of a template as a clickable card. A change to IsSelected or Order also
 * raises SelectionLabel, which shows the click order as 第N餐 while selected and 未选择 otherwise; the
 * view model assigns Order and reads the card's text, guests and standard on import.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.BudgetMenu.Models;

/// <summary>
/// 模板选择卡片：模板中的一餐，按点击顺序编号后导入排菜。
/// </summary>
public sealed partial class BudgetTemplateChoice : ObservableObject
{
    public BudgetMenuTemplate Template { get; init; } = new();

    public int MealIndex { get; init; }

    public string PackageTitle { get; init; } = string.Empty;

    public string MenuText { get; init; } = string.Empty;

    public int GuestCount { get; init; }

    public decimal? MealStandard { get; init; }

    public string SelectionLabel => IsSelected ? $"第{Order}餐" : "未选择";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _order;

    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(SelectionLabel));

    partial void OnOrderChanged(int value) => OnPropertyChanged(nameof(SelectionLabel));
}
