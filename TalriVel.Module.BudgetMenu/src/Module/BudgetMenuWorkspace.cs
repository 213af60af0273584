using TalriVel.Core;
using TalriVel.Module.BudgetMenu.ViewModels;
using TalriVel.Module.BudgetMenu.Views;

namespace TalriVel.Module.BudgetMenu.Module;

/// <summary>
/// 菜单助手详情页中的低餐标工作区：页面 "Scheduling"、"Library"、"Templates"。
/// </summary>
public sealed class BudgetMenuWorkspace : IEmbeddedWorkspace
{
    private readonly BudgetMenuViewModel _viewModel;
    private BudgetMenuView? _view;

    public BudgetMenuWorkspace(BudgetMenuViewModel viewModel)
    {
        _viewModel = viewModel;
        _viewModel.PrintRequested += (_, e) => PrintRequested?.Invoke(this, e);
    }

    public string Id => "BudgetMenu";

    public string HostModuleId => "MenuAssistant";

    /// <summary>
    /// Created on first use, on the UI thread that asks for it, with the view model as its own
    /// DataContext so it does not inherit the host's. The host may show the view without calling
    /// Activate (its navigation items do not), so the data is loaded here too.
    /// </summary>
    public object View => _view ??= CreateView();

    private BudgetMenuView CreateView()
    {
        var view = new BudgetMenuView { DataContext = _viewModel };
        _viewModel.EnsureLoaded();
        return view;
    }

    public void Activate(string pageId) => _viewModel.Activate(pageId);

    public event EventHandler<WorkspacePrintRequestedEventArgs>? PrintRequested;
}
