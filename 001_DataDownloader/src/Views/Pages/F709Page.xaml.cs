/*
 * Code-behind for the F709Page view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class F709Page : UserControl
{
    public F709Page()
    {
        InitializeComponent();
    }
}
