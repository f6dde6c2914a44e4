/*
 * Code-behind for the SerialDumpPage view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class SerialDumpPage : UserControl
{
    public SerialDumpPage()
    {
        InitializeComponent();
    }
}
