/*
 * Keeps an in-memory, newest-first list of up to 20 notifications and stores it as JSON in the app
 * data folder. LoadAsync fills the list from disk, and Show adds to it and raises
 * NotificationRaised. Changes are saved in the background by SaveAsync, which writes a temp file
 * and then moves it over the real one.
 */
using TalriVel.Core;
using System.IO;
using System.Text.Json;
namespace TalriVel.App;

public sealed class NotificationService : INotificationService
{
    private readonly string _path;
    private readonly List<NotificationMessage> _history; public NotificationService(IAppPathService paths) { _path = paths.GetDataPath("Notifications", "history.json"); _history = []; }
    public event EventHandler<NotificationMessage>? NotificationRaised;
    public IReadOnlyList<NotificationMessage> History => _history;
    public int UnreadCount => _history.Count(x => !x.IsRead);
    public async Task LoadAsync()
    {
        if (!File.Exists(_path)) return;
        try
        {
            await using var stream = File.OpenRead(_path);
            _history.AddRange(await JsonSerializer.DeserializeAsync<List<NotificationMessage>>(stream) ?? []);
        }
        catch (JsonException)
        {
            // 通知历史恢复使用内存队列；损坏文件不影响启动。
        }
    }
    public void Show(string message, NotificationLevel level = NotificationLevel.Information)
    {
        // A repeat of the same message and level within 5 seconds of an existing entry is dropped,
        // and no event is raised for it.
        if (_history.Any(x => x.Message == message && x.Level == level && DateTimeOffset.Now - x.CreatedAt < TimeSpan.FromSeconds(5))) return;
        var item = new NotificationMessage(Guid.NewGuid().ToString("N"), message, level, DateTimeOffset.Now, false);
        _history.Insert(0, item);
        // Trims the list to 20: after the 21st item is inserted, RemoveRange(20, 1) drops the
        // oldest.
        if (_history.Count > 20) _history.RemoveRange(20, _history.Count - 20);
        // The save is not awaited, so the event fires without waiting for the disk write.
        _ = SaveAsync();
        NotificationRaised?.Invoke(this, item);
    }
    public void MarkAllRead() { for (var i = 0; i < _history.Count; i++) _history[i] = _history[i] with { IsRead = true }; _ = SaveAsync(); }
    public async Task ClearHistoryAsync() { _history.Clear(); await SaveAsync(); }
    private async Task SaveAsync()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_history, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, true);
        }
        catch
        {
            // 通知历史为本地增强功能，磁盘写入失败不影响操作流程。
        }
    }
}
