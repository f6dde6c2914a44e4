/*
 * Progress card that exposes a bindable title, step list, progress value and range, count text and
 * stop command. It keeps three read-only flags in sync for the XAML: HasCountText, IsIndeterminate
 * and ShowStopButton. Each flag is written only by a property-changed callback through its private
 * key, so bindings can read a flag but never set it. When IsRunning turns true, the card also
 * asks, after layout, to be scrolled into view.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataDownloader.Views.Controls;

public partial class DumpProgressPanel : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(DumpProgressPanel),
            new PropertyMetadata("Progress"));

    public static readonly DependencyProperty StepsProperty = DependencyProperty.Register(
            nameof(Steps),
            typeof(IEnumerable),
            typeof(DumpProgressPanel));

    /// <summary>
    /// Shares its callback with ShowStop, so the stop-button flag is recomputed whichever of the
    /// two changes.
    /// </summary>
    public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
            nameof(IsRunning),
            typeof(bool),
            typeof(DumpProgressPanel),
            new PropertyMetadata(false, OnShowStopOrRunningChanged));

    /// <summary>
    /// Stored only for binding; the code-behind never invokes it.
    /// </summary>
    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
            nameof(CancelCommand),
            typeof(ICommand),
            typeof(DumpProgressPanel));

    /// <summary>
    /// Defaults to true, so a stop button appears during any run unless the host turns it off.
    /// </summary>
    public static readonly DependencyProperty ShowStopProperty = DependencyProperty.Register(
            nameof(ShowStop),
            typeof(bool),
            typeof(DumpProgressPanel),
            new PropertyMetadata(true, OnShowStopOrRunningChanged));

    /// <summary>
    /// Default false matches ShowStop true with IsRunning false, since the callback fires only on a
    /// change and would never set the initial value.
    /// </summary>
    private static readonly DependencyPropertyKey ShowStopButtonKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ShowStopButton),
            typeof(bool),
            typeof(DumpProgressPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowStopButtonProperty =
        ShowStopButtonKey.DependencyProperty;

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum),
            typeof(double),
            typeof(DumpProgressPanel),
            new PropertyMetadata(0.0, OnMaximumChanged));

    /// <summary>
    /// Value has no callback, so moving it never touches IsIndeterminate; only Maximum decides
    /// that.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(DumpProgressPanel),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty CountTextProperty = DependencyProperty.Register(
            nameof(CountText),
            typeof(string),
            typeof(DumpProgressPanel),
            new PropertyMetadata(string.Empty, OnCountTextChanged));

    private static readonly DependencyPropertyKey HasCountTextKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasCountText),
            typeof(bool),
            typeof(DumpProgressPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasCountTextProperty =
        HasCountTextKey.DependencyProperty;

    /// <summary>
    /// Default true agrees with the default Maximum of 0, because OnMaximumChanged runs only when
    /// Maximum actually changes.
    /// </summary>
    private static readonly DependencyPropertyKey IsIndeterminateKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsIndeterminate),
            typeof(bool),
            typeof(DumpProgressPanel),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsIndeterminateProperty =
        IsIndeterminateKey.DependencyProperty;

    public static readonly DependencyProperty StopLabelProperty = DependencyProperty.Register(
            nameof(StopLabel),
            typeof(string),
            typeof(DumpProgressPanel),
            new PropertyMetadata("Stop"));

    public DumpProgressPanel()
    {
        InitializeComponent();
    }

    public bool ShowStop
    {
        get => (bool)GetValue(ShowStopProperty);
        set => SetValue(ShowStopProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string CountText
    {
        get => (string)GetValue(CountTextProperty);
        set => SetValue(CountTextProperty, value);
    }

    public string StopLabel
    {
        get => (string)GetValue(StopLabelProperty);
        set => SetValue(StopLabelProperty, value);
    }

    public bool HasCountText => (bool)GetValue(HasCountTextProperty);

    public bool IsIndeterminate => (bool)GetValue(IsIndeterminateProperty);

    /// <summary>
    /// For example, a Maximum of 0 or -1 gives IsIndeterminate true, and a Maximum of 120 gives
    /// false.
    /// </summary>
    private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(IsIndeterminateKey, (double)e.NewValue <= 0);
    }

    /// <summary>
    /// Null and empty both count as no text; the "as string" cast turns a null value into null
    /// instead of throwing.
    /// </summary>
    private static void OnCountTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(HasCountTextKey, !string.IsNullOrEmpty(e.NewValue as string));
    }

    public bool ShowStopButton => (bool)GetValue(ShowStopButtonProperty);

    /// <summary>
    /// Reads both live values rather than e.NewValue, because the event carries only the property
    /// that changed. For example, with ShowStop true, IsRunning switching to true sets
    /// ShowStopButton true and scrolls. Turning ShowStop off mid-run hides the button without
    /// scrolling, since only an IsRunning change qualifies.
    /// </summary>
    private static void OnShowStopOrRunningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (DumpProgressPanel)d;
        panel.SetValue(ShowStopButtonKey, panel.ShowStop && panel.IsRunning);

        // Scroll the card into view when a run begins.
        if (ReferenceEquals(e.Property, IsRunningProperty) && panel.IsRunning)
        {
            panel.ScrollIntoView();
        }
    }

    private void ScrollIntoView()
    {
        // In case the panel sits inside a ScrollViewer, bring the progress card
        // into view. Deferred so layout has run first.
        Dispatcher.BeginInvoke(() =>
        {
            // Checked when the queued work runs, since the panel may have been hidden between
            // queuing and layout.
            if (IsVisible)
            {
                // BringIntoView raises RequestBringIntoView, which an enclosing ScrollViewer
                // handles; with none, nothing scrolls.
                BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IEnumerable Steps
    {
        get => (IEnumerable)GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public ICommand? CancelCommand
    {
        get => (ICommand?)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }
}
