/*
 * Immutable value holding one multi-meal template's meal list, default guest count and optional
 * meal standard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed record MultiMealTemplateOption(
    Guid Id,
    string DisplayName,
    IReadOnlyList<string> Meals,
    int DefaultGuestCount,
    decimal? DefaultMealStandard)
{
    /// <summary>
    /// Read from Meals on each access rather than stored, so it always equals Meals.Count.
    /// </summary>
    public int MealCount => Meals.Count;
}
