/*
 * View models for editing attendance grids, built on the toolkit's generated observable
 * properties. AttendanceEditorRow turns parallel date and value lists into one editable day cell
 * per date. The OCR row and cell types wrap recognition results, so that names and statuses can be
 * edited while confidence and review flags stay read-only.
 */
namespace TalriVel.Module.AttendanceRecognition.ViewModels;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Module.AttendanceRecognition.Models;

public sealed class AttendanceEditorRow
{
    public AttendanceEditorRow(int rowOffset, string name, IReadOnlyList<string> dates, IReadOnlyList<string> values)
    {
        RowOffset = rowOffset;
        Name = name;
        // Cells follow the dates list, so values beyond the date count are dropped and missing
        // ones become "". For example, 3 dates with 2 values give a third cell with status "".
        Days = new ObservableCollection<AttendanceDayCell>(dates.Select((date, index) => new AttendanceDayCell(index, date, index < values.Count ? values[index] : "")));
    }
    public int RowOffset { get; }
    public string Name { get; }
    public ObservableCollection<AttendanceDayCell> Days { get; }
}
public partial class AttendanceDayCell : ObservableObject
{
    [ObservableProperty] private string status;
    /// <summary>
    /// Any status outside the option list is replaced with "", so the selector always has a
    /// matching option.
    /// </summary>
    public AttendanceDayCell(int dayOffset, string label, string status) { DayOffset = dayOffset; Label = label; StatusOptions = new[]{ "", "√", "休", "请假", "加班" }; this.status = status is "" or "√" or "休" or "请假" or "加班" ? status : ""; }
    public int DayOffset { get; }
    public string Label { get; }
    public IReadOnlyList<string> StatusOptions { get; }
}
public partial class AttendanceOcrEditorRow : ObservableObject
{
    [ObservableProperty] private string name;
    public AttendanceOcrEditorRow(AttendanceOcrEmployeeResult source)
    {
        SourceRow = source.SourceRow;
        name = source.Name;
        NameConfidence = source.NameConfidence;
        Cells = new ObservableCollection<AttendanceOcrEditorCell>(source.Cells.Select(cell => new AttendanceOcrEditorCell(cell)));
    }

    public int SourceRow { get; }
    public double NameConfidence { get; }
    /// <summary>
    /// A confidence of 0.7 flags the name for review, while exactly 0.75 does not.
    /// </summary>
    public bool RequiresNameReview => NameConfidence < 0.75;
    public ObservableCollection<AttendanceOcrEditorCell> Cells { get; }
}

public partial class AttendanceOcrEditorCell : ObservableObject
{
    public IReadOnlyList<string> StatusOptions { get; } = new[] { "", "√", "休", "请假", "加班" };
    [ObservableProperty] private string status;

    public AttendanceOcrEditorCell(AttendanceOcrCellResult source)
    {
        Day = source.Day;
        status = source.Status;
        Confidence = source.Confidence;
        OcrText = source.OcrText;
        RequiresReview = source.RequiresReview;
        // Only the generated Status property changes with edits, so AiStatus still holds the
        // recognized value for comparison.
        AiStatus = source.Status;
    }

    public int Day { get; }
    public double Confidence { get; }
    public string OcrText { get; }
    public bool RequiresReview { get; }
    public string AiStatus { get; }
}
