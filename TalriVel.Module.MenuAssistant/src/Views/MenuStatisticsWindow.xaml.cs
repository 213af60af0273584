/*
 * Shows the statistics for the selected menus as a summary line plus a sortable grid. Printing
 * closes the window and hands the rows, in the grid's current order, to the callback given at
 * construction.
 */
using System.Windows;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.Views;

/// <summary>
/// 菜单勾选统计窗口：按列排序查看菜品数量，打印时按当前排序生成统计打印页。
/// </summary>
public partial class MenuStatisticsWindow : Window
{
    private readonly Action<IReadOnlyList<MenuSelectionStatisticsRow>> _printSorted;

    public MenuStatisticsWindow(
        MenuSelectionStatisticsResult result,
        Action<IReadOnlyList<MenuSelectionStatisticsRow>> printSorted)
    {
        InitializeComponent();
        _printSorted = printSorted;
        var total = result.Rows.Sum(row => row.Quantity);
        // Whole totals print without decimals, so 12.0 shows "12", while 2.5 shows "2.5" with at
        // most two decimals.
        SummaryText.Text = $"已选菜单：{result.MenuCount}张    菜品种类：{result.Rows.Count}种    总数量：{(total == decimal.Truncate(total) ? total.ToString("0") : total.ToString("0.##"))}";
        RowsGrid.ItemsSource = result.Rows;
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        // Items follows the grid's current column sort, so the print page keeps the order shown.
        var rows = RowsGrid.Items.OfType<MenuSelectionStatisticsRow>().ToList();
        // The window closes before the print callback runs.
        Close();
        _printSorted(rows);
    }
}
