using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace BelneVik.Core.Subscription;

/// <summary>
/// Persists the raw text of every imported subscription so it survives
/// restarts and so each subscription remembers the headers used to fetch it.
///
/// Stored as a small JSON file at
/// <c>%LocalAppData%\BelneVik\subscriptions-v1.bin</c> and protected with
/// DPAPI (<see cref="ProtectedData"/>, LocalUser scope). Best-effort
/// throughout: a corrupt or missing file always degrades to "no subscriptions";
/// a file that can't be read right now throws and is kept.
/// </summary>
public sealed class SubscriptionStore
{
    /// <summary>
    /// One persisted subscription. <see cref="Headers"/> are the custom
    /// headers that were sent when <see cref="SourceUrl"/> was fetched.
    /// </summary>
    public sealed record StoredSubscription(
        string SourceUrl,
        string DecodedText,
        IReadOnlyDictionary<string, string> Headers,
        DateTimeOffset FetchedAt);

    private sealed class FileDto
    {
        [JsonPropertyName("items")]
        public List<ItemDto> Items { get; set; } = new();
    }

    private sealed class ItemDto
    {
        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        [JsonPropertyName("headers")]
        public Dictionary<string, string>? Headers { get; set; }

        [JsonPropertyName("fetched_at")]
        public string FetchedAt { get; set; } = string.Empty;
    }

    private const string FileName = "subscriptions-v1.bin";
    /// <summary>
    /// These bytes and the CurrentUser scope must match between Protect and Unprotect. Changing
    /// either makes every existing file fail to decrypt, and LoadDto then deletes it.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("BelneVik.Subscriptions.v1");
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _filePath;

    public SubscriptionStore(string? overrideDirectory = null)
    {
        var dir = overrideDirectory ?? System.IO.Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
            "BelneVik");
        _filePath = System.IO.Path.Combine(dir, FileName);
    }

    /// <summary>All persisted subscriptions, in file order.</summary>
    public IReadOnlyList<StoredSubscription> LoadAll()
    {
        var dto = LoadDto();
        return dto.Items.Select(i => new StoredSubscription(
            SourceUrl: i.Url,
            DecodedText: i.Text,
            Headers: i.Headers ?? new Dictionary<string, string>(),
            FetchedAt: DateTimeOffset.TryParse(
                i.FetchedAt, null, System.Globalization.DateTimeStyles.RoundtripKind,
                out var d) ? d : DateTimeOffset.UnixEpoch)).ToList();
    }

    /// <summary>
    /// Re-parse every persisted subscription so configs can be populated
    /// immediately on launch without waiting for the next fetch.
    /// Skips any subscription whose stored text fails to re-parse.
    /// <paramref name="onSkip"/> receives a human reason whenever an entry
    /// is dropped during re-parse.
    /// </summary>
    public IReadOnlyList<Subscription> LoadAllParsed(
        Action<string>? onSkip = null)
    {
        var list = new List<Subscription>();
        foreach (var s in LoadAll())
        {
            // A failing entry is reported and skipped without stopping the rest. When onSkip is
            // null, the failure is dropped silently.
            try
            {
                list.Add(SubscriptionParser.ParseText(
                    s.SourceUrl, s.DecodedText, s.Headers, onSkip) with { FetchedAt = s.FetchedAt });
            }
            catch (Exception ex)
            {
                onSkip?.Invoke($"stored subscription {s.SourceUrl} failed to re-parse: {ex.Message}");
            }
        }
        return list;
    }

    /// <summary>
    /// Insert or replace the stored subscription keyed by <paramref name="sourceUrl"/>.
    /// </summary>
    public void Upsert(
        string sourceUrl,
        string decodedText,
        IReadOnlyDictionary<string, string> headers,
        DateTimeOffset fetchedAt)
    {
        var dto = LoadDto();
        var item = new ItemDto
        {
            Url = sourceUrl,
            Text = decodedText,
            Headers = new Dictionary<string, string>(headers),
            FetchedAt = fetchedAt.ToString("O"),
        };
        // URLs are matched ordinally, so URLs differing only in case or a trailing slash are kept
        // as separate entries.
        var idx = dto.Items.FindIndex(i =>
            string.Equals(i.Url, sourceUrl, StringComparison.Ordinal));
        if (idx >= 0) dto.Items[idx] = item;
        else dto.Items.Add(item);
        WriteDto(dto);
    }

    public void Remove(string sourceUrl)
    {
        var dto = LoadDto();
        // The file is rewritten only when at least one entry matched. Every entry with that URL is
        // removed.
        if (dto.Items.RemoveAll(i =>
            string.Equals(i.Url, sourceUrl, StringComparison.Ordinal)) > 0)
        {
            WriteDto(dto);
        }
    }

    // ---- persistence ----

    // Best-effort delete of the stored subscriptions file.
    public void Clear()
    {
        try { if (System.IO.File.Exists(_filePath)) System.IO.File.Delete(_filePath); }
        catch { /* ignore */ }
    }

    private FileDto LoadDto()
    {
        try
        {
            if (!System.IO.File.Exists(_filePath)) return new FileDto();
            var raw = System.IO.File.ReadAllBytes(_filePath);
            // An empty file counts as no subscriptions and is kept rather than deleted.
            if (raw.Length == 0) return new FileDto();
            var plain = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<FileDto>(plain, JsonOpts) ?? new FileDto();
        }
        catch (Exception ex) when (ex is not System.IO.IOException)
        {
            // A failure to decrypt or deserialize deletes the file, so an unreadable store is
            // never retried and the next write starts from an empty list. An IO error such as a
            // lock held by another process is thrown and the file is kept.
            try { System.IO.File.Delete(_filePath); } catch { /* ignore */ }
            return new FileDto();
        }
    }

    private void WriteDto(FileDto dto)
    {
        // The directory is created on the first write. Loading never needs it.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_filePath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(dto, JsonOpts);
        var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        System.IO.File.WriteAllBytes(_filePath, protectedBytes);
    }
}
