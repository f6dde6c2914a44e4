/*
 * Code-behind whose only work is loading this page's layout from its XAML file.
 */
using System.Windows.Controls;
using DataDownloader.ViewModels.Instruments;

namespace DataDownloader.Views
{
    /// <summary>Interaction logic for F709PageView.xaml.</summary>
    public partial class F709PageView : UserControl
    {
        public F709PageView()
        {
            InitializeComponent();
        }
    }
}
