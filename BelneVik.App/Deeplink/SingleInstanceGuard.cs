/*
 * Keeps one app instance per logon session and passes deeplinks from later launches to it through
 * an inbox folder. TryAcquire takes a named mutex without waiting; the winner watches the folder
 * for *.url files and drains any already there, while a loser writes its argument as a new file
 * and returns false. ConsumeFile claims, reads and deletes each file, then raises DeeplinkReceived
 * with the trimmed text. Dispose stops the watcher and releases the mutex only when this instance
 * is primary.
 */
using System;
using System.IO;
using System.Threading;
using BelneVik.Core.Diag;
using BelneVik.Core.Deeplink;

namespace BelneVik.App.Deeplink
{
    public sealed class SingleInstanceGuard : IDisposable
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session.
        /// </summary>
        private const string MutexName = @"Local\BelneVikVpn.App.SingleInstance";
        private const string InboxDirName = "deeplink-inbox";
        /// <summary>
        /// During the startup drain, a file last written more than 45 s earlier is deleted unread;
        /// one written 60 s before the primary started is dropped.
        /// </summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(45);

        private Mutex? _mutex;
        private FileSystemWatcher? _watcher;
        private readonly string _inboxDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneVik", InboxDirName);

        /// <summary>
        /// Watcher events arrive on thread-pool threads and drained files on the caller's thread,
        /// so a handler that touches UI must dispatch itself.
        /// </summary>
        public event Action<string>? DeeplinkReceived;

        public bool IsPrimary { get; private set; }

        public bool TryAcquire(string? forwardArg)
        {
            _mutex = new Mutex(initiallyOwned: false, name: MutexName, out var createdNew);
            bool acquired;
            try
            {
                // A zero timeout makes this a test that returns at once.
                acquired = _mutex.WaitOne(TimeSpan.Zero, exitContext: false);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing; the wait still gave this thread
                // ownership.
                acquired = true;
            }

            IsPrimary = acquired;
            if (acquired)
            {
                // The watcher starts before the drain so a file dropped between the two steps is
                // still seen; a file met by both is read once thanks to the exclusive claim.
                StartWatcher();
                DrainExistingInbox();
                return true;
            }

            // A secondary forwards only non-blank arguments and returns false either way.
            if (!string.IsNullOrWhiteSpace(forwardArg))
                DropToInbox(forwardArg);

            return false;
        }

        private void StartWatcher()
        {
            try
            {
                Directory.CreateDirectory(_inboxDir);
                // The sender's .tmp file does not match the filter, so nothing fires until it
                // becomes .url.
                _watcher = new FileSystemWatcher(_inboxDir, "*.url")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                _watcher.Created += (_, e) => ConsumeFile(e.FullPath);
                // The .tmp to .url move shows up as a rename; e.FullPath is the new name.
                _watcher.Renamed  += (_, e) => ConsumeFile(e.FullPath);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // The instance stays primary, but forwarded links are then not picked up as they
                // arrive.
                FileLog.Exception("app", "SingleInstance watcher", ex);
            }
        }

        private void DrainExistingInbox()
        {
            try
            {
                if (!Directory.Exists(_inboxDir)) return;
                foreach (var file in Directory.GetFiles(_inboxDir, "*.url"))
                {
                    var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                    if (age > StaleAfter) { try { File.Delete(file); } catch { /* ignore */ } continue; }
                    ConsumeFile(file);
                }
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "SingleInstance drain", ex);
            }
        }

        // Single-shot consumer: read content, delete. Concurrent Created +
        // Renamed events (same atomic .tmp→.url rename fires both under
        // Windows ReadDirectoryChangesW unless IncludeSubdirectories is off
        // and the OS already coalesced) can deliver the event twice; after
        // the first consumer deletes the file the second read races into
        // FileNotFoundException. Bounded retry + swallow turns the race into
        // a silent no-op.
        private void ConsumeFile(string path)
        {
            string? content = null;
            const int maxAttempts = 5;
            // Up to 5 tries with 40 ms pauses; if all fail, content stays null and the method
            // returns below.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // Gone already means another consumer claimed it.
                    if (!File.Exists(path)) return;
                    // Opened exclusively and deleted on close, so a second reader of the same file
                    // meets the lock, retries and finds it gone: each file is delivered once.
                    using (var claim = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    using (var reader = new StreamReader(claim))
                        content = reader.ReadToEnd().Trim();
                    break;
                }
                catch (FileNotFoundException)
                {
                    return;
                }
                catch (IOException)
                {
                    // Transient (sharing/lock). Brief back-off, retry.
                    Thread.Sleep(40);
                }
                catch (Exception ex)
                {
                    FileLog.Exception("app", "SingleInstance ConsumeFile", ex);
                    return;
                }
            }

            // An empty file is still deleted on close but raises no event.
            if (string.IsNullOrWhiteSpace(content)) return;

            FileLog.Write("app", "INFO",
                $"deeplink received via inbox: {DeeplinkResolver.Redact(content)}");
            // A handler exception is logged so it cannot escape into the watcher thread or
            // TryAcquire.
            try { DeeplinkReceived?.Invoke(content); }
            catch (Exception ex) { FileLog.Exception("app", "DeeplinkReceived handler", ex); }
        }

        private void DropToInbox(string deeplink)
        {
            try
            {
                Directory.CreateDirectory(_inboxDir);
                var id = Guid.NewGuid().ToString("N");
                var tmp = Path.Combine(_inboxDir, $"{id}.tmp");
                var file = Path.Combine(_inboxDir, $"{id}.url");
                // Writing under .tmp and then renaming means the watcher never sees a half-written
                // .url; the GUID keeps concurrent senders apart.
                File.WriteAllText(tmp, deeplink);
                File.Move(tmp, file);
                FileLog.Write("app", "INFO", "deeplink dropped to inbox for primary instance.");
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "DropToInbox", ex);
            }
        }

        public void Dispose()
        {
            try
            {
                if (_watcher != null)
                {
                    // Events are switched off first so none fire during disposal.
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch { /* ignore */ }

            if (_mutex != null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // swallowed and the handle is disposed regardless.
                try { if (IsPrimary) _mutex.ReleaseMutex(); } catch { /* ignore */ }
                _mutex.Dispose();
                _mutex = null;
            }
        }
    }
}
