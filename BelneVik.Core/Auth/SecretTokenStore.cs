using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneVik.Core.Auth;

/// <summary>
/// Хранилище секретного пользовательского токена: DPAPI <c>CurrentUser</c>,
/// файл в локальной папке данных пользователя. Токен переживает перезапуски.
///
/// Файл цепляется к учётке Windows и не переносится на другой компьютер: это
/// стандартное поведение DPAPI.
/// </summary>
public sealed partial class SecretTokenStore
{
    /// <summary>Имя файла с зашифрованным токеном.</summary>
    private const string FileName = "auth-v1.bin";

    /// <summary>
    /// Постоянный «entropy» для DPAPI. Не секрет, а отделение наших данных от чужих,
    /// зашифрованных тем же механизмом.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelneVik.SecretToken.v1");

    private readonly string _filePath;
    /// <summary>
    /// Set only after a successful write or load, so it matches what is on disk.
    /// </summary>
    private string? _current;

    /// <summary>Срабатывает при смене или очистке активного токена.</summary>
    public event Action<string?>? TokenChanged;

    /// <param name="overrideDirectory">
    /// Переопределение папки данных для тестов. Боевой код передаёт null и получает
    /// данные пользователя.
    /// </param>
    public SecretTokenStore(string? overrideDirectory = null)
    {
        // With no override the file lives under LocalApplicationData\BelneVik.
        string dataDir = overrideDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneVik");
        _filePath = Path.Combine(dataDir, FileName);
        // LoadFromDisk catches every exception, so construction does not fail on a bad or missing
        // file.
        _current = LoadFromDisk();
    }

    /// <summary>Активный токен; null, когда его нет.</summary>
    public string? Current => _current;

    /// <summary>Есть ли активный токен.</summary>
    public bool HasToken => !string.IsNullOrEmpty(_current);

    /// <summary>
    /// Проверяет, что строка похожа на токен, и сохраняет её зашифрованной.
    /// Возвращает false и описание ошибки для пользователя, когда строка не подошла.
    /// </summary>
    public bool TrySave(string raw, out string? error)
    {
        // raw must not be null. Validation and storage both use the trimmed value.
        string trimmed = raw.Trim();

        if (!IsPlausibleToken(trimmed, out error))
        {
            return false;
        }

        // Directory creation sits inside the try so that permission errors come back as a message.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

            byte[] plain = Encoding.UTF8.GetBytes(trimmed);
            // Bound to the current Windows user and to Entropy. If Entropy changes, existing files
            // fail to decrypt and are deleted at the next load.
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, encrypted);
        }
        catch (Exception e)
        {
            error = $"Не удалось сохранить токен: {e.Message}";
            return false;
        }

        // Memory and the event change only after the write succeeded, so a failed save keeps the
        // previous token active.
        _current = trimmed;
        error = null;
        TokenChanged?.Invoke(_current);
        return true;
    }

    /// <summary>Снимает вход: удаляет файл и очищает активный токен.</summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch
        {
            // Не удалось удалить — всё равно снимаем вход в памяти: в худшем случае
            // зашифрованный файл просто (пере)запишется при следующем входе.
        }

        // Always raises TokenChanged(null), even when nothing was stored.
        _current = null;
        TokenChanged?.Invoke(null);
    }

    /// <summary>Читает и расшифровывает файл токена. Любая ошибка даёт null.</summary>
    private string? LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            byte[] encrypted = File.ReadAllBytes(_filePath);
            if (encrypted.Length == 0)
            {
                return null;
            }

            byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            string token = Encoding.UTF8.GetString(plain).Trim();

            // The decrypted value is checked again. An implausible token yields null but the file
            // stays on disk.
            return IsPlausibleToken(token, out _) ? token : null;
        }
        catch (CryptographicException)
        {
            // Файл повреждён или зашифрован под другую учётку Windows (перенесли
            // AppData между машинами). Удаляем и считаем, что входа нет.
            try { File.Delete(_filePath); } catch { }
            // Only a decryption failure deletes the file. Other errors, such as IO, leave it for
            // the next start.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Проверяет, похожа ли строка на секретный токен: 16–64 символа URL-safe base64.
    /// Остальное отсекается сразу, чтобы человек получил понятную ошибку вместо
    /// загадочного отказа сервера позже.
    /// </summary>
    public static bool IsPlausibleToken(string candidate, out string? error)
    {
        // Lengths 16 and 64 pass, while 15 and 65 fail.
        if (string.IsNullOrEmpty(candidate))
        {
            error = "Токен пуст.";
            return false;
        }

        // Слишком короткие или слишком длинные строки (JSON, ссылка) токеном не считаются.
        if (candidate.Length < 16 || candidate.Length > 64)
        {
            error = $"Токен должен быть 16–64 символа (получено {candidate.Length}). " +
                    "Скопируйте его из бота — раздел «👤 Профиль».";
            return false;
        }

        // The pattern is anchored, so '+', '/', '=' padding or spaces anywhere reject the whole
        // string.
        if (!TokenCharset().IsMatch(candidate))
        {
            error = "Токен содержит недопустимые символы. Ожидается URL-safe base64 " +
                    "(буквы, цифры, '-' и '_'). Похоже, вставлен не токен, а ссылка " +
                    "или лишний текст.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// GeneratedRegex is why the class is declared partial.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex TokenCharset();
}
