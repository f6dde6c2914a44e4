/*
 * Code-behind for the FileImportPage view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class FileImportPage : UserControl
{
    public FileImportPage()
    {
        InitializeComponent();
    }
}
