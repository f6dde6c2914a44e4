/*
 * Exposes a description, a find command and a status message for binding, and derives HasStatus
 * from Status so the markup can show the status line only when there is text. HasStatus is written
 * solely by OnStatusChanged through a private key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataDownloader.Views.Controls;

/// <summary>
/// Network-logger connection panel with a "Find" command and an inline status line.
/// </summary>
public partial class NetworkConnectionPanel : UserControl
{
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(NetworkConnectionPanel),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FindCommandProperty = DependencyProperty.Register(
            nameof(FindCommand),
            typeof(ICommand),
            typeof(NetworkConnectionPanel));

    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            nameof(Status),
            typeof(string),
            typeof(NetworkConnectionPanel),
            new PropertyMetadata(string.Empty, OnStatusChanged));

    /// <summary>
    /// Default false matches the empty default Status, because the callback runs only when Status
    /// changes.
    /// </summary>
    private static readonly DependencyPropertyKey HasStatusKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasStatus),
            typeof(bool),
            typeof(NetworkConnectionPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasStatusProperty = HasStatusKey.DependencyProperty;

    public NetworkConnectionPanel()
    {
        InitializeComponent();
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// Stored only for binding; nothing in the code-behind runs it.
    /// </summary>
    public ICommand? FindCommand
    {
        get => (ICommand?)GetValue(FindCommandProperty);
        set => SetValue(FindCommandProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool HasStatus => (bool)GetValue(HasStatusProperty);

    /// <summary>
    /// Null and empty both yield false; any other text, even whitespace, yields true, so a single
    /// space still shows the line.
    /// </summary>
    private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(HasStatusKey, !string.IsNullOrEmpty(e.NewValue as string));
    }
}
