/*
 * Code-behind for the StandardInstrumentPage view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DataDownloader.Views.Pages;

public partial class StandardInstrumentPage : UserControl
{
    public StandardInstrumentPage()
    {
        InitializeComponent();
    }
}
