/*
 * Shows the device records from CoreDeviceService as a sorted grid of cards, or an empty-state
 * panel when there are none. Loads start on page load, on a five-second timer, and on the
 * service's DeviceRecordsChanged event, and all three go through EnsureDevicesLoadedAsync, whose
 * flag skips a request while another load is in flight. Each load cleans serial numbers, drops
 * records without one, sorts by name then serial, and replaces the bound collection only when
 * something differs. A card's settings button raises SettingsRequested with the cleaned serial
 * taken from the button's Tag.
 */
using VelneRo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace VelneRo.Views
{
    /// <summary>
    /// HomeView.xaml 的交互逻辑。
    /// </summary>
    public sealed partial class HomeView : Page
    {
        private readonly CoreDeviceService _coreDeviceService = new CoreDeviceService();
        private readonly ObservableCollection<HomeDeviceItem> _devices = new ObservableCollection<HomeDeviceItem>();
        private readonly ResourceLoader _resourceLoader = new ResourceLoader();
        private readonly DispatcherTimer _refreshTimer = new DispatcherTimer();
        /// <summary>
        /// True while a load is awaiting the service. The Loaded handler, the DispatcherTimer tick
        /// and the enqueued change handler all run on the UI thread, so the flag is read and
        /// written without locking.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Keeps a second Loaded from attaching the handler twice, and lets Unloaded detach only
        /// what was attached.
        /// </summary>
        private bool _isSubscribedToCoreUpdates;

        /// <summary>
        /// 用户请求打开设备设置时发出的事件。
        /// </summary>
        public event EventHandler<SettingsRequestedEventArgs>? SettingsRequested;

        public HomeView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            _refreshTimer.Interval = TimeSpan.FromSeconds(5);
            _refreshTimer.Tick += OnRefreshTimerTick;
        }

        public ObservableCollection<HomeDeviceItem> Devices => _devices;

        /// <summary>
        /// The timer starts only after the first load has finished. The IsEnabled check avoids
        /// restarting it if Loaded fires again.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToCoreUpdates();
            await EnsureDevicesLoadedAsync();
            if (!_refreshTimer.IsEnabled)
            {
                _refreshTimer.Start();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeFromCoreUpdates();
            if (_refreshTimer.IsEnabled)
            {
                _refreshTimer.Stop();
            }
        }

        private async void OnRefreshTimerTick(object? sender, object e)
        {
            await EnsureDevicesLoadedAsync();
        }

        /// <summary>
        /// A call made while a load is running returns at once. It neither waits for that load nor
        /// queues another. The finally clears the flag even when the service throws, so later ticks
        /// can retry.
        /// </summary>
        public async Task EnsureDevicesLoadedAsync()
        {
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;
            try
            {
                await LoadDevicesAsync();
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Sorting is case-insensitive, so "alpha" and "Alpha" tie and their serial numbers decide
        /// the order.
        /// </summary>
        private async Task LoadDevicesAsync()
        {
            var deviceRecords = await _coreDeviceService.GetFendezaDeviceRecordsAsync();
            var nextDevices = BuildHomeDeviceItems(deviceRecords);
            nextDevices = nextDevices
                .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.SerialNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rebuilding only on a real difference keeps the grid from being cleared and refilled
            // every five seconds.
            if (!HasSameDeviceList(nextDevices))
            {
                _devices.Clear();
                foreach (var item in nextDevices)
                {
                    _devices.Add(item);
                }
            }

            // Runs even when the list is unchanged, so the first load with zero devices still
            // shows the empty-state panel.
            UpdateViewState();
        }

        private void UpdateViewState()
        {
            var hasDevices = _devices.Count > 0;
            DeviceGridView.Visibility = hasDevices ? Visibility.Visible : Visibility.Collapsed;
            EmptyStatePanel.Visibility = hasDevices ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The button's Tag must hold the serial. It is cleaned again, so a Tag holding only NUL
        /// characters or spaces raises nothing.
        /// </summary>
        private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string serialNumber
                || string.IsNullOrWhiteSpace(serialNumber))
            {
                return;
            }

            var normalizedSerialNumber = NormalizeSerialNumber(serialNumber);
            if (string.IsNullOrWhiteSpace(normalizedSerialNumber))
            {
                return;
            }

            SettingsRequested?.Invoke(this, new SettingsRequestedEventArgs(normalizedSerialNumber));
        }

        /// <summary>
        /// For example, a record with serial "AB12\0 " and a blank Name becomes an item with serial
        /// "AB12" and display name "AB12". A record whose serial is null or blank after cleaning is
        /// dropped. The localized placeholder is looked up once per build, not once per device.
        /// </summary>
        private List<HomeDeviceItem> BuildHomeDeviceItems(IReadOnlyList<VelneRo.Core.DataBases.FendezaDevice> deviceRecords)
        {
            var noDisplaySelectedText = GetString("Message_NoDisplaySelected");
            return deviceRecords
                .Select(device => new
                {
                    Device = device,
                    SerialNumber = NormalizeSerialNumber(device.SerialNumber),
                })
                .Where(entry => !string.IsNullOrWhiteSpace(entry.SerialNumber))
                .Select(entry =>
                {
                    var device = entry.Device;
                    var displayName = string.IsNullOrWhiteSpace(device.Name)
                        ? entry.SerialNumber!
                        : device.Name.Trim();
                    var displayTitle = GetDisplayTitle(
                        device.AssociatedDisplayId,
                        device.AssociatedDisplayName,
                        noDisplaySelectedText);

                    return new HomeDeviceItem(
                        entry.SerialNumber!,
                        displayName,
                        displayTitle,
                        device.IsConnected);
                })
                .ToList();
        }

        /// <summary>
        /// Compares position by position, so it relies on both lists being sorted the same way.
        /// Serials match ignoring case, while names and titles match exactly, so a change only in a
        /// name's case still counts as a difference.
        /// </summary>
        private bool HasSameDeviceList(IReadOnlyList<HomeDeviceItem> next)
        {
            if (next.Count != _devices.Count)
            {
                return false;
            }

            for (var i = 0; i < next.Count; i++)
            {
                var candidate = next[i];
                var existing = _devices[i];
                if (!string.Equals(candidate.SerialNumber, existing.SerialNumber, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(candidate.DisplayName, existing.DisplayName, StringComparison.Ordinal)
                    || !string.Equals(candidate.DisplayTitle, existing.DisplayTitle, StringComparison.Ordinal)
                    || candidate.IsConnected != existing.IsConnected)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Order of preference: the display name, then the display id, then the placeholder text.
        /// For example, a blank name and the id " DISPLAY1 " give "DISPLAY1", and both blank give
        /// noDisplaySelectedText.
        /// </summary>
        private static string GetDisplayTitle(string? associatedDisplayId, string? associatedDisplayName, string noDisplaySelectedText)
        {
            if (!string.IsNullOrWhiteSpace(associatedDisplayName))
            {
                return associatedDisplayName.Trim();
            }

            if (string.IsNullOrWhiteSpace(associatedDisplayId))
            {
                return noDisplaySelectedText;
            }

            return associatedDisplayId.Trim();
        }

        private void SubscribeToCoreUpdates()
        {
            if (_isSubscribedToCoreUpdates)
            {
                return;
            }

            _coreDeviceService.DeviceRecordsChanged += OnDeviceRecordsChanged;
            _isSubscribedToCoreUpdates = true;
        }

        private void UnsubscribeFromCoreUpdates()
        {
            if (!_isSubscribedToCoreUpdates)
            {
                return;
            }

            _coreDeviceService.DeviceRecordsChanged -= OnDeviceRecordsChanged;
            _isSubscribedToCoreUpdates = false;
        }

        /// <summary>
        /// Moves onto the page's DispatcherQueue, so the collection and visibility changes happen
        /// on the UI thread whichever thread raised the event. If enqueueing fails, the change is
        /// skipped and a later timer tick picks it up while the timer runs.
        /// </summary>
        private void OnDeviceRecordsChanged(object? sender, EventArgs? e)
        {
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                _ = EnsureDevicesLoadedAsync();
            });
        }

        /// <summary>
        /// Removes NUL characters anywhere in the string, not just at the end. Returns null instead
        /// of an empty string, so callers need to test only one case.
        /// </summary>
        private static string? NormalizeSerialNumber(string? serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            var normalized = serialNumber.Replace("\0", string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        private string GetString(string key)
        {
            return ResourceHelper.GetString(_resourceLoader, key);
        }
    }

    /// <summary>
    /// HomeView always passes a non-blank serial here, though the property allows null.
    /// </summary>
    public sealed class SettingsRequestedEventArgs : EventArgs
    {
        public SettingsRequestedEventArgs(string? serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string? SerialNumber { get; }
    }

    /// <summary>
    /// Immutable card model bound to the grid. Any change produces a new instance, which is why a
    /// change replaces the whole list.
    /// </summary>
    public sealed class HomeDeviceItem
    {
        public HomeDeviceItem(string serialNumber, string displayName, string displayTitle, bool isConnected)
        {
            SerialNumber = serialNumber;
            DisplayName = displayName;
            DisplayTitle = displayTitle;
            IsConnected = isConnected;
        }

        public string SerialNumber { get; }

        public string DisplayName { get; }

        public string DisplayTitle { get; }

        public bool IsConnected { get; }

        /// <summary>
        /// Disconnected devices are drawn at 48% opacity.
        /// </summary>
        public double ContentOpacity => this.IsConnected ? 1d : 0.48d;
    }
}
