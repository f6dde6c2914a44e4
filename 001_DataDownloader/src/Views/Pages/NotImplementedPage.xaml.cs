/*
 * Code-behind for the NotImplementedPage view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class NotImplementedPage : UserControl
{
    public NotImplementedPage()
    {
        InitializeComponent();
    }
}
