/*
 * Creates its own log view model, scrolls the text box to the end each time the model reports
 * appended content, and on close unhooks that handler before disposing the model.
 */
using System.Windows;
using DataDownloader.ViewModels;

namespace DataDownloader.Views;

public partial class LogViewerWindow : Window
{
    private readonly LogViewerViewModel _viewModel;

    public LogViewerWindow()
    {
        InitializeComponent();
        _viewModel = new LogViewerViewModel();
        _viewModel.ContentAppended += OnContentAppended;
        DataContext = _viewModel;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _viewModel.ContentAppended -= OnContentAppended;
        _viewModel.Dispose();
        base.OnClosed(e);
    }

    private void OnContentAppended(object? sender, System.EventArgs e)
    {
        ContentBox.ScrollToEnd();
    }
}
