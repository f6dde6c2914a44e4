/*
 * Reports a finished download through summary and detail text plus a folder path, with buttons to
 * open that folder or close. HasDetail is derived from Detail by a change callback. The folder
 * button closes the window only when the folder opens; otherwise the window stays open and the
 * button's tooltip explains why.
 */
using System.Windows;
using DataDownloader.Services;

namespace DataDownloader.Views;

public partial class DownloadCompleteWindow : Window
{
    // Plain string properties - the window needs no knowledge of what it's saying
    // or how it came to be said.
    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(nameof(Summary), typeof(string), typeof(DownloadCompleteWindow),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(DownloadCompleteWindow),
            new PropertyMetadata(string.Empty, OnDetailChanged));

    public static readonly DependencyProperty FolderPathProperty =
        DependencyProperty.Register(nameof(FolderPath), typeof(string), typeof(DownloadCompleteWindow),
            new PropertyMetadata(string.Empty));

    // Read-only from XAML's point of view (RegisterReadOnly + key) - true only when
    // there's actually a detail to show.
    private static readonly DependencyPropertyKey HasDetailKey =
        DependencyProperty.RegisterReadOnly(nameof(HasDetail), typeof(bool), typeof(DownloadCompleteWindow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasDetailProperty = HasDetailKey.DependencyProperty;

    public DownloadCompleteWindow()
    {
        InitializeComponent();
    }

    public string Summary
    {
        get => (string)GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public string Detail
    {
        get => (string)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public string FolderPath
    {
        get => (string)GetValue(FolderPathProperty);
        set => SetValue(FolderPathProperty, value);
    }

    public bool HasDetail => (bool)GetValue(HasDetailProperty);

    /// <summary>
    /// IsNullOrWhiteSpace means a detail of only spaces or line breaks, e.g. "\n ", leaves
    /// HasDetail false, the same as null or empty.
    /// </summary>
    private static void OnDetailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => d.SetValue(HasDetailKey, !string.IsNullOrWhiteSpace(e.NewValue as string));

    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        // On failure the window isn't closed, so the summary stays readable and the tooltip tells
        // the user why nothing opened.
        if (ShellFolder.TryOpen(FolderPath)) Close();
        else OpenFolderButton.ToolTip = "That folder could not be opened. It may have been moved or deleted.";
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
}
