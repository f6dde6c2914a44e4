/*
 * A reusable panel with bindable properties for a device list, the selected device, a scan
 * command, a description and status text. Two read-only flags are derived for the markup.
 * HasStatus follows Status through a change callback. HasDevices is recomputed whenever Devices is
 * replaced, and also whenever the current list's contents change if it raises collection-change
 * notifications. The panel subscribes to each new list and unsubscribes from the old one, so a
 * replaced list stops triggering refreshes.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataDownloader.Views.Controls;

public partial class BluetoothConnectionPanel : UserControl
{
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(BluetoothConnectionPanel), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DevicesProperty = DependencyProperty.Register(
        nameof(Devices), typeof(IEnumerable), typeof(BluetoothConnectionPanel), new PropertyMetadata(null, OnDevicesChanged));

    /// <summary>
    /// Binds two-way by default, so a device picked in the panel writes back to the bound source
    /// without the binding setting Mode.
    /// </summary>
    public static readonly DependencyProperty SelectedDeviceProperty = DependencyProperty.Register(
        nameof(SelectedDevice), typeof(object), typeof(BluetoothConnectionPanel),
        new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ScanCommandProperty = DependencyProperty.Register(
        nameof(ScanCommand), typeof(ICommand), typeof(BluetoothConnectionPanel), new PropertyMetadata(null));

    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status), typeof(string), typeof(BluetoothConnectionPanel), new PropertyMetadata(string.Empty, OnStatusChanged));

    /// <summary>
    /// Registered read-only and the key is private, so markup can bind to HasStatus but only
    /// OnStatusChanged sets it.
    /// </summary>
    private static readonly DependencyPropertyKey HasStatusKey = DependencyProperty.RegisterReadOnly(
        nameof(HasStatus), typeof(bool), typeof(BluetoothConnectionPanel), new PropertyMetadata(false));
    public static readonly DependencyProperty HasStatusProperty = HasStatusKey.DependencyProperty;

    /// <summary>
    /// Same read-only pattern; only RefreshHasDevices writes it through this key.
    /// </summary>
    private static readonly DependencyPropertyKey HasDevicesKey = DependencyProperty.RegisterReadOnly(
        nameof(HasDevices), typeof(bool), typeof(BluetoothConnectionPanel), new PropertyMetadata(false));
    public static readonly DependencyProperty HasDevicesProperty = HasDevicesKey.DependencyProperty;

    public BluetoothConnectionPanel()
    {
        InitializeComponent();
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public IEnumerable? Devices
    {
        get => (IEnumerable?)GetValue(DevicesProperty);
        set => SetValue(DevicesProperty, value);
    }

    public object? SelectedDevice
    {
        get => GetValue(SelectedDeviceProperty);
        set => SetValue(SelectedDeviceProperty, value);
    }

    public ICommand? ScanCommand
    {
        get => (ICommand?)GetValue(ScanCommandProperty);
        set => SetValue(ScanCommandProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool HasStatus => (bool)GetValue(HasStatusProperty);

    public bool HasDevices => (bool)GetValue(HasDevicesProperty);

    /// <summary>
    /// Only null or empty gives false; whitespace still counts, e.g. a Status of " " makes
    /// HasStatus true.
    /// </summary>
    private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => d.SetValue(HasStatusKey, !string.IsNullOrEmpty(e.NewValue as string));

    private static void OnDevicesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (BluetoothConnectionPanel)d;
        // Detach from the old list first so it no longer calls back into this panel after being
        // replaced.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= panel.OnDeviceCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += panel.OnDeviceCollectionChanged;
        // Runs even when the new value can't notify, e.g. a plain array, so the flag matches the
        // assigned list at once.
        panel.RefreshHasDevices();
    }

    /// <summary>
    /// Every change kind, including Reset, triggers the same full recheck.
    /// </summary>
    private void OnDeviceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshHasDevices();

    /// <summary>
    /// Tests only whether enumeration yields a first item instead of counting, so any IEnumerable
    /// works; null Devices or an empty list gives false.
    /// </summary>
    private void RefreshHasDevices()
    {
        var hasDevices = false;
        if (Devices is not null)
            foreach (var _ in Devices)
            {
                hasDevices = true;
                break;
            }

        SetValue(HasDevicesKey, hasDevices);
    }
}
