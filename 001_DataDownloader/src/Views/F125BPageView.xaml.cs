/*
 * Code-behind that only loads the page's layout defined in its XAML.
 */
using System.Windows.Controls;
using DataDownloader.ViewModels.Instruments;

namespace DataDownloader.Views
{
    public partial class F125BPageView : UserControl
    {
        public F125BPageView()
        {
            InitializeComponent();
        }
    }
}
