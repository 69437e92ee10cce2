/*
 * Wraps the path of an application excluded from split bypass. The display name is the file name
 * without its extension, so "C:\Tools\app.exe" becomes "app".
 */
using System.IO;

namespace BelneVik.App.ViewModels;

/// <summary>Исключённое из split-bypass приложение.</summary>
public sealed class SplitBypassAppVm
{
    private SplitBypassAppVm(string path)
    {
        Path = path;
        DisplayName = System.IO.Path.GetFileNameWithoutExtension(path);
    }

    public static SplitBypassAppVm FromPath(string path) => new(path);

    public string Path { get; }
    public string DisplayName { get; }
}
