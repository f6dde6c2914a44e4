using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.FileConversion;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DataDownloader.ViewModels.Instruments
{
    /// <summary>Page for instruments the program does not talk to. The user either picks a measurement file, or one of
    /// the files in the instrument software's own measurements folder. A converter turns the chosen file into a format a
    /// spreadsheet can open.</summary>
    public sealed class FileImportPageViewModel : InstrumentPageViewModel
    {
        /// <summary>Tab indices, so code behind can move between tabs without depending on the order the view declares
        /// them in.</summary>
        public const int ManualTabIndex = 0;
        public const int LocalSourceTabIndex = 1;

        public const string ExportButtonLabel = "Export Data";

        private readonly FileImportSettings _settings;
        private readonly IFileConverter? _converter;
        private int _selectedTabIndex;
        private string? _manualFilePath;
        private LocalMeasurementFile? _selectedLocalFile;
        private bool _isLocalSourceInstalled;
        private bool _hasLocalFiles;

        public FileImportPageViewModel(Device device, IDialogService dialogService, Action<string> reportStatus)
            : base(device, dialogService, reportStatus)
        {
            // A device with no FileImport entry gets default settings, so the members below never
            // have to check for null settings.
            _settings = device.FileImport ?? new FileImportSettings();
            // May be null. In that case export stays disabled and ActionDescription explains why.
            _converter = FileConverterCatalog.Resolve(_settings.Converter);

            BrowseCommand = new RelayCommand(Browse);
            RefreshLocalFilesCommand = new RelayCommand(LoadLocalFiles);
            ExportCommand = new AsyncRelayCommand(ExportAsync, CanExport);
            // IsBusy mirrors the export command's IsRunning, so its change is forwarded to
            // anything bound to IsBusy.
            ExportCommand.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AsyncRelayCommand.IsRunning))
                {
                    OnPropertyChanged(nameof(IsBusy));
                }
            };

            // Fills the Local tab as soon as the page is built.
            LoadLocalFiles();
        }

        /// <summary>The files in the instrument's measurements folder, newest first. Filled when the page opens; the
        /// rescan button re-reads it.</summary>
        public ObservableCollection<LocalMeasurementFile> LocalFiles { get; } = new();

        public RelayCommand BrowseCommand { get; }
        public RelayCommand RefreshLocalFilesCommand { get; }
        public AsyncRelayCommand ExportCommand { get; }

        /// <summary>Block the nav while a conversion is running, which can take a moment for a long recording.</summary>
        public override bool IsBusy => ExportCommand.IsRunning;

        /// <summary>Whether this device can read existing measurement files back from the computer and offer a picker.</summary>
        public bool HasLocalSource => _settings.LocalSource is not null;

        /// <summary>The tab heading for local files, or empty when this device has none.</summary>
        public string LocalSourceTabTitle => _settings.LocalSource?.TabTitle ?? string.Empty;

        /// <summary>Heading for the files section of the local tab.</summary>
        public string LocalSourceHeading => _settings.LocalSource?.Heading ?? string.Empty;

        /// <summary>What to tell the user when the instrument's folder is not on this computer.</summary>
        public string LocalSourceMissingMessage => _settings.LocalSource?.MissingMessage ?? string.Empty;

        /// <summary>Whether the instrument's own folder exists here, whether or not it holds any files.</summary>
        public bool IsLocalSourceInstalled
        {
            get => _isLocalSourceInstalled;
            private set => SetProperty(ref _isLocalSourceInstalled, value);
        }

        /// <summary>Whether <see cref="LocalFiles"/> has anything in it.</summary>
        public bool HasLocalFiles
        {
            get => _hasLocalFiles;
            private set => SetProperty(ref _hasLocalFiles, value);
        }

        /// <summary>The tab the user is looking at, set from code behind.</summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Switching tabs changes which file SourceFilePath returns, so the displays and
                // the export command's state are refreshed.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    OnPropertyChanged(nameof(SourceFilePath));
                    OnPropertyChanged(nameof(SelectedFileDisplay));
                    ExportCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>The file the user browsed to, or null when they have not chosen one.</summary>
        public string? ManualFilePath
        {
            get => _manualFilePath;
            private set
            {
                if (SetProperty(ref _manualFilePath, value))
                {
                    OnPropertyChanged(nameof(ManualFileDisplay));
                    OnPropertyChanged(nameof(SourceFilePath));
                    OnPropertyChanged(nameof(SelectedFileDisplay));
                    ExportCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>Display text for the manually chosen file, with its full path in the tooltip.</summary>
        public string ManualFileDisplay => _manualFilePath ?? "No file selected.";

        /// <summary>The measurement the user highlighted in the local list, or null when they have not picked one.</summary>
        public LocalMeasurementFile? SelectedLocalFile
        {
            get => _selectedLocalFile;
            set
            {
                if (SetProperty(ref _selectedLocalFile, value))
                {
                    OnPropertyChanged(nameof(SourceFilePath));
                    OnPropertyChanged(nameof(SelectedFileDisplay));
                    ExportCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>The active source: the local pick while that tab is shown, otherwise the manually browsed file. Kept
        /// in one place so validation and the filename prefill both follow whichever tab the user is looking at.</summary>
        public string? SourceFilePath
        {
            get
            {
                // Only the local tab index selects the local pick. Every other index uses the
                // browsed file.
                return SelectedTabIndex == LocalSourceTabIndex ? SelectedLocalFile?.FullPath : ManualFilePath;
            }
        }

        private bool WritesAFolder => _settings.OutputKind == FileImportOutputKind.Folder;

        public string SelectedFileDisplay =>
            SourceFilePath is null ? "No file selected." : Path.GetFileName(SourceFilePath);

        public string ActionDescription
        {
            get
            {
                if (_converter is null)
                {
                    return $"This build does not know how to convert files for {Device.Name}.";
                }

                if (!WritesAFolder)
                {
                    // A leading dot is dropped and the rest upper-cased, so ".csv" is shown as
                    // "CSV".
                    string format = _settings.OutputExtension.TrimStart('.').ToUpperInvariant();
                    return $"Converts the selected measurement file to {format} and saves it to your computer.";
                }

                return $"Converts the selected file and saves the results to a folder on your computer, as {_converter.OutputFormats}.";
            }
        }

        public string ExportButtonText => ExportButtonLabel;

        /// <summary>Fills the Local tab from the instrument's own folder.</summary>
        private void LoadLocalFiles()
        {
            // Cleared before any early return, so a rescan never leaves stale entries or an old
            // selection behind.
            LocalFiles.Clear();
            SelectedLocalFile = null;
            HasLocalFiles = false;

            LocalSourceSettings? source = _settings.LocalSource;
            if (source is null)
            {
                IsLocalSourceInstalled = false;
                return;
            }

            // The configured root may contain environment variables, which are expanded before the
            // folder is checked.
            string root = Environment.ExpandEnvironmentVariables(source.RootFolder);
            // The missing-folder message depends on whether this root folder exists, not the
            // measurements folder below it. So an installed source with no measurements folder
            // shows as installed with no files.
            IsLocalSourceInstalled = Directory.Exists(root);
            if (!IsLocalSourceInstalled)
            {
                return;
            }

            string measurements = MeasurementsFolder(source, root);
            if (!Directory.Exists(measurements))
            {
                return;
            }

            try
            {
                // Only the root: anything the user copied deeper in belongs to the File tab, where they can still reach it.
                IEnumerable<LocalMeasurementFile> found = Directory.EnumerateFiles(measurements, source.SearchPattern, SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(info => info.LastWriteTime)
                    .Select(info => new LocalMeasurementFile(info.FullName, info.Name, info.LastWriteTime));

                foreach (LocalMeasurementFile file in found)
                {
                    LocalFiles.Add(file);
                }
                HasLocalFiles = LocalFiles.Count > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ReportStatus($"Could not read {measurements}: {ex.Message}");
            }
        }

        /// <summary>Where the file picker should open: the instrument's measurements folder when it has one, otherwise its
        /// own folder, otherwise nothing — so the picker falls back to the last directory the user used.</summary>
        private string? LocalMeasurementsFolder()
        {
            LocalSourceSettings? source = _settings.LocalSource;
            if (source is null)
            {
                return null;
            }

            string root = Environment.ExpandEnvironmentVariables(source.RootFolder);
            if (!Directory.Exists(root))
            {
                return null;
            }

            string measurements = MeasurementsFolder(source, root);
            return Directory.Exists(measurements) ? measurements : root;
        }

        private static string MeasurementsFolder(LocalSourceSettings source, string root)
            => Path.Combine(root, source.MeasurementsFolder);

        private void Browse()
        {
            string path = DialogService.PickFile(
                "Select a " + Device.Name + " measurement file",
                _settings.FileFilter,
                LocalMeasurementsFolder());

            // Cancelling the picker keeps the file chosen before.
            if (path.Length > 0)
            {
                ManualFilePath = path;
            }
        }

        private bool CanExport() => _converter is not null && !string.IsNullOrEmpty(SourceFilePath);

        /// <summary>Asks where the converted data should go, and returns the file to write or empty if cancelled.</summary>
        private string ChooseFile(string source)
        {
            // The default save name keeps the source's name and swaps the extension, so "run1.dat"
            // with ".csv" becomes "run1.csv".
            string name = Path.GetFileNameWithoutExtension(source) + _settings.OutputExtension;
            string format = _settings.OutputExtension.TrimStart('.').ToUpperInvariant();
            string filter = format + " files (*" + _settings.OutputExtension + ")|*" + _settings.OutputExtension;
            return DialogService.PickSavePath("Save exported data", filter, name);
        }

        /// <summary>Asks for a parent folder and returns the folder the files will be written into, or null if cancelled,
        /// appending a number if that name is already taken.</summary>
        private string? ChooseFolder(string source)
        {
            string parent = DialogService.PickFolder("Choose a folder to save the exported data into");
            if (parent.Length == 0)
            {
                return null;
            }

            string baseName = ArchiveBaseName(source);
            string candidate = Path.Combine(parent, baseName);
            int suffix = 2;
            // Checks for files as well as folders, because a file with that name would also block
            // creating the folder. With "run1" and "run1 (2)" already taken, the result is "run1
            // (3)".
            while (Directory.Exists(candidate) || File.Exists(candidate))
            {
                candidate = Path.Combine(parent, $"{baseName} ({suffix})");
                suffix++;
            }
            return candidate;
        }

        /// <summary>The file name without its extension, and without a ".tar" left over from a compressed archive.</summary>
        private static string ArchiveBaseName(string source)
        {
            string baseName = Path.GetFileNameWithoutExtension(source);
            if (!baseName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            {
                return baseName;
            }

            // For example, "data.tar.gz" gives "data.tar" from GetFileNameWithoutExtension, and
            // this trims it to "data".
            return baseName[..^".tar".Length];
        }

        private string DescribeExport() => _converter?.ResultSummary ?? string.Empty;

        private async Task ExportAsync()
        {
            // Read once, so a tab switch during the awaits below cannot change which file is
            // converted.
            string? source = SourceFilePath;
            if (_converter is null || string.IsNullOrEmpty(source))
            {
                return;
            }

            string? destination = WritesAFolder ? ChooseFolder(source) : ChooseFile(source);
            if (string.IsNullOrEmpty(destination))
            {
                return;
            }

            ReportStatus("Converting " + Path.GetFileName(source) + "...");
            using SessionLog? log = SessionLog.Open(Device.Name, null);
            log?.Header(AppVersion.Display, Device.Name, [("Source", "file import — no instrument connection"), ("Converter", _settings.Converter ?? "none"), ("Input", source)]);

            try
            {
                // The conversion runs on a worker thread. The await returns to the UI thread,
                // where the dialogs below are shown.
                await Task.Run(() => _converter.Convert(source, destination));
                ReportStatus($"Exported {Path.GetFileName(source)} to {destination}.");
                log?.Finished("Complete", destination);
                if (WritesAFolder)
                {
                    DialogService.ShowDownloadComplete("Export complete.", DescribeExport(), destination);
                }
                else
                {
                    DialogService.ShowInformation("Saved to:" + Environment.NewLine + destination, "Export Complete");
                }
            }
            catch (FileConversionException ex)
            {
                DiscardFailedExport(destination);
                log?.Error(ex);
                log?.Finished("Failed", null);
                ReportStatus($"Could not convert {Path.GetFileName(source)}.");
                DialogService.ShowWarning(ex.Message, "Cannot Convert File");
            }
            catch (Exception ex)
            {
                DiscardFailedExport(destination);
                log?.Error(ex);
                log?.Finished("Failed", null);
                ReportStatus($"Failed to export {Path.GetFileName(source)}.");
                DialogService.ShowError(ex.Message, "Export Failed");
            }
        }

        /// <summary>Removes a folder an export had created but could not finish, so a failure does not leave a partial
        /// folder behind. Never throws.</summary>
        private void DiscardFailedExport(string destination)
        {
            // Only folder exports are removed. A single-file destination is never deleted here.
            if (!WritesAFolder || !Directory.Exists(destination))
            {
                return;
            }

            try
            {
                Directory.Delete(destination, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort only: the export itself already failed, and a leftover folder is not worth a second error.
            }
        }
    }
}
