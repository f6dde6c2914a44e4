/*
 * Builds the main window and gives it a view model made from a dialog service tied to this window
 * and the options App parsed at startup.
 */
using System.Windows;
using System.Windows.Controls;
using DataDownloader.Services;
using DataDownloader.Utilities;
using DataDownloader.ViewModels;
using DataDownloader.Views.Pages;

namespace DataDownloader;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel(new DialogService(this), StartupOptions.Current);
    }
}
