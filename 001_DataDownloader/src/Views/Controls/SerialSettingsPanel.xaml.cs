/*
 * Serial settings card whose code-behind derives two read-only flags for its markup. ShowDetect is
 * true while any DetectCommand is bound, and HasDetectionStatus is true while DetectionStatus
 * holds text. ShowTerminators is a plain switch with no derived state, and both flags are set only
 * in change callbacks through private keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataDownloader.Views.Controls;

/// <summary>
/// Serial connection settings with an inline status line driven by
/// <see cref="DetectionStatus"/>, which carries the detection outcome message.
/// </summary>
public partial class SerialSettingsPanel : UserControl
{
    /// <summary>
    /// Defaults to true and has no callback, so changing it affects only what the markup binds to
    /// it.
    /// </summary>
    public static readonly DependencyProperty ShowTerminatorsProperty =
        DependencyProperty.Register(
            nameof(ShowTerminators),
            typeof(bool),
            typeof(SerialSettingsPanel),
            new PropertyMetadata(true));

    /// <summary>
    /// Default null keeps the detect control hidden until a command is supplied.
    /// </summary>
    public static readonly DependencyProperty DetectCommandProperty = DependencyProperty.Register(
            nameof(DetectCommand),
            typeof(ICommand),
            typeof(SerialSettingsPanel),
            new PropertyMetadata(null, OnDetectCommandChanged));

    public static readonly DependencyProperty DetectionStatusProperty =
        DependencyProperty.Register(
            nameof(DetectionStatus),
            typeof(string),
            typeof(SerialSettingsPanel),
            new PropertyMetadata(string.Empty, OnDetectionStatusChanged));

    /// <summary>
    /// Default false agrees with the null default command; the callback never runs until
    /// DetectCommand actually changes.
    /// </summary>
    private static readonly DependencyPropertyKey ShowDetectKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ShowDetect),
            typeof(bool),
            typeof(SerialSettingsPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowDetectProperty = ShowDetectKey.DependencyProperty;

    private static readonly DependencyPropertyKey HasDetectionStatusKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasDetectionStatus),
            typeof(bool),
            typeof(SerialSettingsPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasDetectionStatusProperty =
        HasDetectionStatusKey.DependencyProperty;

    public SerialSettingsPanel()
    {
        InitializeComponent();
    }

    public bool ShowTerminators
    {
        get => (bool)GetValue(ShowTerminatorsProperty);
        set => SetValue(ShowTerminatorsProperty, value);
    }

    public ICommand? DetectCommand
    {
        get => (ICommand?)GetValue(DetectCommandProperty);
        set => SetValue(DetectCommandProperty, value);
    }

    public string DetectionStatus
    {
        get => (string)GetValue(DetectionStatusProperty);
        set => SetValue(DetectionStatusProperty, value);
    }

    public bool ShowDetect => (bool)GetValue(ShowDetectProperty);

    public bool HasDetectionStatus => (bool)GetValue(HasDetectionStatusProperty);

    /// <summary>
    /// Only presence matters: any non-null command shows the control, even one whose CanExecute is
    /// false. Setting it back to null hides it again.
    /// </summary>
    private static void OnDetectCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(ShowDetectKey, e.NewValue != null);
    }

    /// <summary>
    /// Null or empty gives false and any other string gives true, so a message such as "No device
    /// found" shows the line.
    /// </summary>
    private static void OnDetectionStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(HasDetectionStatusKey, !string.IsNullOrEmpty(e.NewValue as string));
    }
}
