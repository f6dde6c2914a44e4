/*
 * Holds the page's title and subtitle as bindable properties, both defaulting to an empty string.
 * The markup decides how they are shown, and the code-behind adds no logic beyond registering and
 * wrapping them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataDownloader.Views.Controls;

/// <summary>
/// Instrument name and subtitle used at the top of a workflow page.
/// </summary>
public partial class InstrumentHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(InstrumentHeader),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
            nameof(Subtitle),
            typeof(string),
            typeof(InstrumentHeader),
            new PropertyMetadata(string.Empty));

    public InstrumentHeader()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }
}
