/*
 * Groups the menu records for one date, or for one team, into meal groups for the library view and
 * for export. Derived members flatten every meal's menus again on each read, and the observable
 * output flags, left out of JSON, choose which details appear in output.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.MenuAssistant.Models;

public sealed partial class MenuLibraryDateGroup : ObservableObject
{
    [ObservableProperty, JsonIgnore] private bool _showTeamOnOutput;
    [ObservableProperty, JsonIgnore] private bool _showMealSequenceOnOutput;
    [ObservableProperty, JsonIgnore] private bool _showMealStandardOnOutput;
    [ObservableProperty, JsonIgnore] private bool _showActualMealStandardOnOutput;

    public MenuLibraryDateGroup(DateTime? useDate, IReadOnlyList<MenuLibraryMealGroup> meals, string teamName = "")
    {
        UseDate = useDate;
        Meals = meals;
        TeamName = teamName;
        // A non-blank team name turns on the team, meal sequence and meal standard flags, while
        // the actual meal standard is on for every group.
        if (!string.IsNullOrWhiteSpace(teamName))
        {
            _showTeamOnOutput = true;
            _showMealSequenceOnOutput = true;
            _showMealStandardOnOutput = true;
        }
        _showActualMealStandardOnOutput = true;
    }

    public DateTime? UseDate { get; }
    public IReadOnlyList<MenuLibraryMealGroup> Meals { get; }
    [JsonIgnore]
    public IReadOnlyList<MenuRecord> Cards => Meals.SelectMany(x => x.Menus).OrderBy(x => x.LibraryMealIndex ?? int.MaxValue).ToList();
    public string TeamName { get; }
    [JsonIgnore]
    public string BookingPerson => Meals.SelectMany(x => x.Menus).Select(x => x.BookingPerson).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    [JsonIgnore]
    public string BookingPersonLabel => string.IsNullOrWhiteSpace(BookingPerson) ? string.Empty : $"预订人：{BookingPerson}";
    [JsonIgnore]
    public bool IsSelected => Meals.SelectMany(x => x.Menus).Any() && Meals.SelectMany(x => x.Menus).All(x => x.IsSelected);
    [JsonIgnore]
    public Guid? SourceMenuId { get; init; }
    public bool IsTeamGroup => !string.IsNullOrWhiteSpace(TeamName);
    /// <summary>
    /// A team name takes the place of the date, and a null date falls back to placeholder text.
    /// </summary>
    public string DateLabel => IsTeamGroup ? TeamName : UseDate?.ToString("yyyy年M月d日") ?? "未设置日期";
    public string YearLabel => IsTeamGroup ? TeamName : UseDate?.ToString("yyyy年") ?? "未设置";
    public string MonthDayLabel => IsTeamGroup ? UseDate?.ToString("M月d日") ?? "无日期" : UseDate?.ToString("M月d日") ?? "日期";
}
