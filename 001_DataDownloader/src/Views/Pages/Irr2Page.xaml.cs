/*
 * Code-behind for the Irr2Page view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class Irr2Page : UserControl
{
    public Irr2Page()
    {
        InitializeComponent();
    }
}
