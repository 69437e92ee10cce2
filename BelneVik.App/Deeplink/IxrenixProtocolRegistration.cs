/*
 * Writes, and later checks, a per-user URL-scheme handler in the registry that opens the running
 * executable with the clicked link as its one argument.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace BelneVik.App.Deeplink
{
    /// <summary>
    /// Registers the ixrenix scheme under HKCU\Software\Classes, so it needs no admin rights and
    /// applies only to the current user. Registry failures are swallowed, so this never throws.
    /// </summary>
    public static class IxrenixProtocolRegistration
    {
        private const string Scheme = Core.Brand.Brand.DeeplinkScheme;

        public static void RegisterCurrentExe()
        {
            try
            {
                // If neither the process path nor the main module path is known, nothing is
                // written.
                var path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(path)) return;

                using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
                root.SetValue(string.Empty, "URL:BelneVik Protocol");
                // The empty "URL Protocol" value is what marks the key as a URL scheme to the
                // Windows shell.
                root.SetValue("URL Protocol", string.Empty);

                using var icon = root.CreateSubKey("DefaultIcon");
                icon.SetValue(string.Empty, $"\"{path}\",0");

                using var cmd = root.CreateSubKey(@"shell\open\command");
                // Both the path and %1 are quoted, so a path or link with spaces reaches the app
                // as a single argument.
                cmd.SetValue(string.Empty, $"\"{path}\" \"%1\"");
            }
            catch
            {
            }
        }

        public static bool IsRegisteredForCurrentExe()
        {
            try
            {
                var path = Environment.ProcessPath;
                if (string.IsNullOrEmpty(path)) return false;
                using var cmd = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Scheme + @"\shell\open\command");
                if (cmd?.GetValue(string.Empty) is not string current) return false;
                // Contains, not equality, because the stored command wraps the path in quotes and
                // appends "%1"; the match ignores case, as Windows paths do.
                return current.Contains(path, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
