using System.IO;
using System.Text.Json;
using BelneVik.Core.Diag;

namespace BelneVik.App.ViewModels;

/// <summary>
/// Метаданные подписок, которых нет в самой подписке: последняя ошибка обновления и время
/// обновления. JSON-файл в LocalApplicationData\BelneVik, ключ — ссылка подписки.
/// </summary>
public sealed class SubscriptionMetaStore
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneVik", "subscription-meta.json");
    private readonly Dictionary<string, Meta> _items;

    public SubscriptionMetaStore()
    {
        // A missing, unreadable or malformed file, or one holding JSON null, leaves the store
        // empty instead of failing construction, and the next save overwrites it.
        try
        {
            _items = File.Exists(_filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Meta>>(File.ReadAllText(_filePath)) ?? new()
                : new();
        }
        catch
        {
            _items = new();
        }
    }

    /// <summary>Метаданные подписки; для неизвестной — пустые.</summary>
    public Meta Get(string url) => _items.TryGetValue(url, out var meta) ? meta : new Meta();

    /// <summary>Итог обновления: null в <paramref name="error"/> — успех.</summary>
    public void RecordRefresh(string url, string? error, DateTimeOffset at)
    {
        // Each refresh replaces the whole entry, so a success clears the previous error.
        _items[url] = new Meta { LastRefreshError = error, LastRefreshAt = at };
        Save();
    }

    public void Remove(string url)
    {
        // The file is rewritten only when an entry was actually removed.
        if (_items.Remove(url)) Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Write failures are only logged, and the in-memory entries stay current for this
            // process.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_items));
        }
        catch (Exception ex)
        {
            FileLog.Exception("subs", "SubscriptionMetaStore.Save", ex);
        }
    }

    public sealed class Meta
    {
        public string? LastRefreshError { get; init; }
        public DateTimeOffset? LastRefreshAt { get; init; }
    }
}
