/*
 * Code-behind for the F125BPage view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class F125BPage : UserControl
{
    public F125BPage()
    {
        InitializeComponent();
    }
}
