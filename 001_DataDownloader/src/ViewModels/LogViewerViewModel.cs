/*
 * Backs the session log window by mirroring the catalog's list of log files into Entries, keeping
 * one entry selected and showing that file's full text in Content. Each Refresh first syncs the
 * list, then compares candidate files against the size and write time recorded in _seen. It
 * re-reads the selected file only when that file's stamp moved. The timer calls Refresh on the
 * dispatcher thread that created it, so the collections are touched from that one thread, and
 * Dispose stops the polling.
 */
using System.Collections.ObjectModel;
using System.IO;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;

using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

// ViewModel for the session log window.
//
// A session log is written while a transfer is running, so the window is
// useful mid-transfer: open the log, watch it, then refresh when it finishes.
// `_timer` polls the log folder, re-reads the selected log when its file
// changes, and raises ContentAppended when it grew while following is on.
namespace DataDownloader.ViewModels
{
    public sealed class LogViewerViewModel : ObservableObject, IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(750);

        private readonly DispatcherTimer _timer;
        private SessionLogFile? _selectedEntry;
        /// <summary>
        /// Maps a path to the (length, last write UTC) pair last observed. A missing key means the
        /// file is checked again on the next poll. Keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, (long Length, DateTime Modified)> _seen = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SessionLogFile> _entries = new(StringComparer.OrdinalIgnoreCase);

        public ObservableCollection<SessionLogFile> Entries { get; } = new();

        public event EventHandler? ContentAppended;

        public LogViewerViewModel()
        {
            CopyAllCommand = new RelayCommand(CopyAll, () => Content.Length > 0);
            OpenFolderCommand = new RelayCommand(OpenFolder);
            RefreshCommand = new RelayCommand(RefreshAll);
            // The list is filled once before the timer starts, so the entries and the first
            // selection exist immediately rather than after the first 750 ms tick.
            Refresh();

            _timer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = PollInterval,
            };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();
        }

        public RelayCommand CopyAllCommand { get; }
        public RelayCommand OpenFolderCommand { get; }
        public RelayCommand RefreshCommand { get; }

        public string FolderDisplay => SessionLogPaths.Folder;

        public SessionLogFile? SelectedEntry
        {
            get => _selectedEntry;
            set
            {
                if (!SetProperty(ref _selectedEntry, value))
                {
                    return;
                }

                if (value != null)
                {
                    // Forgetting the stamp makes the next poll treat this file as changed and
                    // re-read it, even if it has not moved since it was last stamped.
                    _seen.Remove(value.Path);
                }

                // The file is read here directly. A read error becomes message text rather than an
                // exception.
                Content = value == null
                    ? string.Empty
                    : ReadSelected(value);
                OnPropertyChanged(nameof(HasSelection));
            }
        }

        public bool HasSelection => SelectedEntry != null;

        public bool HasEntries => Entries.Count > 0;

        public string Content
        {
            get => _content;
            private set
            {
                if (SetProperty(ref _content, value))
                {
                    CopyAllCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private string _content = string.Empty;

        public bool IsFollowing
        {
            get => _isFollowing;
            set => SetProperty(ref _isFollowing, value);
        }

        private bool _isFollowing = true;

        public string EmptyStateMessage
            => "No session logs yet. Run a download and one will appear here.";

        // ---- refreshing -------------------------------------------------

        public void Refresh()
        {
            Refresh(forceAll: false);
        }

        private void RefreshAll()
        {
            Refresh(forceAll: true);
        }

        private void Refresh(bool forceAll)
        {
            SyncEntries(SessionLogCatalog.ListPaths());

            var changed = false;
            foreach (var entry in Entries.ToArray())
            {
                // Without forceAll, logs that have already been seen, are not running and are not
                // selected are skipped without touching the disk. With forceAll every entry is
                // checked, but an unchanged stamp is still skipped below.
                if (!forceAll && !CouldHaveChanged(entry))
                {
                    continue;
                }

                if (!HasChanged(entry.Path))
                {
                    continue;
                }

                entry.Refresh();
                if (ReferenceEquals(entry, SelectedEntry))
                {
                    changed = true;
                }
            }

            if (!changed || SelectedEntry == null)
            {
                return;
            }

            var fresh = ReadSelected(SelectedEntry);
            // A stamp change with identical text leaves Content untouched and raises nothing.
            if (fresh == Content)
            {
                return;
            }

            // Growth is judged by character count: 1000 characters before and 1200 after raises
            // ContentAppended when following is on. A file rewritten shorter still replaces
            // Content but raises no event.
            var grew = fresh.Length > Content.Length;
            Content = fresh;

            if (grew && IsFollowing)
            {
                ContentAppended?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Stops polling; without this the timer keeps ticking and re-reading files.
            _timer.Stop();
        }

        // ---- internals --------------------------------------------------

        private void SyncEntries(IReadOnlyList<string> paths)
        {
            var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);

            // The loop walks backwards so RemoveAt does not shift the indices still to be visited.
            // A removed path also drops its stamp, so if it reappears it is read as new.
            for (var i = Entries.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(Entries[i].Path))
                {
                    _entries.Remove(Entries[i].Path);
                    _seen.Remove(Entries[i].Path);
                    Entries.RemoveAt(i);
                }
            }

            // Keep catalog order.
            for (var i = 0; i < paths.Count; i++)
            {
                if (!_entries.TryGetValue(paths[i], out _))
                {
                    var entry = SessionLogFile.FromPath(paths[i]);
                    _entries[entry.Path] = entry;
                    // Math.Min keeps the index in range while earlier items are still missing.
                    // With paths [a, b, c] and Entries [b], a goes to 0, giving [a, b], then c
                    // goes to min(2, 2) = 2.
                    Entries.Insert(Math.Min(i, Entries.Count), entry);
                }
            }

            OnPropertyChanged(nameof(HasEntries));

            // When nothing is selected, the first entry is selected, which also loads its content
            // through the setter.
            if (SelectedEntry == null && Entries.Count > 0)
            {
                SelectedEntry = Entries[0];
            }
        }

        // A run that has never been read must be, and a running or selected
        // one may still be growing, so those always get checked.
        private bool CouldHaveChanged(SessionLogFile entry)
        {
            return !_seen.ContainsKey(entry.Path) || entry.Outcome == SessionLogFile.Running || ReferenceEquals(entry, SelectedEntry);
        }

        private bool HasChanged(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    // A file that vanished between listing and stat counts as unchanged, and its
                    // old stamp is kept.
                    return false;
                }

                var stamp = (info.Length, info.LastWriteTimeUtc);
                // Tuple equality compares length and write time together. A difference in either
                // records the new stamp and reports a change.
                if (_seen.TryGetValue(path, out var previous) && previous == stamp)
                {
                    return false;
                }

                _seen[path] = stamp;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // No new stamp is recorded, so a later check of this file still sees the
                // difference.
                return false;
            }
        }

        private string ReadSelected(SessionLogFile entry)
        {
            try
            {
                return SessionLogFile.ReadAll(entry.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The error text becomes Content, so a failed read shows in the viewer instead of
                // propagating out of the timer tick.
                return $"Could not read {entry.FileName}:{Environment.NewLine}{ex.Message}";
            }
        }

        private void CopyAll()
        {
            try
            {
                System.Windows.Clipboard.SetText(Content);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The clipboard is sometimes held by another process for a
                // moment — copying twice is not worth an error dialogue.
            }
        }

        private void OpenFolder()
        {
            try
            {
                // The folder is created first so it can be opened before any log exists. If
                // creation fails, nothing is opened.
                Directory.CreateDirectory(SessionLogPaths.Folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }

            ShellFolder.TryOpen(SessionLogPaths.Folder);
        }
    }
}
