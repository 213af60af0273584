namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel
{
    /// <summary>
    /// The members SyncUntilCurrentAsync (MenuAssistantViewModel.SyncAndEditableImport.cs) reads: the token that a
    /// newer request cancels, the owning view model and the sync it runs.
    /// </summary>
    private sealed partial class DebounceState(MenuAssistantViewModel owner)
    {
        private readonly CancellationTokenSource cancellation = new();

        private MenuAssistantViewModel Owner { get; } = owner;

        private Action? SyncCallback { get; set; }

        private void RunSync() => _ = Owner.RunSyncAsync(true, false);
    }
}
