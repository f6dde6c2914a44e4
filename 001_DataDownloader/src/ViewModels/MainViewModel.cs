/*
 * Drives the main window by loading the device list once at construction and exposing it through a
 * view sorted by name and filtered by the search text. Each device selection becomes an instrument
 * page built by the factory. The page receives SetStatus so it can write the main status line. Its
 * IsBusy flag, relayed through CanChangeInstrument, blocks switching devices until it clears. A
 * device load error is kept in DeviceLoadError and replaces the initial main status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;

using Data = System.Windows.Data;

namespace DataDownloader.ViewModels
{
    public class MainViewModel : ObservableObject
    {
        private readonly IDialogService _dialogService;
        private readonly ICollectionView _devicesView;
        private Device? _selectedDevice;
        private ViewModels.Instruments.InstrumentPageViewModel? _currentPage;
        private string _searchText = string.Empty;
        private string _listStatus = "Ready...";
        private string _mainStatus = "Ready";

        public ObservableCollection<Device> Devices { get; } = new();

        public MainViewModel(IDialogService dialogService, StartupOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(dialogService);
            _dialogService = dialogService;

            var startup = options ?? StartupOptions.None;

            ShowLogsButton = startup.Diagnostics;
            WindowTitle = startup.Diagnostics
                ? $"Selmetra Data Downloader ({AppVersion.Display}) — Diagnostics"
                : $"Selmetra Data Downloader ({AppVersion.Display})";

            var devices = DeviceRepository.LoadDevices(out var deviceLoadError);
            foreach (var device in devices)
            {
                Devices.Add(device);
            }

            DeviceLoadError = deviceLoadError;

            // CustomSort needs the concrete ListCollectionView, which WPF creates as the default
            // view for an ObservableCollection. The comparer sorts in memory by name.
            var view = (Data.ListCollectionView)Data.CollectionViewSource.GetDefaultView(Devices);
            view.CustomSort = ByName.Instance;
            view.Filter = FilterDevice;
            _devicesView = view;

            ShowLogsCommand = new RelayCommand(_dialogService.ShowLogViewer);

            // This runs after the view is set up because it counts the filtered view.
            UpdateListStatus();

            if (deviceLoadError != null)
            {
                MainStatus = deviceLoadError;
            }
        }

        public RelayCommand ShowLogsCommand { get; }

        public ICollectionView DevicesView => _devicesView;

        public ViewModels.Instruments.InstrumentPageViewModel? CurrentPage
        {
            get => _currentPage;
            private set
            {
                var previous = _currentPage;
                if (!SetProperty(ref _currentPage, value))
                {
                    return;
                }

                if (previous != null)
                {
                    // The old page is unhooked so it can no longer make this view model re-raise
                    // CanChangeInstrument.
                    previous.PropertyChanged -= OnCurrentPagePropertyChanged;
                }

                if (_currentPage != null)
                {
                    _currentPage.PropertyChanged += OnCurrentPagePropertyChanged;
                }

                // A new page may have a different busy state, so the derived flag is announced
                // again.
                OnPropertyChanged(nameof(CanChangeInstrument));
            }
        }

        /// <summary>
        /// False while the current instrument page is busy.
        /// </summary>
        public bool CanChangeInstrument => _currentPage?.IsBusy != true;

        private void OnCurrentPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, which includes IsBusy.
            if (e.PropertyName is nameof(ViewModels.Instruments.InstrumentPageViewModel.IsBusy) or null or "")
            {
                OnPropertyChanged(nameof(CanChangeInstrument));
            }
        }

        public string WindowTitle { get; }

        public bool ShowLogsButton { get; }

        public string? DeviceLoadError { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    _devicesView.Refresh();
                    UpdateListStatus();
                }
            }
        }

        public Device? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (ReferenceEquals(_selectedDevice, value))
                {
                    return;
                }

                // The same check also blocks clearing the selection to null while the page is
                // busy.
                if (!CanChangeInstrument)
                {
                    // Revert: the selection cannot change while the
                    // current page is busy.
                    OnPropertyChanged(nameof(SelectedDevice));
                    return;
                }

                if (_selectedDevice != null)
                {
                    // Only one device carries IsSelected at a time: the old one is cleared before
                    // the new one is marked.
                    _selectedDevice.IsSelected = false;
                }

                _selectedDevice = value;

                if (_selectedDevice != null)
                {
                    _selectedDevice.IsSelected = true;
                    // Each new selection builds a fresh page. Reselecting the same device returns
                    // early above, so its page is kept.
                    CurrentPage = ViewModels.Instruments.InstrumentPageFactory.Create(_selectedDevice, _dialogService, SetStatus, Devices);
                }
                else
                {
                    CurrentPage = null;
                }

                OnPropertyChanged(nameof(SelectedDevice));
            }
        }

        public string ListStatus
        {
            get => _listStatus;
            private set => SetProperty(ref _listStatus, value);
        }

        public string MainStatus
        {
            get => _mainStatus;
            private set => SetProperty(ref _mainStatus, value);
        }

        private void SetStatus(string message)
        {
            MainStatus = message;
        }

        private bool FilterDevice(object item)
        {
            if (item is not Device device)
            {
                return false;
            }

            // The search text is trimmed, so leading or trailing spaces do not change which
            // devices match.
            return device.Matches(SearchText?.Trim() ?? string.Empty);
        }

        private void UpdateListStatus()
        {
            var totalCount = Devices.Count;
            if (totalCount == 0)
            {
                ListStatus = "No devices found.";
                return;
            }

            // Counts by enumerating the filtered view: 3 matches among 10 devices gives "Showing 3
            // of 10 devices". The plural follows the total, so a single device reads "Showing 1 of
            // 1 device".
            var visibleCount = _devicesView.Cast<object>().Count();
            ListStatus = $"Showing {visibleCount} of {totalCount} device{(totalCount == 1 ? string.Empty : "s")}";
        }

        private sealed class ByName : System.Collections.IComparer
        {
            public static ByName Instance { get; } = new();

            public int Compare(object? x, object? y)
            {
                // Items that are not devices compare as null names, which are ordered before any
                // name. Names compare case-insensitively, so "Beta" and "alpha" sort as alpha,
                // Beta.
                return StringComparer.OrdinalIgnoreCase.Compare((x as Device)?.Name, (y as Device)?.Name);
            }
        }
    }
}
