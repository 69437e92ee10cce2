using System;
using System.IO;

namespace BelneVik.Core.SingBox;

/// <summary>
/// Resolves the on-disk path to our shipped sing-box binary.
/// </summary>
/// <remarks>
/// Search order: build output directory, then every parent's <c>binaries/</c> folder.
/// </remarks>
public static class SingBoxBinariesLocator
{
    public const string SingBoxExeName = "sing-box.exe";

    public static string ResolveSingBoxPath() => Resolve(SingBoxExeName);

    private static string Resolve(string fileName)
    {
        // A copy next to the executable takes precedence over any binaries folder.
        string candidate = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(candidate)) return candidate;

        // Walk up looking for a sibling `binaries/<fileName>`. Stop at filesystem root.
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            // The walk starts at the base directory itself, so its own binaries folder is checked
            // before any parent's; the nearest match wins.
            string up = Path.Combine(dir.FullName, "binaries", fileName);
            if (File.Exists(up)) return up;
        }

        throw new FileNotFoundException(
            $"Could not locate {fileName}. Searched: {AppContext.BaseDirectory} " +
            "and every parent's binaries/ folder. Download sing-box-<version>-windows-amd64.zip from https://github.com/SagerNet/sing-box/releases, drop sing-box.exe into windows/binaries/, and verify it's referenced by BelneVik.Service.csproj.",
            fileName
        );
    }
}
