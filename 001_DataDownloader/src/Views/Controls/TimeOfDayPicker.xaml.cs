/*
 * Three integer dependency properties for hour, minute and second, each binding two-way by
 * default, so a selection in the markup flows back to the bound source without Mode=TwoWay. Hours
 * and Sixty supply the item lists for the pickers.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataDownloader.Views.Controls;

/// <summary>
/// Hour / minute / second pickers.
/// </summary>
public partial class TimeOfDayPicker : UserControl
{
    public static readonly DependencyProperty HourProperty = DependencyProperty.Register(
            nameof(Hour),
            typeof(int),
            typeof(TimeOfDayPicker),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty MinuteProperty = DependencyProperty.Register(
            nameof(Minute),
            typeof(int),
            typeof(TimeOfDayPicker),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SecondProperty = DependencyProperty.Register(
            nameof(Second),
            typeof(int),
            typeof(TimeOfDayPicker),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Values 0 to 23: Range(0, 24) starts at 0 and yields 24 items.
    /// </summary>
    public IReadOnlyList<int> Hours { get; } = Enumerable.Range(0, 24).ToArray();

    /// <summary>
    /// Values 0 to 59, shared by the minute and second lists.
    /// </summary>
    public IReadOnlyList<int> Sixty { get; } = Enumerable.Range(0, 60).ToArray();

    public TimeOfDayPicker()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each of the three defaults to 0, which is the first entry of its list.
    /// </summary>
    public int Hour
    {
        get => (int)GetValue(HourProperty);
        set => SetValue(HourProperty, value);
    }

    public int Minute
    {
        get => (int)GetValue(MinuteProperty);
        set => SetValue(MinuteProperty, value);
    }

    public int Second
    {
        get => (int)GetValue(SecondProperty);
        set => SetValue(SecondProperty, value);
    }
}
