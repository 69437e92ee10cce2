using System;
using System.IO;

namespace BelneVik.Core.Xray;

/// <summary>
/// Locates the vendored launcher binaries (xray + wintun) across dev-run and deploy layouts.
/// Deploy: the file sits next to the executable in <c>AppContext.BaseDirectory</c>.
/// Dev: the file lives in a <c>binaries/</c> folder of the base directory or one of its
/// ancestors, found by walking upward.
/// </summary>
public static class XrayBinariesLocator
{
    /// <summary>
    /// The on-disk launcher executable's file name only (no directory portion).
    /// </summary>
    public const string XrayExeName = "xray.exe";

    /// <summary>The on-disk wintun DLL's file name only (no directory portion).</summary>
    public const string WintunDllName = "wintun.dll";

    /// <summary>
    /// Absolute path to the vendored <c>xray.exe</c>. Throws <see cref="FileNotFoundException"/>
    /// with a message naming both the filename and the probed base directory when not found.
    /// </summary>
    public static string ResolveXrayPath()
    {
        return Resolve(XrayExeName);
    }

    /// <summary>
    /// Absolute path to the vendored <c>wintun.dll</c>. Throws <see cref="FileNotFoundException"/>
    /// with a message naming both the filename and the probed base directory when not found.
    /// </summary>
    public static string ResolveWintunPath()
    {
        return Resolve(WintunDllName);
    }

    private static string Resolve(string fileName)
    {
        // Every probe starts from this one directory, and the error message below reports it.
        var baseDirectory = AppContext.BaseDirectory;

        // Deploy layout: the file next to the executable. Checked first so a deployed bundle
        // never walks up into a coincidental project root higher in its own tree.
        if (File.Exists(Path.Combine(baseDirectory, fileName)))
        {
            return Path.Combine(baseDirectory, fileName);
        }

        // Dev layout: walk up from BaseDirectory, checking each ancestor's own binaries/ folder.
        // DirectoryInfo.Parent returns the null reference when already at the volume root, which
        // terminates the loop cleanly rather than walking off the top of the directory tree.
        for (DirectoryInfo dir = new(baseDirectory); dir != null; dir = dir.Parent)
        {
            // The first probe is the base directory's own binaries/ folder, and the nearest hit
            // wins. From C:\a\b it tries C:\a\b\binaries, then C:\a\binaries, then C:\binaries.
            var candidate = Path.Combine(dir.FullName, "binaries", fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // The second argument sets the exception's FileName to the bare name, while the message
        // carries the searched base directory.
        throw new FileNotFoundException(
            $"Could not locate {fileName}. Searched: {baseDirectory} " +
            $"and every parent's binaries/ folder. Verify the file is committed under " +
            $"windows/binaries/ and is referenced by BelneVik.Service.csproj.",
            fileName);
    }
}
